// The start. The mod loader creates FuelCruiserPlugin inside the game, and neither can be had
// here, so this program does the host's part on the stand-ins in stubs/ and no more: the loader
// loads the plug-in (its settings file goes to BepInEx/config in the working folder), the game
// generates an ordinary level with the local player in it, and the engine runs a few seconds of
// frames. What it prints is the plug-in's own log.
using BepInEx.Bootstrap;
using FuelCruiser;
using UnityEngine;

Chainloader.Load<FuelCruiserPlugin>();
LevelGenerator.Generate(LevelKind.Level);
EngineHost.RunSeconds(3f);
return 0;

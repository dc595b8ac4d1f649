/*
 * Checks plug-in loading and the settings file: the startup log line, the section layout written
 * to disk, ten generated audio clips, the Harmony prefix on RunManager.ChangeLevel, and how edited
 * settings change spawning, key bindings and clamped values. Tests either call Load directly or go
 * through LoadLevel with a settings string, then read ModConfig, the config file on disk or the
 * spawned cars and cans.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace FuelCruiser.Tests;

public class LoadAndSettingsTests : PluginTest
{
    [Fact]
    public void LoadingWritesTheSettingsBuildsTheClipsAndPatchesTheLevelChange()
    {
        FuelCruiserPlugin plugin = null;
        string log = CaptureLog(() => plugin = Load());

        Assert.Contains("[Info   :FuelCruiser] Fuel Cruiser v1.0.0 loaded.", log);
        // Only section headers start with "[", so this collects them in file order, and the order
        // is checked as well as the names.
        string[] sections = File.ReadAllLines(ConfigFile).Where(l => l.StartsWith("[")).ToArray();
        Assert.Equal(new[] { "[1. Spawning]", "[2. Fuel Economy]", "[3. Driving]", "[4. Combat & Cargo]", "[5. Visuals & Audio]", "[6. Controls]" }, sections);
        Assert.Contains("InteractKey = E", File.ReadAllText(ConfigFile));

        AudioClip[] clips =
        {
            ProceduralAudio.EngineLoop, ProceduralAudio.StarterSuccess, ProceduralAudio.StarterEmpty, ProceduralAudio.EngineSputter, ProceduralAudio.DualToneHorn,
            ProceduralAudio.FuelPourLoop, ProceduralAudio.CrashImpact, ProceduralAudio.TireScreechLoop, ProceduralAudio.SwitchClick, ProceduralAudio.DoorClunk
        };
        // Ten distinct names show that each clip was built separately rather than one clip reused.
        Assert.Equal(10, clips.Select(c => c.name).Distinct().Count());
        foreach (AudioClip clip in clips)
        {
            var samples = new float[clip.samples];
            clip.GetData(samples, 0);
            // Every clip must hold at least one sample above 0.01 in magnitude, so none of them is
            // silent.
            Assert.Contains(samples, s => Math.Abs(s) > 0.01f);
        }
        Assert.Equal(2f, ProceduralAudio.EngineLoop.length, 2);

        // The level change is patched while the plug-in lives, and runs the cleanup first.
        var changeLevel = AccessTools.Method(typeof(RunManager), nameof(RunManager.ChangeLevel));
        Assert.Contains(Harmony.GetPatchInfo(changeLevel).Prefixes, p => p.owner == "com.brivevik.fuelcruiser");
        LevelGenerator.Generate(LevelKind.Level);
        Run(1.5f);
        BoardCar(Car);
        // Changing level while seated must clear the seated car and empty the car list.
        RunManager.instance.ChangeLevel(true, false);
        Assert.Null(FuelCruiserVehicle.LocalSeatedCar);
        Assert.Empty(FuelCruiserVehicle.AllCars);

        // The plug-in is destroyed and a frame is run so that its teardown removes the prefix; the
        // ?. covers GetPatchInfo returning null once no patches remain.
        UnityEngine.Object.Destroy(plugin);
        EngineHost.RunFrame(Frame);
        Assert.Empty(Harmony.GetPatchInfo(changeLevel)?.Prefixes ?? Enumerable.Empty<Patch>());
    }

    [Fact]
    public void SettingsReadAtTheNextLoadChangeWhatThePluginDoes()
    {
        // Two cars come with eight cans, four per car, matching the default level's four cans for
        // one car.
        LoadLevel(settings: "[1. Spawning]\nCarsPerLevel = 2\n[6. Controls]\nInteractKey = F\n");
        Assert.Equal(2, FuelCruiserVehicle.AllCars.Count);
        Assert.Equal(8, FuelCanItem.AllCans.Count);

        FuelCanItem can = FuelCanItem.AllCans[0];
        // The player stands 1.8 units from the can along negative z, facing it, so the interaction
        // prompt shows the rebound key.
        StandAndLookAt(can.transform.position + new Vector3(0f, 0f, -1.8f), can.transform.position);
        Assert.StartsWith("[F] Carry Fuel Can", ItemInfoExtraUI.instance.LastText);
        // E no longer picks up the can once the interact key is F; only F carries it.
        Tap(Key.E);
        Assert.False(can.IsCarried);
        Tap(Key.F);
        Assert.True(can.IsCarriedLocally);
    }

    [Fact]
    public void ZeroSpawnChanceSpawnsNothing()
    {
        LoadLevel(settings: "[1. Spawning]\nSpawnChance = 0\n");
        Assert.Empty(FuelCruiserVehicle.AllCars);
        Assert.Empty(FuelCanItem.AllCans);
    }

    [Fact]
    public void ValuesPastTheirRangeAreClampedAndUnreadableOnesFallBack()
    {
        // CarsPerLevel 9 is clamped down to 3, the unreadable MaxFuel falls back to 100, and
        // FuelPerCan 5 is raised to 10; the clamped value is also written back to the file.
        Load("[1. Spawning]\nCarsPerLevel = 9\n[2. Fuel Economy]\nMaxFuel = lots\nFuelPerCan = 5\n");
        Assert.Equal(3, ModConfig.CarsPerLevel.Value);
        Assert.Equal(100f, ModConfig.MaxFuel.Value);
        Assert.Equal(10f, ModConfig.FuelPerCan.Value);
        Assert.Contains("CarsPerLevel = 3", File.ReadAllText(ConfigFile));
    }
}

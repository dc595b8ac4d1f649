using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FuelCruiser.Tests;

/// <summary>
/// Each test starts from a fresh world with FuelCruiserPlugin loaded as the example loads it, and
/// plays the jobs by frames, key presses and camera moves.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected const float Frame = 1f / 60f;
    private readonly string _configDir = Path.Combine(Path.GetTempPath(), "fc-tests-" + Guid.NewGuid().ToString("N"));

    protected PluginTest()
    {
        EngineHost.ResetWorld();
        PhotonNetwork.LeaveRoom();
        GameManager.instance.gameMode = 0;
        Paths.ConfigPath = _configDir;
    }

    public void Dispose()
    {
        EngineHost.ResetWorld();
        PhotonNetwork.LeaveRoom();
        if (Directory.Exists(_configDir))
        {
            Directory.Delete(_configDir, true);
        }
    }

    protected string ConfigFile => Path.Combine(_configDir, "com.brivevik.fuelcruiser.cfg");

    /// <summary>
    /// Loads the plug-in, first writing the given settings file text if any.
    /// </summary>
    protected FuelCruiserPlugin Load(string settings = null)
    {
        if (settings != null)
        {
            Directory.CreateDirectory(_configDir);
            File.WriteAllText(ConfigFile, settings);
        }
        return Chainloader.Load<FuelCruiserPlugin>();
    }

    /// <summary>
    /// Loads the plug-in, generates a level of the given kind and waits out the spawn delay.
    /// </summary>
    protected void LoadLevel(LevelKind kind = LevelKind.Level, string settings = null)
    {
        Load(settings);
        LevelGenerator.Generate(kind);
        Run(1.5f);
    }

    protected static void Run(float seconds) => EngineHost.RunSeconds(seconds, Frame);

    /// <summary>
    /// Presses a key for one frame.
    /// </summary>
    protected static void Tap(Key key)
    {
        Keyboard.current.Press(key);
        EngineHost.RunFrame(Frame);
        Keyboard.current.Release(key);
        EngineHost.RunFrame(Frame);
    }

    protected static void Hold(Key key, float seconds)
    {
        Keyboard.current.Press(key);
        Run(seconds);
        Keyboard.current.Release(key);
    }

    /// <summary>
    /// Makes the run multiplayer, with the local client in the room as the given actor.
    /// </summary>
    protected static void JoinRoom(int localActor, bool master, params int[] others)
    {
        GameManager.instance.gameMode = 1;
        PhotonNetwork.JoinRoom(localActor, master);
        foreach (int actor in others)
        {
            PhotonNetwork.AddPlayer(actor);
        }
    }

    /// <summary>
    /// Hands the plug-in an event as if a peer had sent it.
    /// </summary>
    protected static void Receive(byte code, object data) => PhotonNetwork.Deliver(new EventData { Code = code, CustomData = data });

    protected static FuelCruiserVehicle Car => FuelCruiserVehicle.AllCars.Single();

    /// <summary>
    /// Puts the player at a spot looking at a target, and lets the camera follow.
    /// </summary>
    protected static void StandAndLookAt(Vector3 feet, Vector3 target)
    {
        PlayerController.instance.transform.position = feet;
        PlayerController.instance.rb.linearVelocity = Vector3.zero;
        Vector3 eye = feet + Vector3.up * 1.5f;
        Vector3 euler = Quaternion.LookRotation(target - eye, Vector3.up).eulerAngles;
        CameraAim.Instance.aimHorizontal = euler.y;
        CameraAim.Instance.aimVertical = euler.x > 180f ? euler.x - 360f : euler.x;
        // The camera follows in LateUpdate, so the plug-in sees it from the next frame on.
        EngineHost.RunFrame(Frame);
        EngineHost.RunFrame(Frame);
    }

    /// <summary>
    /// Walks up to the car's side and takes the driver's seat.
    /// </summary>
    protected static void BoardCar(FuelCruiserVehicle car)
    {
        StandAndLookAt(car.transform.position - car.transform.right * 2f, car.transform.position + Vector3.up * 0.55f);
        Tap(Key.E);
    }

    /// <summary>
    /// What the plug-in logs while the action runs.
    /// </summary>
    protected static string CaptureLog(Action action)
    {
        var log = new StringWriter();
        TextWriter stdout = Console.Out;
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(stdout);
        }
        return log.ToString();
    }

    protected static string LastFocus => SemiFunc.FocusMessages.LastOrDefault();
}

/*
 * Reads the Unity UI Text labels of the driving HUD and the set of map markers to check what a
 * seated driver or passenger sees and what is placed on the map under different settings. Labels
 * are looked up by object name, and whether the HUD is shown is judged from the title label's
 * active state.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace FuelCruiser.Tests;

public class HudAndMapTests : PluginTest
{
    /// <summary>
    /// Single throws when no Text or more than one Text carries the name, so a missing or
    /// duplicated label fails the test.
    /// </summary>
    private static Text Label(string name) => Object.FindObjectsOfType<Text>().Single(t => t.name == name);

    /// <summary>
    /// activeInHierarchy is false when any parent is inactive, so hiding the whole HUD panel also
    /// counts as hidden.
    /// </summary>
    private static bool HudShown => Label("TitleLabel").gameObject.activeInHierarchy;

    [Fact]
    public void TheHudShowsFuelStatusTrunkAndControlsWhileSeated()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        car.SetFuelDirect(60f);
        Run(0.1f);
        Assert.False(HudShown);

        BoardCar(car);
        Assert.True(HudShown);
        Assert.Equal("FUEL CRUISER  [DRIVER]", Label("TitleLabel").text);
        Assert.Equal("ENGINE ON  |  BEAMS ON  |  COCKPIT", Label("StatusLabel").text);
        Assert.StartsWith("FUEL: 60%  (", Label("FuelValueLabel").text);
        Assert.Equal("TRUNK CARGO: 0 item(s)   |   SPARE CANS: 0", Label("TrunkLabel").text);
        Assert.Equal("[WASD] Drive  [LeftShift] Turbo  [Space] Drift  [F] Lights  [H] Horn  [V] Cam  [G] Ign  [R] Unflip  [E] Exit", Label("ControlsLabel").text);

        // The valuable spawns at a point in the car's local space, inside the trunk; after a
        // second, the trunk line must count it and show its value with a thousands separator
        // ($12,500).
        LevelGenerator.SpawnValuable(car.transform.TransformPoint(new Vector3(0f, 0.6f, -0.7f)), 12500f);
        car.SetFuelDirect(10f);
        Run(1f);
        Assert.Equal("TRUNK CARGO: 1 item(s) ($12,500)   |   SPARE CANS: 0", Label("TrunkLabel").text);
        Assert.StartsWith("LOW FUEL: 10%", Label("FuelValueLabel").text);

        Tap(Key.E);
        Assert.False(HudShown);
    }

    [Fact]
    public void APassengerSeesOnlyTheirControls()
    {
        JoinRoom(1, true, 2);
        LoadLevel();
        // A seat-change event for this car arrives before boarding, and the HUD must then title
        // the player a passenger and list only V, H and E.
        Receive(NetworkSync.EventSeatChange, new object[] { Car.CarId, 0, 2 });
        BoardCar(Car);
        Assert.Equal("FUEL CRUISER  [PASSENGER]", Label("TitleLabel").text);
        Assert.Equal("[V] Switch Camera   [H] Horn   [E] Exit Passenger Seat", Label("ControlsLabel").text);
    }

    [Fact]
    public void TheHudStaysHiddenWhenTurnedOff()
    {
        LoadLevel(settings: "[5. Visuals & Audio]\nShowDrivingHud = false\n");
        BoardCar(Car);
        Assert.NotNull(FuelCruiserVehicle.LocalSeatedCar);
        Assert.False(HudShown);
    }

    [Fact]
    public void CarsAndCansAreMarkedOnTheMapAsSet()
    {
        LoadLevel();
        // Default settings give five markers, exactly one of them a car, so the other four are
        // cans.
        Assert.Equal(5, MapCustom.OnMap.Count);
        Assert.Single(MapCustom.OnMap, m => m.GetComponent<FuelCruiserVehicle>() != null);

        // ResetWorld clears the previous level between loads, so each marker count starts from an
        // empty map.
        EngineHost.ResetWorld();
        LoadLevel(settings: "[1. Spawning]\nShowCarOnMap = false\n");
        Assert.Equal(4, MapCustom.OnMap.Count);
        Assert.All(MapCustom.OnMap, m => Assert.NotNull(m.GetComponent<FuelCanItem>()));

        EngineHost.ResetWorld();
        LoadLevel(settings: "[1. Spawning]\nShowFuelOnMap = false\n");
        // With fuel markers off, only the car's marker remains.
        Assert.Single(MapCustom.OnMap);
    }
}

/*
 * Checks where and when the master spawns cars and cans, how the settings shape that, and that a
 * level change, restart or scene unload removes everything and restarts numbering. Spawning runs
 * after a delay once a level is generated. The tests therefore call LevelGenerator.Generate and
 * run about 1.5 s before looking at FuelCruiserVehicle.AllCars and FuelCanItem.AllCans.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FuelCruiser.Tests;

public class SpawnAndCleanupTests : PluginTest
{
    /// <summary>
    /// Points that every spawned car must be more than 5 m away from.
    /// </summary>
    private static readonly Vector3[] StartRoomPoints = { Vector3.zero, new Vector3(3f, 0f, 3f) };

    [Fact]
    public void MasterSpawnsCarsAwayFromTheTruckAndCansOfFullFuel()
    {
        Load();
        LevelGenerator.Generate(LevelKind.Level);
        // There is no car after 1.1 s but there is one by 1.5 s, so the spawn delay falls between
        // the two.
        Run(1.1f);
        Assert.Empty(FuelCruiserVehicle.AllCars);
        Run(0.4f);

        FuelCruiserVehicle car = Car;
        Assert.Equal(1, car.CarId);
        Assert.InRange(car.CurrentFuel, ModConfig.StartingFuelMin.Value, ModConfig.StartingFuelMax.Value);
        Assert.All(StartRoomPoints, p => Assert.True(Vector3.Distance(car.transform.position, p) > 5f));
        Assert.InRange(car.transform.position.y, -0.05f, 0.1f);
        // Only the car's own nine body colliders and its trunk trigger are left; the model's parts
        // lose theirs.
        Assert.Equal(10, car.GetComponentsInChildren<Collider>(true).Length);

        // One car brings four cans, each holding the full 45 L and numbered 1 to 4.
        Assert.Equal(4, FuelCanItem.AllCans.Count);
        Assert.All(FuelCanItem.AllCans, c => Assert.Equal(45f, c.RemainingFuel));
        Assert.Equal(new[] { 1, 2, 3, 4 }, FuelCanItem.AllCans.Select(c => c.CanId).OrderBy(i => i));
    }

    [Fact]
    public void CansAreCappedAtEighteenAndSwappedFuelBoundsStillHold()
    {
        // Three cars asking for 10 cans each would make 30, which is capped at 18; the swapped
        // minimum of 40 and maximum of 30 still bound starting fuel to 30–40.
        LoadLevel(settings: "[1. Spawning]\nCarsPerLevel = 3\nFuelCansPerCar = 10\n[2. Fuel Economy]\nStartingFuelMin = 40\nStartingFuelMax = 30\n");
        Assert.Equal(3, FuelCruiserVehicle.AllCars.Count);
        Assert.Equal(18, FuelCanItem.AllCans.Count);
        Assert.All(FuelCruiserVehicle.AllCars, c => Assert.InRange(c.CurrentFuel, 30f, 40f));
        var cars = FuelCruiserVehicle.AllCars;
        // Every pair of distinct cars stands at least 8 m apart.
        Assert.All(cars, a => Assert.All(cars, b => Assert.True(a == b || Vector3.Distance(a.transform.position, b.transform.position) >= 8f)));

        // A small level with one free point takes one car, not three on the same spot.
        RunManager.instance.ChangeLevel(true, false);
        LevelGenerator.Generate(LevelKind.Level);
        // Points are removed right after generation and before the delayed spawn, leaving only the
        // truck points and those at x = 8.
        LevelGenerator.Instance.LevelPathPoints.RemoveAll(p => !p.Truck && p.transform.position.x != 8f);
        Run(1.5f);
        Assert.Single(FuelCruiserVehicle.AllCars);
    }

    [Fact]
    public void ShopSpawnsOnlyWithSpawnInShop()
    {
        LoadLevel(LevelKind.Shop);
        Assert.Empty(FuelCruiserVehicle.AllCars);
    }

    [Fact]
    public void ShopWithSpawnInShopGivesOneCarAtFiftyFivePercentAndTwoCans()
    {
        // A spawn chance of 0 and three cars per level still give exactly one shop car, with 55
        // fuel and two cans.
        LoadLevel(LevelKind.Shop, "[1. Spawning]\nSpawnInShop = true\nSpawnChance = 0\nCarsPerLevel = 3\n");
        Assert.Equal(55f, Car.CurrentFuel, 3);
        Assert.Equal(2, FuelCanItem.AllCans.Count);
    }

    [Fact]
    public void LobbyAndLevelsWithoutPointsSpawnNothing()
    {
        LoadLevel(LevelKind.Lobby);
        Assert.Empty(FuelCruiserVehicle.AllCars);

        string log = CaptureLog(() =>
        {
            LevelGenerator.Generate(LevelKind.Level, withPoints: false);
            Run(1.5f);
        });
        Assert.Empty(FuelCruiserVehicle.AllCars);
        // Generating a level with no points logs this warning and spawns nothing.
        Assert.Contains("[Warning:FuelCruiser] No LevelPoints found; skipping Fuel Cruiser spawn.", log);
    }

    [Fact]
    public void LevelChangeDestroysCarsAndCansEjectsTheDriverAndRenumbers()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        FuelCanItem can = FuelCanItem.AllCans[0];
        BoardCar(car);
        Assert.NotNull(FuelCruiserVehicle.LocalSeatedCar);

        RunManager.instance.ChangeLevel(true, false);
        // One frame after the level change the driver is out and the car and can are destroyed,
        // which Unity's overloaded == reports as null.
        EngineHost.RunFrame(Frame);
        Assert.Null(FuelCruiserVehicle.LocalSeatedCar);
        Assert.True(car == null && can == null);
        Assert.Empty(FuelCanItem.AllCans);

        LevelGenerator.Generate(LevelKind.Level);
        Run(1.5f);
        // Car and can ids start again at 1 on the next level.
        Assert.Equal(1, Car.CarId);
        Assert.Equal(1, FuelCanItem.AllCans.Min(c => c.CanId));
    }

    [Fact]
    public void RestartAndSceneUnloadCleanUpToo()
    {
        LoadLevel();
        RunManager.instance.RestartScene();
        // A restart clears the car list at once, before any frame runs.
        Assert.Empty(FuelCruiserVehicle.AllCars);

        LevelGenerator.Generate(LevelKind.Level);
        Run(1.5f);
        FuelCruiserVehicle car = Car;
        EngineHost.UnloadScene();
        Assert.True(car == null);
        Assert.Empty(FuelCruiserVehicle.AllCars);
        Assert.Empty(FuelCanItem.AllCans);
    }
}

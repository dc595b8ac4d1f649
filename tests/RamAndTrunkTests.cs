/*
 * Drives the car into spawned monsters and puts valuables in its trunk bed. RamAMonster fuels the
 * car, places an enemy 10 m ahead, boards and holds W for two seconds, and the ram tests then read
 * the enemy's health. The trunk tests spawn loot over the bed and read the car's loot count and
 * value and the loot's fragility override.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace FuelCruiser.Tests;

public class RamAndTrunkTests : PluginTest
{
    /// <summary>
    /// Boards the car and drives it at full speed through a monster standing 10 m ahead.
    /// </summary>
    private static EnemyHealth RamAMonster(bool secondBody = false)
    {
        FuelCruiserVehicle car = Car;
        car.SetFuelDirect(80f);
        EnemyHealth monster = LevelGenerator.SpawnEnemy(car.transform.position + car.transform.forward * 10f);
        if (secondBody)
        {
            // A long monster: a second body of the same enemy 1.5 m further on.
            var tail = new GameObject("EnemyTail");
            // Parenting without keeping the world pose makes the local offset relative to the
            // monster, and the EnemyRigidbody ties this extra collider to the same Enemy as the
            // main body.
            tail.transform.SetParent(monster.transform, false);
            tail.transform.localPosition = car.transform.forward * 1.5f;
            BoxCollider box = tail.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.8f, 0f);
            tail.AddComponent<Rigidbody>();
            tail.AddComponent<EnemyRigidbody>().enemy = monster.GetComponent<Enemy>();
        }
        BoardCar(car);
        Hold(Key.W, 2f);
        return monster;
    }

    [Fact]
    public void RammingAMonsterAtSpeedHurtsItOnce()
    {
        LoadLevel();
        EnemyHealth monster = RamAMonster();
        // At 40 to 48 km/h the base damage of 45 is scaled by 1.7 to 2.
        Assert.InRange(100 - monster.health, 75, 90);
    }

    [Fact]
    public void EachMonsterIsHurtAtMostOncePerCooldown()
    {
        LoadLevel();
        EnemyHealth monster = RamAMonster(secondBody: true);
        // Two hits would take at least 2 × 75 = 150 from 100 health, so landing in the single-ram
        // range shows the tail body did not count again.
        Assert.InRange(100 - monster.health, 75, 90);
    }

    [Fact]
    public void SlowHitsOrRammingOffHurtNothing()
    {
        // A 50 km/h threshold lies above the speed that two seconds of throttle reach, so the hit
        // does no harm.
        LoadLevel(settings: "[4. Combat & Cargo]\nRamMinSpeedKmh = 50\n");
        Assert.Equal(100, RamAMonster().health);

        // The world is reset so that the second load reads the new settings and gets a fresh
        // monster.
        EngineHost.ResetWorld();
        LoadLevel(settings: "[4. Combat & Cargo]\nEnableEnemyRamming = false\n");
        Assert.Equal(100, RamAMonster().health);
    }

    [Fact]
    public void LootInTheBedIsCountedProtectedAndDroppedWhenTakenOut()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        // The loot spawns 0.6 m up over the bed and, after a second, is counted with its full 1250
        // value, gets a fragility override of 0.12 and rests at a local height of 0.44–0.47.
        ValuableObject loot = LevelGenerator.SpawnValuable(car.transform.TransformPoint(new Vector3(0.1f, 0.6f, -0.7f)), 1250f);
        Run(1f);
        Assert.Equal(1, car.TrunkLootCount);
        Assert.Equal(1250, car.TrunkLootValue);
        Assert.Equal(0.12f, loot.GetComponent<PhysGrabObject>().FragilityOverride);
        Assert.InRange(car.transform.InverseTransformPoint(loot.transform.position).y, 0.44f, 0.47f);

        // Four metres out to the side is off the bed, and half a second later both totals are back
        // to zero.
        loot.transform.position = car.transform.position + car.transform.right * 4f;
        Run(0.5f);
        Assert.Equal(0, car.TrunkLootCount);
        Assert.Equal(0, car.TrunkLootValue);
    }

    [Fact]
    public void FragilityIsLeftAloneWithoutTrunkProtection()
    {
        // With protection off the loot is still counted, but its fragility override stays null.
        LoadLevel(settings: "[4. Combat & Cargo]\nTrunkFragilityProtection = false\n");
        ValuableObject loot = LevelGenerator.SpawnValuable(Car.transform.TransformPoint(new Vector3(0f, 0.6f, -0.7f)), 300f);
        Run(1f);
        Assert.Equal(300, Car.TrunkLootValue);
        Assert.Null(loot.GetComponent<PhysGrabObject>().FragilityOverride);
    }
}

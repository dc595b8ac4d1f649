/*
 * Covers getting into and out of the car: the prompt and engine start at a free driver seat, an
 * empty tank, the passenger seat, a full car and exits to either side. Other players' seating is
 * faked with Seat, which hands the car id, seat index and actor number to the seat-change handler
 * as if they came over the network.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace FuelCruiser.Tests;

public class SeatTests : PluginTest
{
    /// <summary>
    /// Seat 0 is the driver's seat and seat 1 the passenger's, as the tests below use them.
    /// </summary>
    private static void Seat(FuelCruiserVehicle car, int seat, int actor) => Receive(NetworkSync.EventSeatChange, new object[] { car.CarId, seat, actor });

    [Fact]
    public void AFreeCarSeatsTheDriverAndStartsTheEngine()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        car.SetFuelDirect(60f);
        StandAndLookAt(car.transform.position - car.transform.right * 2f, car.transform.position + Vector3.up * 0.55f);
        // The prompt shows the fuel as a whole percent, so 60 here reads 60%.
        Assert.Equal("[E] Drive Fuel Cruiser  (Fuel: 60%)", ItemInfoExtraUI.instance.LastText);
        Tap(Key.E);

        Assert.Same(car, FuelCruiserVehicle.LocalSeatedCar);
        Assert.True(FuelCruiserVehicle.LocalIsDriver);
        // Actor 1 is the local player here, so it becomes the driver.
        Assert.Equal(1, car.DriverActorId);
        Assert.True(car.EngineRunning);
        Assert.Equal("ENGINE STARTED — DRIVE SAFE!", LastFocus);
        // The player is placed 0.25 m below the seat point given in car space, to within 5 cm.
        Vector3 seat = car.transform.TransformPoint(new Vector3(-0.24f, 0.42f - 0.25f, -0.04f));
        Assert.True(Vector3.Distance(PlayerController.instance.transform.position, seat) < 0.05f);
    }

    [Fact]
    public void AnEmptyTankRefusesToStart()
    {
        LoadLevel();
        Car.SetFuelDirect(0f);
        BoardCar(Car);
        Assert.Same(Car, FuelCruiserVehicle.LocalSeatedCar);
        Assert.False(Car.EngineRunning);
        Assert.Equal("OUT OF FUEL — FIND RED JERRY CANS!", LastFocus);
    }

    [Fact]
    public void TheNextActorRidesAsPassengerThenTheCarIsFull()
    {
        // The local actor 1 is master, with actors 2 and 3 also in the room; actor 2 takes the
        // driver seat before the local player boards.
        JoinRoom(1, true, 2, 3);
        LoadLevel();
        FuelCruiserVehicle car = Car;
        Seat(car, 0, 2);
        BoardCar(car);
        Assert.Equal(1, car.PassengerActorId);
        Assert.False(FuelCruiserVehicle.LocalIsDriver);
        Assert.Equal("BOARDED PASSENGER SEAT", LastFocus);
        Vector3 parked = car.transform.position;
        // A passenger's throttle moves nothing: the car stays within 10 cm of where it was parked.
        Hold(Key.W, 1f);
        Assert.True(Vector3.Distance(parked, car.transform.position) < 0.1f);

        // E leaves the passenger seat, actor 3 then takes it, and after Run the next boarding
        // finds both seats taken.
        Tap(Key.E);
        Seat(car, 1, 3);
        Run(0.5f);
        BoardCar(car);
        Assert.Null(FuelCruiserVehicle.LocalSeatedCar);
        Assert.Equal("CRUISER FULL!", LastFocus);
    }

    [Fact]
    public void WithoutThePassengerSeatATakenDriverSeatMeansFull()
    {
        JoinRoom(1, true, 2);
        LoadLevel(settings: "[3. Driving]\nAllowPassengerSeat = false\n");
        Seat(Car, 0, 2);
        BoardCar(Car);
        Assert.Null(FuelCruiserVehicle.LocalSeatedCar);
        Assert.Equal("CRUISER FULL!", LastFocus);
    }

    [Fact]
    public void InteractExitsToAClearSpotBesideTheCar()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        BoardCar(car);
        Run(0.5f);
        Tap(Key.E);

        Assert.Null(FuelCruiserVehicle.LocalSeatedCar);
        Assert.Equal(-1, car.DriverActorId);
        Vector3 local = car.transform.InverseTransformPoint(PlayerController.instance.transform.position);
        // The exit spot is 1.18 m to the car's left in car space; a second later the player is
        // non-kinematic again and standing on the floor.
        Assert.Equal(-1.18f, local.x, 1);
        Run(1f);
        Assert.False(PlayerController.instance.rb.isKinematic);
        Assert.InRange(PlayerController.instance.transform.position.y, -0.05f, 0.05f);
    }

    [Fact]
    public void ABlockedSideSendsThePlayerOutTheOtherSide()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        BoardCar(car);
        var wall = new GameObject("Wall");
        // A 0.4 m wide wall centred 1.3 m to the left covers the left exit spot at -1.18, so the
        // player comes out at +1.18 instead.
        wall.transform.SetPositionAndRotation(car.transform.position - car.transform.right * 1.3f, car.transform.rotation);
        wall.AddComponent<BoxCollider>().size = new Vector3(0.4f, 3f, 4f);
        Run(0.5f);
        Tap(Key.E);
        Vector3 local = car.transform.InverseTransformPoint(PlayerController.instance.transform.position);
        Assert.Equal(1.18f, local.x, 1);
    }
}

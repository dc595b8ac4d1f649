/*
 * Drives a boarded car through simulated keyboard input and timed frames, then checks fuel burn,
 * speed, steering, reverse, drift, turbo, stalling, ignition, lights, horn, unflip and camera
 * placement. Each test boards a car through BoardWithFuel, holds or taps keys, advances time with
 * Run, Hold or Tap, and reads the car's public state or shared recorders such as
 * SemiFunc.CameraShakes and SemiFunc.Investigations.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace FuelCruiser.Tests;

public class DrivingTests : PluginTest
{
    /// <summary>
    /// Expected fuel drop over one second of forward driving; later tests reuse it, so a change to
    /// the burn rates shifts every fuel assertion.
    /// </summary>
    private const float Burn = 0.35f + 2f;

    /// <summary>
    /// The fuel is set after the level loads but before boarding, so the car already holds that
    /// fuel when the player sits down; settings, when given, are applied to that level load.
    /// </summary>
    private FuelCruiserVehicle BoardWithFuel(float fuel, string settings = null)
    {
        LoadLevel(settings: settings);
        FuelCruiserVehicle car = Car;
        car.SetFuelDirect(fuel);
        BoardCar(car);
        return car;
    }

    [Fact]
    public void HoldingForwardDrivesAndBurnsIdlePlusDriveRate()
    {
        FuelCruiserVehicle car = BoardWithFuel(60f);
        Vector3 start = car.transform.position;
        Keyboard.current.Press(Key.W);
        // Fuel is sampled only after two seconds, so the one-second window covers steady driving
        // rather than pulling away.
        Run(2f);
        float fuel = car.CurrentFuel;
        Run(1f);
        Keyboard.current.Release(Key.W);

        Assert.Equal(Burn, fuel - car.CurrentFuel, 1);
        Assert.True(Vector3.Dot(car.transform.position - start, car.transform.forward) > 20f);
        Assert.InRange(car.transform.position.y, -0.05f, 0.05f);
        // Speed is read in km/h, so the configured top speed is multiplied by 3.6 and the reading
        // must land within 2 km/h of it.
        Assert.InRange(car.CurrentSpeedKmh, ModConfig.MaxForwardSpeed.Value * 3.6f - 2f, ModConfig.MaxForwardSpeed.Value * 3.6f + 2f);
        Assert.Equal(car.CurrentSpeedKmh, VehicleUI.instance.ShownSpeed.Value, 1);
    }

    [Fact]
    public void SteeringTurnsTheCarOnlyWhileItRolls()
    {
        FuelCruiserVehicle car = BoardWithFuel(60f);
        float yaw = car.transform.eulerAngles.y;
        // With the car standing still, holding D must leave the yaw unchanged to one decimal
        // place.
        Hold(Key.D, 0.5f);
        Assert.Equal(yaw, car.transform.eulerAngles.y, 1);

        float aim = CameraAim.Instance.aimHorizontal;
        Keyboard.current.Press(Key.W);
        Hold(Key.A, 1f);
        Keyboard.current.Release(Key.W);
        // DeltaAngle gives the signed shortest difference, so crossing 0/360 degrees doesn't break
        // the check; holding A must turn the car more than 30 degrees left (a negative angle).
        float turned = Mathf.DeltaAngle(yaw, car.transform.eulerAngles.y);
        Assert.True(turned < -30f);
        // The seated view turns with the car.
        Assert.Equal(turned, Mathf.DeltaAngle(aim, CameraAim.Instance.aimHorizontal), 0);
    }

    [Fact]
    public void ReverseBacksUpSlowlyAndTheHandbrakeDrifts()
    {
        FuelCruiserVehicle car = BoardWithFuel(80f);
        Vector3 start = car.transform.position;
        // Three seconds of S must move the car more than 5 units against its forward direction, at
        // a speed from 15 km/h up to the reverse cap plus 1.
        Hold(Key.S, 3f);
        Assert.True(Vector3.Dot(car.transform.position - start, car.transform.forward) < -5f);
        Assert.InRange(car.CurrentSpeedKmh, 15f, ModConfig.MaxReverseSpeed.Value * 3.6f + 1f);

        // The car is brought up to forward speed first, because the drift check needs it moving
        // while W, Space and D are held together.
        Hold(Key.W, 3f);
        Keyboard.current.Press(Key.W);
        Keyboard.current.Press(Key.Space);
        Keyboard.current.Press(Key.D);
        Run(0.1f);
        Assert.True(car.IsDrifting);
    }

    [Fact]
    public void TurboGoesFasterAndBurnsMore()
    {
        FuelCruiserVehicle car = BoardWithFuel(100f);
        Keyboard.current.Press(Key.W);
        Keyboard.current.Press(Key.LeftShift);
        Run(2f);
        float fuel = car.CurrentFuel;
        Run(1f);
        Assert.True(car.IsTurboActive);
        // Turbo burns 2.6 times the normal rate: 2.35 × 2.6 ≈ 6.11 units over the one-second
        // window.
        Assert.Equal(Burn * 2.6f, fuel - car.CurrentFuel, 1);
        Assert.InRange(car.CurrentSpeedKmh, ModConfig.TurboMaxSpeed.Value * 3.6f - 3f, ModConfig.TurboMaxSpeed.Value * 3.6f + 2f);
    }

    [Fact]
    public void LowFuelSputtersAndAnEmptyTankStalls()
    {
        // A tank of 10 already counts as low fuel, and a brief throttle records a camera shake of
        // 0.6.
        FuelCruiserVehicle car = BoardWithFuel(10f);
        Assert.True(car.IsLowFuel);
        Hold(Key.W, 0.2f);
        Assert.Contains(0.6f, SemiFunc.CameraShakes);

        // At a burn of 2.35 per second, one second of throttle empties 0.5 units, so the engine
        // must stall and show the stall message.
        car.SetFuelDirect(0.5f);
        Assert.True(car.EngineRunning);
        Hold(Key.W, 1f);
        Assert.True(car.IsOutOfFuel);
        Assert.False(car.EngineRunning);
        Assert.Equal("OUT OF FUEL — ENGINE STALLED!", LastFocus);

        // After the stall the throttle must do nothing: the car moves less than 2 units and stays
        // under 1 km/h.
        Vector3 stalled = car.transform.position;
        Run(2f);
        Hold(Key.W, 1f);
        Assert.True(Vector3.Distance(stalled, car.transform.position) < 2f);
        Assert.True(car.CurrentSpeedKmh < 1f);
    }

    [Fact]
    public void IgnitionAndHeadlightKeys()
    {
        FuelCruiserVehicle car = BoardWithFuel(60f);
        Assert.True(car.HeadlightsOn);
        Tap(Key.G);
        Assert.False(car.EngineRunning);
        float fuel = car.CurrentFuel;
        // With the ignition off, a second of throttle must leave the fuel exactly unchanged.
        Hold(Key.W, 1f);
        Assert.Equal(fuel, car.CurrentFuel);
        Tap(Key.G);
        Assert.True(car.EngineRunning);

        Tap(Key.F);
        Assert.False(car.HeadlightsOn);
        // With an empty tank, F must not switch the headlights back on.
        car.SetFuelDirect(0f);
        Tap(Key.F);
        Assert.False(car.HeadlightsOn);
    }

    [Fact]
    public void TheHornAlertsMonstersWithinItsRange()
    {
        FuelCruiserVehicle car = BoardWithFuel(60f);
        SemiFunc.Investigations.Clear();
        Tap(Key.H);
        // One horn tap records exactly one investigation of range 38; the second immediate tap
        // must add none.
        Assert.Equal(new[] { 38f }, SemiFunc.Investigations.Select(i => i.range));
        Tap(Key.H);
        Assert.Single(SemiFunc.Investigations);
    }

    [Fact]
    public void UnflipSetsATippedCarUpright()
    {
        FuelCruiserVehicle car = BoardWithFuel(60f);
        // A 170-degree roll leaves the car upside down, and after half a second it must still be
        // tipped, so the upright result can only come from R; the 30-degree yaw must survive.
        car.transform.rotation = Quaternion.Euler(0f, 30f, 170f);
        Run(0.5f);
        Assert.True(Vector3.Dot(car.transform.up, Vector3.up) < 0f);
        Tap(Key.R);
        Assert.True(Vector3.Dot(car.transform.up, Vector3.up) > 0.999f);
        Assert.Equal(30f, car.transform.eulerAngles.y, 1);
    }

    [Fact]
    public void TheCameraKeySwitchesCockpitAndChaseViews()
    {
        FuelCruiserVehicle car = BoardWithFuel(60f);
        Run(0.1f);
        // Cockpit camera point in the car's local space; the camera must sit within 0.01 units of
        // it.
        Vector3 cockpit = car.transform.TransformPoint(new Vector3(-0.22f, 0.9f, -0.03f));
        Assert.True(Vector3.Distance(SemiFunc.MainCamera().transform.position, cockpit) < 0.01f);

        Tap(Key.V);
        Assert.True(car.IsThirdPersonCamera);
        Run(0.2f);
        Vector3 pivot = car.transform.position + Vector3.up * 1.28f;
        Vector3 chase = SemiFunc.MainCamera().transform.position;
        // The chase camera must sit sqrt(3.15² + 0.45²) ≈ 3.18 units from a pivot 1.28 above the
        // car, compared to one decimal place, and more than 3 units behind the car.
        Assert.Equal((float)System.Math.Sqrt(3.15f * 3.15f + 0.45f * 0.45f), Vector3.Distance(chase, pivot), 1);
        Assert.True(Vector3.Dot(chase - car.transform.position, car.transform.forward) < -3f);
    }
}

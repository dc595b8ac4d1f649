/*
 * Drives a player on foot through the fuel can and the car: spotting the car, carrying and
 * dropping a can, pouring it into the tank, stowing it in the trunk and dropping an empty one.
 * Each test loads a level and places the camera with StandAndLookAt. It then presses keys with Tap
 * or Hold and lets frames pass with Run. Finally it checks the interaction prompt in
 * ItemInfoExtraUI, the focus messages and the fuel held by car and can.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace FuelCruiser.Tests;

public class OnFootTests : PluginTest
{
    /// <summary>
    /// Aim point 0.24 m above a can's origin, used wherever a test looks at a can.
    /// </summary>
    private static readonly Vector3 CanCenter = Vector3.up * 0.24f;

    private static FuelCanItem PickUpACan()
    {
        // Takes the can farthest from the car, so the E tap 2 m in front of it happens as far from
        // the car as any can allows.
        FuelCanItem can = FuelCanItem.AllCans.OrderByDescending(c => Vector3.Distance(c.transform.position, Car.transform.position)).First();
        StandAndLookAt(can.transform.position + new Vector3(0f, 0f, -2f), can.transform.position + CanCenter);
        Tap(Key.E);
        return can;
    }

    /// <summary>
    /// Stands beside the car, looking at it, with a can in hand.
    /// </summary>
    private static void StandAtCar(FuelCruiserVehicle car)
    {
        // The spot is two metres to the car's left (along minus its right axis), looking at a
        // point 0.55 m above its origin; SeatTests uses the same spot to get the drive prompt.
        StandAndLookAt(car.transform.position - car.transform.right * 2f, car.transform.position + Vector3.up * 0.55f);
        // Outlasts the pick-up's debounce.
        Run(0.3f);
    }

    [Fact]
    public void ComingCloseShowsTheDiscoveryMessageOnce()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        // At 4.2 m nothing is shown yet; at 3.4 m the message appears, and a second 3.4 m spot on
        // another side must not show it again.
        StandAndLookAt(car.transform.position + new Vector3(0f, 0f, 4.2f), car.transform.position);
        Assert.DoesNotContain(SemiFunc.FocusMessages, m => m.StartsWith("FUEL CRUISER FOUND"));

        StandAndLookAt(car.transform.position + new Vector3(0f, 0f, 3.4f), car.transform.position);
        StandAndLookAt(car.transform.position + new Vector3(3.4f, 0f, 0f), car.transform.position);
        // The message carries the fuel share as a whole percent, so a FuelPercent of 0.6 reads
        // 60%.
        int pct = Mathf.RoundToInt(car.FuelPercent * 100f);
        // Comparing the filtered messages with a one-element array proves the message was shown
        // exactly once.
        Assert.Equal(new[] { $"FUEL CRUISER FOUND ({pct}% FUEL)" }, SemiFunc.FocusMessages.Where(m => m.StartsWith("FUEL CRUISER FOUND")));
    }

    [Fact]
    public void CarryAndDropACan()
    {
        LoadLevel();
        FuelCanItem can = FuelCanItem.AllCans[0];
        // At 3.3 m there is no prompt and at 2 m there is, so the reach to a can lies between the
        // two.
        StandAndLookAt(can.transform.position + new Vector3(0f, 0f, -3.3f), can.transform.position + CanCenter);
        Assert.Null(ItemInfoExtraUI.instance.LastText);

        StandAndLookAt(can.transform.position + new Vector3(0f, 0f, -2f), can.transform.position + CanCenter);
        Assert.Equal("[E] Carry Fuel Can (45.0L / 100%)", ItemInfoExtraUI.instance.LastText);
        Tap(Key.E);
        Assert.True(can.IsCarriedLocally);
        // A second tap straight after the pick-up is ignored rather than dropping the can, and
        // Run(0.3f) passes before the drop prompt is checked.
        Tap(Key.E);
        Assert.True(can.IsCarriedLocally);

        Run(0.3f);
        Assert.Equal("[E] Drop Fuel Can (45.0L)", ItemInfoExtraUI.instance.LastText);
        Camera cam = SemiFunc.MainCamera();
        // A dropped can appears within 0.2 m of a point 0.95 m ahead of the camera, then falls to
        // the floor within a second.
        Vector3 ahead = cam.transform.position + cam.transform.forward * 0.95f;
        Tap(Key.E);
        Assert.False(can.IsCarried);
        Assert.True(Vector3.Distance(can.transform.position, ahead) < 0.2f);
        Run(1f);
        Assert.InRange(can.transform.position.y, -0.05f, 0.05f);
    }

    [Fact]
    public void ChatBlocksInteractionAndADeadCarrierDropsTheCan()
    {
        LoadLevel();
        FuelCanItem can = FuelCanItem.AllCans[0];
        // With chat open the can shows no prompt and E does nothing; the finally clears the flag
        // even when an assert throws.
        ChatManager.instance.chatActive = true;
        try
        {
            StandAndLookAt(can.transform.position + new Vector3(0f, 0f, -2f), can.transform.position + CanCenter);
            Tap(Key.E);
            Assert.Null(ItemInfoExtraUI.instance.LastText);
            Assert.False(can.IsCarried);
        }
        finally
        {
            ChatManager.instance.chatActive = false;
        }

        // The camera has not moved, so this tap picks the can up now that chat is closed.
        Tap(Key.E);
        Assert.True(can.IsCarriedLocally);
        // A single frame after the carrier is flagged dead is enough for the can to be let go.
        PlayerAvatar.instance.deadSet = true;
        EngineHost.RunFrame(Frame);
        Assert.False(can.IsCarried);
    }

    [Fact]
    public void HoldingInteractPoursFuelAtTheRefuelRate()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        // Worked rate: the tank starts at 20 and the can at 45, and one second of holding leaves
        // 44 and 21, so 24 L moved while the sum stays 65.
        car.SetFuelDirect(20f);
        FuelCanItem can = PickUpACan();
        StandAtCar(car);
        Assert.StartsWith("[Hold E] Refuel Cruiser", ItemInfoExtraUI.instance.LastText);

        Hold(Key.E, 1f);
        Assert.Equal(44f, car.CurrentFuel, 0);
        Assert.Equal(21f, can.RemainingFuel, 0);
        Assert.Equal(65f, car.CurrentFuel + can.RemainingFuel, 2);
    }

    [Fact]
    public void PouringStopsAtAFullTankOrAnEmptyCan()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        // From 90 only 10 L fit, so the can goes from 45 to 35 and pouring stops at the cap with
        // the TANK FULL message.
        car.SetFuelDirect(90f);
        FuelCanItem can = PickUpACan();
        StandAtCar(car);
        Hold(Key.E, 1f);
        Assert.Equal(car.MaxFuel, car.CurrentFuel);
        Assert.Equal(35f, can.RemainingFuel, 2);
        Assert.Equal("TANK FULL (100%)!", LastFocus);

        // With the tank emptied, the can's 35 L all flow in; at 24 L/s that takes about 1.5 s,
        // inside the 2.5 s hold, and the empty can is removed from the map markers.
        car.SetFuelDirect(0f);
        Hold(Key.E, 2.5f);
        Assert.Equal(35f, car.CurrentFuel, 2);
        Assert.True(can.IsEmpty);
        Assert.Contains("JERRY CAN EMPTY!", SemiFunc.FocusMessages);
        Assert.DoesNotContain(MapCustom.OnMap, m => m.gameObject == can.gameObject);
    }

    [Fact]
    public void AFullCanAtAFullTankIsStowedInTheTrunkAndRidesAlong()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        // With a full tank and a full can, the prompt offers to stow the can instead of
        // refuelling.
        car.SetFuelDirect(car.MaxFuel);
        FuelCanItem can = PickUpACan();
        StandAtCar(car);
        Assert.Equal("[E] Stow Spare Fuel Can in Trunk (45L)", ItemInfoExtraUI.instance.LastText);
        Tap(Key.E);
        Assert.Equal(car.CarId, can.StowedInCarId);
        Assert.Equal(1, car.GetStowedCanCount());

        // Moving the car 5 m and running 0.1 s shows that the stowed can follows it, staying at
        // the trunk slot (-0.26, 0.4, -0.58) in car space.
        car.transform.position += new Vector3(5f, 0f, 0f);
        Run(0.1f);
        Vector3 local = car.transform.InverseTransformPoint(can.transform.position);
        Assert.True(Vector3.Distance(local, new Vector3(-0.26f, 0.4f, -0.58f)) < 0.05f);
    }

    [Fact]
    public void AnEmptyCanAtTheCarIsDroppedNotStowed()
    {
        LoadLevel();
        FuelCruiserVehicle car = Car;
        // An empty tank takes the whole 45 L can (about 1.9 s at 24 L/s) within the 2.5 s hold,
        // and the extra 0.5 s passes before the empty-can prompt is read.
        car.SetFuelDirect(0f);
        FuelCanItem can = PickUpACan();
        StandAtCar(car);
        Hold(Key.E, 2.5f);
        Run(0.5f);
        Assert.Equal("[E] Drop Empty Jerry Can", ItemInfoExtraUI.instance.LastText);
        Tap(Key.E);
        Assert.False(can.IsCarried);
        // A StowedInCarId of -1 means the can is in no car's trunk.
        Assert.Equal(-1, can.StowedInCarId);
    }
}

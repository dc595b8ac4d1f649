/*
 * Checks the Photon events that keep cars and cans in step between master and clients. Outgoing
 * events are read from PhotonNetwork.SentEvents and incoming ones are injected with Receive, so
 * one test can act as master, reset the world and replay the master's payloads as a client.
 * Payloads are object arrays read by index. A car spawn holds id, position, rotation, fuel, paint
 * theme and paint seed. A can spawn holds id, position, rotation and fuel. A can state holds id,
 * carrier actor, car id, fuel, position and rotation, with -1 meaning no carrier or no car.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace FuelCruiser.Tests;

public class SyncTests : PluginTest
{
    /// <summary>
    /// Filters the recorded outgoing events down to one event code, keeping their send order.
    /// </summary>
    private static List<SentEvent> Sent(byte code) => PhotonNetwork.SentEvents.Where(e => e.Code == code).ToList();

    [Fact]
    public void TheMastersSpawnEventsRebuildTheSameCarsAndCansOnAClient()
    {
        JoinRoom(1, true, 2);
        LoadLevel();
        FuelCruiserVehicle masterCar = Car;
        Color masterPaint = Paint(masterCar);
        // One car means exactly one spawn event; indices 0, 3 and 4 carry the id, the fuel and the
        // paint theme.
        object[] carData = (object[])Sent(NetworkSync.EventSpawnCar).Single().Content;
        Assert.Equal(new object[] { 1, masterCar.CurrentFuel, (int)PaintTheme.SalvageYellow }, new[] { carData[0], carData[3], carData[4] });
        Assert.True(Vector3.Distance((Vector3)carData[1], masterCar.transform.position) < 0.1f);
        List<object[]> canData = Sent(NetworkSync.EventSpawnCan).Select(e => (object[])e.Content).ToList();
        Assert.Equal(4, canData.Count);
        // The initial can spawns go to every player except the sender.
        Assert.All(Sent(NetworkSync.EventSpawnCan), e => Assert.Equal(ReceiverGroup.Others, e.Options.Receivers));

        EngineHost.ResetWorld();
        JoinRoom(2, false, 1);
        LoadLevel();
        // As a client, loading the level spawns nothing, and the car below comes from the replayed
        // event.
        Assert.Empty(FuelCruiserVehicle.AllCars);
        Receive(NetworkSync.EventSpawnCar, carData);
        canData.ForEach(d => Receive(NetworkSync.EventSpawnCan, d));
        Run(0.5f);

        FuelCruiserVehicle car = Car;
        Assert.Equal(1, car.CarId);
        Assert.Equal((float)carData[3], car.CurrentFuel);
        Assert.True(Vector3.Distance((Vector3)carData[1], car.transform.position) < 0.01f);
        Assert.Equal(canData.Select(d => (int)d[0]).OrderBy(i => i), FuelCanItem.AllCans.Select(c => c.CanId).OrderBy(i => i));
        // The same seed gives the client the same hood colour as the master.
        Assert.Equal(masterPaint, Paint(car));

        // The same id again only moves the car; another seed paints another colour.
        Receive(NetworkSync.EventSpawnCar, new object[] { 1, new Vector3(8f, 0f, 4f), Quaternion.identity, 50f, 0, carData[5] });
        Receive(NetworkSync.EventSpawnCar, new object[] { 2, new Vector3(-14f, 0f, 6f), Quaternion.identity, 50f, 0, (int)carData[5] + 1 });
        Assert.Equal(2, FuelCruiserVehicle.AllCars.Count);
        // The repeated id still takes the new fuel value of 50.
        Assert.Equal(50f, car.CurrentFuel);
        Assert.Equal(masterPaint, Paint(car));
        Assert.NotEqual(masterPaint, Paint(FuelCruiserVehicle.FindById(2)));
    }

    private static Color Paint(FuelCruiserVehicle car)
    {
        // The colour of the shared material on the renderer named HoodBase stands for the car's
        // paint; Single requires exactly one such renderer.
        return car.GetComponentsInChildren<Renderer>(true).Single(r => r.name == "HoodBase").sharedMaterial.color;
    }

    [Fact]
    public void AClientAsksTheMasterOncePerLevel()
    {
        JoinRoom(2, false, 1);
        LoadLevel();
        // Two seconds of frames still produce a single request, holding the client's actor number
        // 2 and sent only to the master.
        Run(2f);
        SentEvent request = Sent(NetworkSync.EventSyncRequest).Single();
        Assert.Equal(2, request.Content);
        Assert.Equal(ReceiverGroup.MasterClient, request.Options.Receivers);

        RunManager.instance.ChangeLevel(true, false);
        LevelGenerator.Generate(LevelKind.Level);
        Run(1.5f);
        // Each new level sends one more request.
        Assert.Equal(2, Sent(NetworkSync.EventSyncRequest).Count);
    }

    [Fact]
    public void TheMasterAnswersASyncRequestWithTheLevelSnapshot()
    {
        JoinRoom(1, true, 2, 3);
        LoadLevel();
        FuelCruiserVehicle car = Car;
        FuelCanItem carried = FuelCanItem.AllCans[1];
        // Builds the state for the snapshot: actor 3 drives, AllCans[1] is carried by actor 3 with
        // 20 L, and AllCans[2] is stowed in the car at a set slot with an 8° yaw.
        Receive(NetworkSync.EventSeatChange, new object[] { car.CarId, 0, 3 });
        Receive(NetworkSync.EventCanState, new object[] { carried.CanId, 3, -1, 20f, Vector3.zero, Quaternion.identity });
        FuelCanItem stowed = FuelCanItem.AllCans[2];
        var slot = new Vector3(0.26f, 0.4f, -0.58f);
        Receive(NetworkSync.EventCanState, new object[] { stowed.CanId, -1, car.CarId, 45f, slot, Quaternion.Euler(0f, 8f, 0f) });
        Run(0.1f);
        // Clearing the log leaves only the reply to the request below.
        PhotonNetwork.SentEvents.Clear();

        Receive(NetworkSync.EventSyncRequest, 2);
        // The whole reply goes to actor 2 alone: the car, all four cans, the seat and the can
        // states.
        Assert.Equal(new[] { 2 }, Sent(NetworkSync.EventSpawnCar).Single().Options.TargetActors);
        Assert.Equal(4, Sent(NetworkSync.EventSpawnCan).Count(e => e.Options.TargetActors.SequenceEqual(new[] { 2 })));
        Assert.Equal(new object[] { car.CarId, 0, 3 }, (object[])Sent(NetworkSync.EventSeatChange).Single().Content);
        List<object[]> canStates = Sent(NetworkSync.EventCanState).Select(e => (object[])e.Content).ToList();
        Assert.Equal(new object[] { carried.CanId, 3, -1, 20f }, canStates.Single(d => (int)d[0] == carried.CanId).Take(4));
        // A stowed can's pose goes as its place in the car, as a stow sends it.
        object[] stowState = canStates.Single(d => (int)d[0] == stowed.CanId);
        Assert.Equal(car.CarId, stowState[2]);
        Assert.True(Vector3.Distance(slot, (Vector3)stowState[4]) < 0.01f);
        Assert.Equal(8f, ((Quaternion)stowState[5]).eulerAngles.y, 1);
    }

    [Fact]
    public void StateSeatHornAndCanEventsReachTheirCarOrCan()
    {
        JoinRoom(2, false, 1);
        LoadLevel();
        // Car 7, with paint seed 99, and can 3 are created on the client before any state arrives
        // for them.
        Receive(NetworkSync.EventSpawnCar, new object[] { 7, new Vector3(10f, 0f, 4f), Quaternion.identity, 30f, 0, 99 });
        Receive(NetworkSync.EventSpawnCan, new object[] { 3, new Vector3(14f, 0f, 4f), Quaternion.identity, 45f });
        FuelCruiserVehicle car = FuelCruiserVehicle.FindById(7);
        FuelCanItem can = FuelCanItem.FindById(3);

        // A car state holds id, position, rotation, velocity and fuel, followed by three flags and
        // a float; the pose is checked after a second of frames, to within 5 cm and the nearest
        // degree.
        Receive(NetworkSync.EventCarState, new object[] { 7, new Vector3(12f, 0f, 4f), Quaternion.Euler(0f, 90f, 0f), new Vector3(5f, 0f, 0f), 25f, true, true, false, 0f });
        Run(1f);
        Assert.True(Vector3.Distance(car.transform.position, new Vector3(12f, 0f, 4f)) < 0.05f);
        Assert.Equal(90f, car.transform.eulerAngles.y, 0);
        Assert.Equal(25f, car.CurrentFuel, 1);
        Assert.True(car.EngineRunning);

        // A fuel event with an empty tank stops the engine at once.
        Receive(NetworkSync.EventCarFuel, new object[] { 7, 0f, true, true });
        Assert.False(car.EngineRunning);
        Receive(NetworkSync.EventSeatChange, new object[] { 7, 1, 1 });
        Assert.Equal(1, car.PassengerActorId);
        Receive(NetworkSync.EventCarAction, new object[] { 7, NetworkSync.ActionHorn });
        Assert.Same(ProceduralAudio.DualToneHorn, car.GetComponentsInChildren<AudioSource>(true).Single(s => s.name == "Audio_Horn").LastOneShot);
        var carrier = new GameObject("RemotePlayer");
        carrier.transform.position = new Vector3(16f, 0f, 8f);
        // A PlayerAvatar whose PhotonView belongs to actor 1 stands at (16, 0, 8) to act as the
        // can's carrier.
        carrier.AddComponent<PhotonView>().OwnerActorNr = 1;
        carrier.AddComponent<PlayerAvatar>();
        Receive(NetworkSync.EventCanState, new object[] { 3, 1, -1, 12f, Vector3.zero, Quaternion.identity });
        Assert.True(can.IsCarried);
        Assert.False(can.IsCarriedLocally);
        Assert.Equal(12f, can.RemainingFuel);
        Run(1f);
        // After a second the can is held at an offset of (0.22, 0.85, 0.52) from that player's
        // position.
        Assert.True(Vector3.Distance(new Vector3(16.22f, 0.85f, 8.52f), can.transform.position) < 0.05f);
        // Carrier 2 is the local actor, so the can now counts as carried locally.
        Receive(NetworkSync.EventCanState, new object[] { 3, 2, -1, 12f, Vector3.zero, Quaternion.identity });
        Assert.True(can.IsCarriedLocally);
        Receive(NetworkSync.EventCanState, new object[] { 3, -1, 7, 12f, new Vector3(0.26f, 0.4f, -0.58f), Quaternion.identity });
        Assert.Equal(1, car.GetStowedCanCount());
    }

    [Fact]
    public void TheMasterSendsWhereALooseCanComesToRest()
    {
        JoinRoom(1, true, 2);
        LoadLevel();
        FuelCanItem can = FuelCanItem.AllCans[0];
        StandAndLookAt(can.transform.position + new Vector3(0f, 0f, -2f), can.transform.position + Vector3.up * 0.24f);
        Tap(Key.E);
        // The carrier dies, and the can falls from the hand to the floor.
        PlayerAvatar.instance.deadSet = true;
        Run(2f);
        Assert.InRange(can.transform.position.y, -0.05f, 0.05f);
        // The master's last state for this can carries its resting position at index 4.
        object[] last = Sent(NetworkSync.EventCanState).Select(e => (object[])e.Content).Last(d => (int)d[0] == can.CanId);
        Assert.True(Vector3.Distance(can.transform.position, (Vector3)last[4]) < 0.01f);
    }

    [Fact]
    public void ADepartedActorsSeatIsFreed()
    {
        JoinRoom(1, true, 2);
        LoadLevel();
        Receive(NetworkSync.EventSeatChange, new object[] { Car.CarId, 0, 2 });
        // After 1.3 s of frames actor 2 still holds the seat while it is in the room.
        Run(1.3f);
        Assert.Equal(2, Car.DriverActorId);

        PhotonNetwork.RemovePlayer(2);
        // Once actor 2 leaves, another 1.3 s is enough for the seat to be cleared to -1.
        Run(1.3f);
        Assert.Equal(-1, Car.DriverActorId);
    }
}

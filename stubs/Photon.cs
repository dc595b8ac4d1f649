// Stand-in for Photon PUN and its realtime client (Photon.Pun, Photon.Realtime,
// ExitGames.Client.Photon), whose service cannot be had here. It holds the members the plug-in and
// RuntimeHelpers call. The network's part is plain: the host puts the local client in a room as a
// given actor, adds and removes other actors, reads every event RaiseEvent was given, and hands
// events to the registered callback targets as the service does when a peer's event arrives.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }
    }

    public enum ReceiverGroup
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Pun
{
    /// <summary>
    /// Host: one event as RaiseEvent was given it.
    /// </summary>
    public class SentEvent
    {
        public byte Code;
        public object Content;
        public RaiseEventOptions Options;
        public bool Reliable;
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> Targets = new List<object>();
        private static readonly List<Player> Players = new List<Player>();

        public static bool InRoom { get; private set; }
        public static bool IsMasterClient { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static Player[] PlayerList => Players.ToArray();

        /// <summary>
        /// Host: every event sent, in the order sent.
        /// </summary>
        public static readonly List<SentEvent> SentEvents = new List<SentEvent>();

        public static void AddCallbackTarget(object target)
        {
            if (!Targets.Contains(target))
            {
                Targets.Add(target);
            }
        }

        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                return false;
            }
            SentEvents.Add(new SentEvent { Code = eventCode, Content = eventContent, Options = raiseEventOptions, Reliable = sendOptions.Reliability });
            return true;
        }

        /// <summary>
        /// Host: puts the local client in a room as the given actor.
        /// </summary>
        public static void JoinRoom(int localActor, bool isMaster)
        {
            LeaveRoom();
            InRoom = true;
            IsMasterClient = isMaster;
            LocalPlayer = new Player(localActor);
            Players.Add(LocalPlayer);
        }

        /// <summary>
        /// Host: leaves the room; nothing more is sent.
        /// </summary>
        public static void LeaveRoom()
        {
            InRoom = false;
            IsMasterClient = false;
            LocalPlayer = null;
            Players.Clear();
            SentEvents.Clear();
        }

        /// <summary>
        /// Host: another actor joins the room.
        /// </summary>
        public static void AddPlayer(int actorNumber) => Players.Add(new Player(actorNumber));

        /// <summary>
        /// Host: an actor leaves the room.
        /// </summary>
        public static void RemovePlayer(int actorNumber) => Players.RemoveAll(p => p.ActorNumber == actorNumber);

        /// <summary>
        /// Host: a peer's event arrives and is handed to every callback target.
        /// </summary>
        public static void Deliver(EventData photonEvent)
        {
            foreach (object target in Targets.ToArray())
            {
                (target as IOnEventCallback)?.OnEvent(photonEvent);
            }
        }
    }
}

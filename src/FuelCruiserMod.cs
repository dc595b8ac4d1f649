/*
 * Relays vehicle and fuel-can events between Photon clients and builds the mod's sound clips in
 * code. Broadcast methods pack values into object arrays in a fixed order and raise Photon events.
 * The single persistent NetworkSync receiver reads those arrays back in the same order and passes
 * the values to the spawn, lookup and apply methods of FuelCruiserVehicle and FuelCanItem. A
 * client that is not the master client can request a full snapshot, and the master answers through
 * CruiserLevelManager. ProceduralAudio synthesizes ten mono clips once from seeded noise and sine
 * formulas, and gives out spatial AudioSources to play them.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using System;

namespace FuelCruiser
{
    // -----------------------------------------------------------------------
    // NetworkSync — persistent event relay for FuelCruiser mod
    // -----------------------------------------------------------------------
    public class NetworkSync : MonoBehaviour, IOnEventCallback
    {
        // Event codes (using high range to avoid conflicts)
        public const byte EventSpawnCar    = 174;
        public const byte EventSpawnCan    = 175;
        public const byte EventCarState    = 176;
        public const byte EventCarFuel     = 177;
        public const byte EventSeatChange  = 178;
        public const byte EventCarAction   = 179; // horn / unflip
        public const byte EventCanState    = 180;
        /// <summary>
        /// EventSyncRequest ends the contiguous range 174 to 181 that OnEvent accepts; a new event
        /// code outside that range is discarded by the range check before the switch ever sees it.
        /// </summary>
        public const byte EventSyncRequest = 181;

        // Action sub-codes for EventCarAction
        public const byte ActionHorn    = 1;
        /// <summary>
        /// These sub-codes travel as a byte in the second slot of an EventCarAction payload; any
        /// other value reaches the receiver but matches neither branch, so nothing happens.
        /// </summary>
        public const byte ActionUnflip  = 2;

        /// <summary>
        /// The one relay object for the process; EnsureCreated fills it and makes later calls
        /// no-ops, so only one component is registered for Photon callbacks and each event is
        /// handled once.
        /// </summary>
        private static NetworkSync _instance;

        /// <summary>
        /// Safe to call repeatedly. DontDestroyOnLoad keeps the relay, and its Photon registration,
        /// alive across scene loads, so events keep arriving after a level change.
        /// </summary>
        public static void EnsureCreated()
        {
            if (_instance != null) return;
            var go = new GameObject("FuelCruiser_NetworkSync");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<NetworkSync>();
        }

        /// <summary>
        /// Registration happens here, not in EnsureCreated, so disabling and re-enabling the
        /// component also removes and restores its event delivery; failures are ignored.
        /// </summary>
        void OnEnable()
        {
            try { PhotonNetwork.AddCallbackTarget(this); } catch { }
        }

        /// <summary>
        /// Unregistering on disable stops Photon from calling OnEvent on a disabled or destroyed
        /// component.
        /// </summary>
        void OnDisable()
        {
            try { PhotonNetwork.RemoveCallbackTarget(this); } catch { }
        }

        // -----------------------------------------------------------------------
        // Network helpers
        // -----------------------------------------------------------------------
        static bool CanSendNetwork()
        {
            // Every send path checks this first, so in single-player, before a room is joined or
            // if either check throws, the broadcasts and the sync request do nothing.
            try { return SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom; }
            catch { return false; }
        }

        // -----------------------------------------------------------------------
        // Host-side broadcast methods
        // -----------------------------------------------------------------------
        public static void BroadcastSpawnCar(int carId, Vector3 pos, Quaternion rot, float fuel,
                                             PaintTheme theme, int colorSeed, int targetActor = -1)
        {
            if (!CanSendNetwork()) return;
            // Slot order is the contract with the EventSpawnCar case in OnEvent: id, position,
            // rotation, fuel, theme as int, seed. The enum is sent as its int value and cast back
            // on receipt.
            object[] data = new object[] { carId, pos, rot, fuel, (int)theme, colorSeed };
            // A positive targetActor sends the spawn to that one player only; the default -1 sends
            // it to every other client.
            Send(EventSpawnCar, data, reliable: true, targetActor: targetActor);
        }

        public static void BroadcastSpawnCan(int canId, Vector3 pos, Quaternion rot, float fuel, int targetActor = -1)
        {
            if (!CanSendNetwork()) return;
            // Four slots, read back by the EventSpawnCan case as id, position, rotation, fuel.
            object[] data = new object[] { canId, pos, rot, fuel };
            Send(EventSpawnCan, data, reliable: true, targetActor: targetActor);
        }

        public static void BroadcastCarState(int carId, Vector3 pos, Quaternion rot, Vector3 vel,
                                             float fuel, bool engineOn, bool lightsOn, bool turbo,
                                             float steerAngle)
        {
            if (!CanSendNetwork()) return;
            object[] data = new object[] { carId, pos, rot, vel, fuel, engineOn, lightsOn, turbo, steerAngle };
            // This is the only event sent unreliably, so a lost update is not resent; receivers
            // keep whatever state they last applied until the next one arrives. It always goes to
            // all other clients.
            Send(EventCarState, data, reliable: false, targetActor: -1);
        }

        public static void BroadcastCarFuel(int carId, float fuel, bool engineOn, bool lightsOn)
        {
            if (!CanSendNetwork()) return;
            // A smaller reliable message carrying only fuel and the two toggles, so these values
            // are not lost the way an unreliable full state can be.
            object[] data = new object[] { carId, fuel, engineOn, lightsOn };
            Send(EventCarFuel, data, reliable: true, targetActor: -1);
        }

        public static void BroadcastSeatChange(int carId, int seatIndex, int actorId)
        {
            if (!CanSendNetwork()) return;
            // actorId is the Photon actor number of the occupant; the receiver hands seat and
            // actor straight to ApplySeatAssignment.
            object[] data = new object[] { carId, seatIndex, actorId };
            Send(EventSeatChange, data, reliable: true, targetActor: -1);
        }

        public static void BroadcastCarAction(int carId, byte action)
        {
            if (!CanSendNetwork()) return;
            // action should be ActionHorn or ActionUnflip; the byte is boxed as a byte and unboxed
            // as a byte on receipt.
            object[] data = new object[] { carId, action };
            Send(EventCarAction, data, reliable: true, targetActor: -1);
        }

        public static void BroadcastCanState(int canId, int carrierActorId, int stowedCarId,
                                             float fuel, Vector3 pos, Quaternion rot)
        {
            if (!CanSendNetwork()) return;
            // Order differs from the spawn events: carrier actor and stowed car id come before
            // fuel, position and rotation, matching the EventCanState case.
            object[] data = new object[] { canId, carrierActorId, stowedCarId, fuel, pos, rot };
            Send(EventCanState, data, reliable: true, targetActor: -1);
        }

        public static void RequestFullSyncFromMaster()
        {
            // The master client never asks itself. The request goes only to the master, and the
            // master answers in the EventSyncRequest case of OnEvent.
            if (!CanSendNetwork() || PhotonNetwork.IsMasterClient) return;
            try
            {
                var opts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
                // The payload is the requester's own actor number as a bare int, not an array; the
                // receiving case checks for exactly an int before replying to that actor.
                PhotonNetwork.RaiseEvent(EventSyncRequest, PhotonNetwork.LocalPlayer.ActorNumber, opts, ExitGames.Client.Photon.SendOptions.SendReliable);
            }
            catch { }
        }

        static void Send(byte code, object content, bool reliable, int targetActor)
        {
            // All send failures are swallowed here, so a broadcast never throws into game code; a
            // failed send is simply not delivered.
            try
            {
                RaiseEventOptions opts;
                // Any targetActor of 0 or below means broadcast. ReceiverGroup.Others excludes the
                // sender, so the sending client never gets its own event and must apply its own
                // change locally.
                if (targetActor > 0)
                    opts = new RaiseEventOptions { TargetActors = new int[] { targetActor } };
                else
                    opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };

                ExitGames.Client.Photon.SendOptions sendOpts = reliable
                    ? ExitGames.Client.Photon.SendOptions.SendReliable
                    : ExitGames.Client.Photon.SendOptions.SendUnreliable;

                PhotonNetwork.RaiseEvent(code, content, opts, sendOpts);
            }
            catch { }
        }

        // -----------------------------------------------------------------------
        // IOnEventCallback
        // -----------------------------------------------------------------------
        public void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
        {
            // Photon calls this for every event in the room, including ones raised by other code,
            // so both null and foreign event codes are rejected before any cast.
            if (photonEvent == null) return;
            byte code = photonEvent.Code;
            if (code < EventSpawnCar || code > EventSyncRequest) return;

            try
            {
                // Each case checks the payload is an object array of at least the expected length,
                // then unboxes slot by slot. A slot of the wrong type throws an invalid cast,
                // which the catch below logs; the event is then dropped.
                switch (code)
                {
                    case EventSpawnCar:
                    {
                        object[] data = photonEvent.CustomData as object[];
                        if (data == null || data.Length < 6) break;
                        int carId    = (int)data[0];
                        Vector3 pos  = (Vector3)data[1];
                        Quaternion rot = (Quaternion)data[2];
                        float fuel   = (float)data[3];
                        // The theme arrives as a boxed int, so it must be unboxed to int before
                        // the enum cast; unboxing straight to PaintTheme would throw.
                        PaintTheme theme = (PaintTheme)(int)data[4];
                        int seed     = (int)data[5];
                        // Spawns run on every receiving client, using the id chosen by the sender
                        // so later state events can find this car by FindById.
                        FuelCruiserVehicle.Spawn(carId, pos, rot, fuel, theme, seed);
                        break;
                    }
                    case EventSpawnCan:
                    {
                        object[] data = photonEvent.CustomData as object[];
                        if (data == null || data.Length < 4) break;
                        int canId    = (int)data[0];
                        Vector3 pos  = (Vector3)data[1];
                        Quaternion rot = (Quaternion)data[2];
                        float fuel   = (float)data[3];
                        // Same pattern as the car spawn: the sender's id is reused so
                        // EventCanState can locate the can later.
                        FuelCanItem.Spawn(canId, pos, rot, fuel);
                        break;
                    }
                    case EventCarState:
                    {
                        object[] data = photonEvent.CustomData as object[];
                        if (data == null || data.Length < 9) break;
                        int carId      = (int)data[0];
                        Vector3 pos    = (Vector3)data[1];
                        Quaternion rot = (Quaternion)data[2];
                        Vector3 vel    = (Vector3)data[3];
                        float fuel     = (float)data[4];
                        bool engineOn  = (bool)data[5];
                        bool lightsOn  = (bool)data[6];
                        bool turbo     = (bool)data[7];
                        float steer    = (float)data[8];
                        // A state for a car this client has not spawned yet, or has already
                        // removed, is dropped without error; nothing is queued for later.
                        var car = FuelCruiserVehicle.FindById(carId);
                        if (car != null) car.ApplyNetworkState(pos, rot, vel, fuel, engineOn, lightsOn, turbo, steer);
                        break;
                    }
                    case EventCarFuel:
                    {
                        object[] data = photonEvent.CustomData as object[];
                        if (data == null || data.Length < 4) break;
                        int carId   = (int)data[0];
                        float fuel  = (float)data[1];
                        bool engOn  = (bool)data[2];
                        bool lgtOn  = (bool)data[3];
                        var car = FuelCruiserVehicle.FindById(carId);
                        // Like the car state, a missing car makes this a silent no-op.
                        if (car != null) car.ApplyNetworkFuelAndToggle(fuel, engOn, lgtOn);
                        break;
                    }
                    case EventSeatChange:
                    {
                        object[] data = photonEvent.CustomData as object[];
                        if (data == null || data.Length < 3) break;
                        int carId  = (int)data[0];
                        int seat   = (int)data[1];
                        int actor  = (int)data[2];
                        var car = FuelCruiserVehicle.FindById(carId);
                        // Seat and actor are passed through unvalidated; range checks, if any,
                        // belong to ApplySeatAssignment.
                        if (car != null) car.ApplySeatAssignment(seat, actor);
                        break;
                    }
                    case EventCarAction:
                    {
                        object[] data = photonEvent.CustomData as object[];
                        if (data == null || data.Length < 2) break;
                        int carId  = (int)data[0];
                        byte action = (byte)data[1];
                        var car = FuelCruiserVehicle.FindById(carId);
                        if (car != null)
                        {
                            // Both actions are invoked with false, and an action byte that matches
                            // neither code is ignored.
                            if (action == ActionHorn) car.TriggerHorn(false);
                            else if (action == ActionUnflip) car.TriggerUnflip(false);
                        }
                        break;
                    }
                    case EventCanState:
                    {
                        object[] data = photonEvent.CustomData as object[];
                        if (data == null || data.Length < 6) break;
                        int canId       = (int)data[0];
                        int carrierActor = (int)data[1];
                        int stowedCarId  = (int)data[2];
                        float fuel       = (float)data[3];
                        Vector3 pos      = (Vector3)data[4];
                        Quaternion rot   = (Quaternion)data[5];
                        var can = FuelCanItem.FindById(canId);
                        // The whole can state arrives in one message, so a client that misses
                        // nothing reliable ends up with the sender's latest carrier, stow and fuel
                        // values.
                        if (can != null) can.ApplyNetworkState(carrierActor, stowedCarId, fuel, pos, rot);
                        break;
                    }
                    case EventSyncRequest:
                    {
                        // Only the master answers, and only when the payload is a bare int actor
                        // number, which is the form RequestFullSyncFromMaster sends.
                        if (!PhotonNetwork.IsMasterClient) break;
                        if (photonEvent.CustomData is not int requestingActor) break;
                        CruiserLevelManager.SendCurrentLevelSnapshotTo(requestingActor);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Log is null-checked, so a decoding error before logging is ready is dropped
                // quietly instead of throwing from the callback.
                FuelCruiserPlugin.Log?.LogWarning($"NetworkSync event {code} error: {ex.Message}");
            }
        }
    }

    // -----------------------------------------------------------------------
    // ProceduralAudio — procedural audio clips for FuelCruiser mod
    // -----------------------------------------------------------------------
    public static class ProceduralAudio
    {
        /// <summary>
        /// Every clip is mono at this rate, so a clip's length in samples is duration times 22050;
        /// for example, the 2.0 s engine loop holds 44100 samples.
        /// </summary>
        private const int SampleRate = 22050;
        /// <summary>
        /// Set before the clips are built, and checked together with EngineLoop, so a destroyed or
        /// missing engine clip makes the next call rebuild all ten.
        /// </summary>
        private static bool _initialized = false;

        // Public clip accessors
        public static AudioClip EngineLoop    { get; private set; }
        public static AudioClip StarterSuccess { get; private set; }
        public static AudioClip StarterEmpty  { get; private set; }
        public static AudioClip EngineSputter { get; private set; }
        public static AudioClip DualToneHorn  { get; private set; }
        public static AudioClip FuelPourLoop  { get; private set; }
        public static AudioClip CrashImpact   { get; private set; }
        public static AudioClip TireScreechLoop { get; private set; }
        public static AudioClip SwitchClick   { get; private set; }
        public static AudioClip DoorClunk     { get; private set; }

        // -----------------------------------------------------------------------
        // EnsureInitialized — call before using any clip
        // -----------------------------------------------------------------------
        public static void EnsureInitialized()
        {
            // Unity's overloaded null test treats a destroyed clip as null, so clips lost on a
            // reload are rebuilt here rather than played as dead references.
            if (_initialized && EngineLoop != null) return;
            _initialized = true;

            // Each builder uses its own fixed random seed, so every call and every client produces
            // identical sample data.
            EngineLoop      = BuildEngineLoop();
            StarterSuccess  = BuildStarterSuccess();
            StarterEmpty    = BuildStarterEmpty();
            EngineSputter   = BuildEngineSputter();
            DualToneHorn    = BuildDualToneHorn();
            FuelPourLoop    = BuildFuelPourLoop();
            CrashImpact     = BuildCrashImpact();
            TireScreechLoop = BuildTireScreechLoop();
            SwitchClick     = BuildSwitchClick();
            DoorClunk       = BuildDoorClunk();
        }

        // -----------------------------------------------------------------------
        // CreateSpatialSource
        // -----------------------------------------------------------------------
        public static AudioSource CreateSpatialSource(GameObject host, string childName,
                                                      bool loop, float minDist = 3f, float maxDist = 26f)
        {
            // The source gets its own child object, so one host can carry several sources, such as
            // engine, horn and screech, each with its own settings.
            var go = new GameObject(childName);
            // Passing false keeps the child's local transform at zero, so the sound plays from the
            // host's position.
            go.transform.SetParent(host.transform, false);
            var src = go.AddComponent<AudioSource>();
            src.loop = loop;
            src.playOnAwake = false;
            // A blend of 1 makes the source fully 3D: volume falls off logarithmically from
            // minDistance to maxDistance, 3 to 26 units by default, with mild doppler.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0.35f;
            try
            {
                // When the game's master sound group is available, output goes through it so the
                // game's volume setting applies; otherwise, or if the lookup throws, the source
                // keeps Unity's default output.
                if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
                    src.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            }
            catch { }
            return src;
        }

        // -----------------------------------------------------------------------
        // MakeClip helper
        // -----------------------------------------------------------------------
        static AudioClip MakeClip(string name, float[] data)
        {
            // Mono, not streamed: the clip length is the array length and the rate is the fixed
            // SampleRate, so the builders only have to fill a float array.
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // -----------------------------------------------------------------------
        // 1. Engine loop (2.0s, mono, 22050Hz)
        // -----------------------------------------------------------------------
        static AudioClip BuildEngineLoop()
        {
            const float dur = 2.0f;
            int samples = Mathf.RoundToInt(SampleRate * dur);
            float[] data = new float[samples];
            var rng = new System.Random(101);
            // 34 Hz over 2.0 s gives exactly 68 cycles, and the vibrato at half that rate gives
            // 34, so the tonal part ends where it began when the clip loops.
            const float baseFreq = 34f;
            float noiseState = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SampleRate;
                float w = 2f * Mathf.PI * baseFreq * t;
                // The vibrato factor swings between 0.1 and 1.0, giving the level pulsing of the
                // loop.
                float vibrato = 0.55f + 0.45f * Mathf.Sin(w * 0.5f);
                float engine = 0.46f * Mathf.Sin(w)
                             + 0.30f * Mathf.Sin(w * 2f + 0.4f)
                             + 0.18f * Mathf.Sin(w * 3f + 0.9f)
                             + 0.11f * Mathf.Sin(w * 4f)
                             + 0.07f * Mathf.Sin(w * 6f);
                // Tanh softly saturates the summed harmonics into the range -1 to 1 instead of
                // hard clipping.
                engine = (float)System.Math.Tanh(engine * 1.4f);
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // A one-pole low-pass: each step keeps 86% of the previous value and adds 14% of
                // new white noise, so the rumble noise is dull rather than hissy.
                noiseState = noiseState * 0.86f + noise * 0.14f;
                data[i] = Mathf.Clamp(engine * 0.58f * vibrato + noiseState * 0.25f, -0.95f, 0.95f);
            }
            return MakeClip("FC_EngineLoop", data);
        }

        // -----------------------------------------------------------------------
        // 2. Starter success (0.95s)
        // -----------------------------------------------------------------------
        static AudioClip BuildStarterSuccess()
        {
            const float dur = 0.95f;
            int samples = Mathf.RoundToInt(SampleRate * dur);
            float[] data = new float[samples];
            var rng = new System.Random(202);
            float noiseState = 0f;

            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SampleRate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                noiseState = noiseState * 0.82f + noise * 0.18f;

                float val;
                // Two phases: cranking until 0.58 s, then the engine catching. sin(5.2πt) is
                // positive from 0 to about 0.19 s and again from about 0.38 to 0.58 s, and
                // negatives are clamped to zero, so exactly two crank pulses sound.
                if (t < 0.58f)
                {
                    float crank = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 5.2f)), 1.6f);
                    float w = 2f * Mathf.PI * (145f + 22f * crank) * t;
                    val = (Mathf.Sin(w) * 0.45f + Mathf.Sin(2f * Mathf.PI * 72f * t) * 0.35f
                          + noiseState * 0.35f) * crank * 0.85f;
                }
                else
                {
                    // fade runs from 0 to 1 over the last 0.37 s. The pitch rises from 48 Hz
                    // toward about 84 Hz, since sin(0.7π) is about 0.81 at the end.
                    float fade = (t - 0.58f) / (dur - 0.58f);
                    float engFreq = Mathf.Lerp(48f, 92f, Mathf.Sin(fade * Mathf.PI * 0.7f));
                    float w = 2f * Mathf.PI * engFreq * t;
                    float engine = (Mathf.Sin(w) * 0.55f + Mathf.Sin(w * 2f) * 0.35f
                                   + Mathf.Sin(w * 3f) * 0.2f);
                    // The amplitude rises over the first 40% of the phase, reaching 0.78 at fade
                    // 0.4, then falls to 0.45 at the end, so the clip ends while still audible.
                    float amp = Mathf.Sin(Mathf.Clamp01(fade * 2.5f) * Mathf.PI * 0.5f) * (1f - fade * 0.55f);
                    val = ((float)System.Math.Tanh(engine * 1.8f) * 0.65f + noiseState * 0.3f) * amp;
                }
                data[i] = Mathf.Clamp(val, -0.95f, 0.95f);
            }
            return MakeClip("FC_StarterSuccess", data);
        }

        // -----------------------------------------------------------------------
        // 3. Starter empty (0.6s, spark clicks + noise burst)
        // -----------------------------------------------------------------------
        static AudioClip BuildStarterEmpty()
        {
            const float dur = 0.6f;
            int samples = Mathf.RoundToInt(SampleRate * dur);
            float[] data = new float[samples];
            var rng = new System.Random(303);
            const float clickRate = 4.5f;

            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SampleRate;
                // A sawtooth phase that restarts every 1/4.5 s, about 0.22 s, so the 0.6 s clip
                // holds clicks at 0, 0.22 and 0.44 s.
                float phase = (t * clickRate) % 1f;
                // The spark noise dies quickly within each click, while the 118 Hz hiss uses a
                // slower exp(-6·phase) decay and lingers; the fade lowers the whole clip from 1.0
                // to 0.6.
                float env = Mathf.Exp(-phase * 24f);
                float sparkNoise = (float)(rng.NextDouble() * 2.0 - 1.0) * env * 0.55f;
                float hiss = Mathf.Exp(-phase * 6f) * Mathf.Sin(2f * Mathf.PI * 118f * t) * 0.3f;
                float fade = 1f - (t / dur) * 0.4f;
                data[i] = Mathf.Clamp((sparkNoise + hiss) * fade, -0.95f, 0.95f);
            }
            return MakeClip("FC_StarterEmpty", data);
        }

        // -----------------------------------------------------------------------
        // 4. Engine sputter (0.48s)
        // -----------------------------------------------------------------------
        static AudioClip BuildEngineSputter()
        {
            const float dur = 0.48f;
            int samples = Mathf.RoundToInt(SampleRate * dur);
            float[] data = new float[samples];
            var rng = new System.Random(404);

            float noiseState = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SampleRate;
                float n = (float)(rng.NextDouble() * 2.0 - 1.0);
                noiseState = noiseState * 0.78f + n * 0.22f;

                // A half-sine envelope that is zero at both ends of the 0.48 s clip, so it starts
                // and stops without a click.
                float envelope = Mathf.Sin((t / dur) * Mathf.PI);
                // An 11 Hz gate that drops the level to 15% whenever its sine falls below -0.15,
                // chopping the sound into about five bursts.
                float burst = Mathf.Sin(2f * Mathf.PI * 11f * t) > -0.15f ? 1f : 0.15f;
                // The base pitch slides down from 54 Hz to 24 Hz across the clip, mixed with a
                // slightly inharmonic 2.1× partial.
                float freq = Mathf.Lerp(54f, 24f, t / dur);
                float w = 2f * Mathf.PI * freq * t;
                float engine = Mathf.Sin(w) * 0.6f + Mathf.Sin(w * 2.1f) * 0.25f;
                data[i] = Mathf.Clamp((engine + noiseState * 0.45f) * envelope * burst * 0.8f, -0.95f, 0.95f);
            }
            return MakeClip("FC_EngineSputter", data);
        }

        // -----------------------------------------------------------------------
        // 5. Dual-tone horn (0.65s)
        // -----------------------------------------------------------------------
        static AudioClip BuildDualToneHorn()
        {
            const float dur = 0.65f;
            int samples = Mathf.RoundToInt(SampleRate * dur);
            float[] data = new float[samples];
            // Two notes played together, each with second and third harmonics at 0.45 and 0.25
            // strength.
            const float f1 = 415f, f2 = 520f;

            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SampleRate;
                float attack  = Mathf.Clamp01(t / 0.025f);
                float release = Mathf.Clamp01((dur - t) / 0.07f);
                // A linear 25 ms attack times a 70 ms release; in between the product is 1, for
                // example at t = 0.3 s both factors are clamped to 1.
                float env = attack * release;
                float w1 = 2f * Mathf.PI * f1 * t;
                float w2 = 2f * Mathf.PI * f2 * t;
                float tone = Mathf.Sin(w1) + 0.45f * Mathf.Sin(w1 * 2f) + 0.25f * Mathf.Sin(w1 * 3f)
                           + Mathf.Sin(w2) + 0.45f * Mathf.Sin(w2 * 2f) + 0.25f * Mathf.Sin(w2 * 3f);
                // The summed tone can exceed 3, so tanh at 0.65 gain saturates it to a buzzier,
                // horn-like shape within -1 to 1.
                float clipped = (float)System.Math.Tanh(tone * 0.65f);
                data[i] = Mathf.Clamp(clipped * env * 0.72f, -0.95f, 0.95f);
            }
            return MakeClip("FC_DualToneHorn", data);
        }

        // -----------------------------------------------------------------------
        // 6. Fuel pour loop (1.5s)
        // -----------------------------------------------------------------------
        static AudioClip BuildFuelPourLoop()
        {
            const float dur = 1.5f;
            int samples = Mathf.RoundToInt(SampleRate * dur);
            float[] data = new float[samples];
            var rng = new System.Random(505);

            float noiseState = 0f;
            float slowNoise  = 0f;

            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SampleRate;
                float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
                noiseState = noiseState * 0.85f + raw * 0.15f;
                // Two cascaded low-pass stages. noiseState minus slowNoise keeps the middle band
                // of the noise, and a share of slowNoise adds body.
                slowNoise  = slowNoise  * 0.93f + noiseState * 0.07f;

                // Each cycle lasts 0.25 s, so the 1.5 s loop holds exactly six splash sweeps from
                // 210 to 520 Hz, and the loop ends at a phase boundary.
                float phase  = (t * 4f) % 1f;
                float splash = Mathf.Lerp(210f, 520f, phase);
                float splashEnv = Mathf.Sin(phase * Mathf.PI);
                float splashTone = Mathf.Sin(2f * Mathf.PI * splash * t) * splashEnv * 0.28f;

                float hiss = (noiseState - slowNoise) * 0.65f + slowNoise * 0.35f;
                // The hiss is swelled between 0.65 and 1.0 by the same half-sine as the splash
                // tone, so it pulses with each splash.
                data[i] = Mathf.Clamp((hiss * (0.65f + 0.35f * splashEnv) + splashTone) * 0.75f, -0.95f, 0.95f);
            }
            return MakeClip("FC_FuelPourLoop", data);
        }

        // -----------------------------------------------------------------------
        // 7. Crash impact (0.45s)
        // -----------------------------------------------------------------------
        static AudioClip BuildCrashImpact()
        {
            const float dur = 0.45f;
            int samples = Mathf.RoundToInt(SampleRate * dur);
            float[] data = new float[samples];
            var rng = new System.Random(606);
            float noiseState = 0f;

            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SampleRate;
                float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
                noiseState = noiseState * 0.72f + raw * 0.28f;

                // Three parts decaying at different rates: the low thump at exp(-14t), the
                // metallic 310 and 587 Hz ring at exp(-11t), and filtered noise at exp(-9t). By
                // 0.45 s the thump is near 0.002 of its start.
                float sub     = Mathf.Exp(-t * 14f);
                // The thump's pitch slides from 115 Hz down to 38 Hz over the clip.
                float low     = Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(115f, 38f, t / dur) * t) * sub * 0.85f;
                float mid     = Mathf.Exp(-t * 11f);
                float metal   = (Mathf.Sin(310f * Mathf.PI * 2f * t) + 0.6f * Mathf.Sin(587f * Mathf.PI * 2f * t)) * mid * 0.25f;
                float hiss    = noiseState * Mathf.Exp(-t * 9f) * 0.65f;
                // The sum is boosted by 1.3 and saturated with tanh before the usual clamp, so
                // overlapping peaks compress instead of clipping hard.
                data[i] = Mathf.Clamp((float)System.Math.Tanh((low + metal + hiss) * 1.3f), -0.95f, 0.95f);
            }
            return MakeClip("FC_CrashImpact", data);
        }

        // -----------------------------------------------------------------------
        // 8. Tire screech loop (1.0s)
        // -----------------------------------------------------------------------
        static AudioClip BuildTireScreechLoop()
        {
            const float dur = 1.0f;
            int samples = Mathf.RoundToInt(SampleRate * dur);
            float[] data = new float[samples];
            var rng = new System.Random(707);
            float prevNoise = 0f;

            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SampleRate;
                float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Subtracting 70% of the previous raw sample is a first-difference filter that
                // boosts high frequencies, giving the harsh rubber noise.
                float rubber = raw - prevNoise * 0.7f;
                prevNoise = raw;

                // Both squeal partials are frequency-modulated by ±8% at 7 Hz, and 7 Hz completes
                // seven whole cycles in the 1.0 s loop.
                float wave = 1f + 0.08f * Mathf.Sin(2f * Mathf.PI * 7f * t);
                float f1 = Mathf.Sin(2f * Mathf.PI * 980f * wave * t) * 0.35f;
                float f2 = Mathf.Sin(2f * Mathf.PI * 1430f * wave * t) * 0.25f;
                // This clip and the switch click clamp at 0.9 rather than 0.95.
                data[i] = Mathf.Clamp((f1 + f2 + rubber * 0.22f) * 0.45f, -0.9f, 0.9f);
            }
            return MakeClip("FC_TireScreech", data);
        }

        // -----------------------------------------------------------------------
        // 9. Switch click (0.08s, sharp transient)
        // -----------------------------------------------------------------------
        static AudioClip BuildSwitchClick()
        {
            const float dur = 0.08f;
            int samples = Mathf.RoundToInt(SampleRate * dur);
            float[] data = new float[samples];
            var rng = new System.Random(808);

            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SampleRate;
                // exp(-65t) falls to about 0.006 by the end of the 80 ms clip, so it is
                // effectively silent before it ends.
                float env = Mathf.Exp(-t * 65f);
                // A 1250 Hz tick plus equal-weight white noise gives the click its sharp edge.
                float tick  = Mathf.Sin(2f * Mathf.PI * 1250f * t) * 0.5f;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0) * 0.45f;
                data[i] = Mathf.Clamp((tick + noise) * env * 0.7f, -0.9f, 0.9f);
            }
            return MakeClip("FC_SwitchClick", data);
        }

        // -----------------------------------------------------------------------
        // 10. Door clunk (0.18s, weighted thud + rattle)
        // -----------------------------------------------------------------------
        static AudioClip BuildDoorClunk()
        {
            const float dur = 0.18f;
            int samples = Mathf.RoundToInt(SampleRate * dur);
            float[] data = new float[samples];
            var rng = new System.Random(909);
            float noiseState = 0f;

            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SampleRate;
                float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
                noiseState = noiseState * 0.75f + raw * 0.25f;

                // The 125 Hz thud decays at exp(-28t) from the start, and it also scales part of
                // the noise.
                float main    = Mathf.Exp(-t * 28f);
                float thud    = Mathf.Sin(2f * Mathf.PI * 125f * t) * main * 0.65f;
                // The rattle is silent for the first 55 ms, then jumps to full strength and decays
                // at exp(-(t-0.055)·35), giving a second hit after the thud.
                float rattle  = t > 0.055f ? Mathf.Exp(-(t - 0.055f) * 35f) : 0f;
                float rat     = Mathf.Sin(2f * Mathf.PI * 220f * t) * rattle * 0.45f
                              + noiseState * (main * 0.4f + rattle * 0.3f);
                // Thud and rattle are summed, scaled by 0.8 and clamped to ±0.95 like most clips
                // here.
                data[i] = Mathf.Clamp((thud + rat) * 0.8f, -0.95f, 0.95f);
            }
            return MakeClip("FC_DoorClunk", data);
        }
    }
}

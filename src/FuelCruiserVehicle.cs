/*
 * Builds and runs a drivable fuel-burning vehicle in Unity. Spawn either reuses a registered car
 * with the same id or creates a GameObject whose Initialize adds child colliders, a Rigidbody,
 * model visuals, a cargo bed, audio sources and a map icon. Each frame, Update ticks timers, reads
 * the seated local player's keys, burns fuel, animates lights and particles, blends audio and
 * sends state; FixedUpdate then uses the stored input fields to push the Rigidbody. FixedUpdate
 * does this only on the client that IsControlledLocally picks; other clients interpolate toward
 * pose data passed to ApplyNetworkState. Seats change only through ApplySeatAssignment, both for
 * local enter/exit and for seat data from the network.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FuelCruiser
{
    /// <summary>
    /// The car's main controller, with rigidbody driving physics, fuel, audio and multiplayer sync.
    /// </summary>
    public class FuelCruiserVehicle : MonoBehaviour
    {
        /// <summary>
        /// The car holding the local player, or null. TryEnterLocal sets it and refuses to run
        /// while it is non-null, so the local player sits in at most one car; ExitLocal clears it.
        /// </summary>
        public static FuelCruiserVehicle LocalSeatedCar { get; private set; }
        /// <summary>
        /// Registry shared by every car: OnEnable adds the instance once, and OnDisable and
        /// OnDestroy remove it. FindById scans it and skips null entries.
        /// </summary>
        public static readonly List<FuelCruiserVehicle> AllCars = new List<FuelCruiserVehicle>();

        /// <summary>
        /// True only when the local player sits in a car and is that car's driver; a local
        /// passenger gets false, which is how UpdateLocalSeatedLogic and the camera tell the two
        /// seats apart.
        /// </summary>
        public static bool LocalIsDriver =>
            LocalSeatedCar != null &&
            LocalSeatedCar.DriverActorId == RuntimeHelpers.GetLocalPlayerActorId();

        public int CarId { get; private set; }
        public float MaxFuel { get; private set; }
        public float CurrentFuel { get; private set; }
        /// <summary>
        /// Only the authoritative client turns this on or off from fuel burn and ignition; other
        /// clients copy it from network messages.
        /// </summary>
        public bool EngineRunning { get; private set; }
        public bool HeadlightsOn { get; private set; }
        public bool IsTurboActive { get; private set; }
        public bool IsDrifting { get; private set; }
        public bool IsThirdPersonCamera { get; private set; }
        /// <summary>
        /// Set once, either by walking within range in UpdateDiscoveryCheck or by boarding, and
        /// never cleared.
        /// </summary>
        public bool HasBeenDiscovered { get; private set; }

        /// <summary>
        /// Written each physics step from Rigidbody speed on the authoritative client, and from
        /// received velocity elsewhere; m/s times 3.6, so 10 m/s reads 36.
        /// </summary>
        public float CurrentSpeedKmh { get; private set; }
        /// <summary>
        /// Guards against a near-zero tank size; for example 30 L in a 60 L tank gives 0.5.
        /// </summary>
        public float FuelPercent => MaxFuel > 0.01f ? Mathf.Clamp01(CurrentFuel / MaxFuel) : 0f;
        /// <summary>
        /// Low means at or under the configured percent while still above the empty threshold, so
        /// an empty tank counts as out of fuel and not as low. With a 60 L tank and a threshold of
        /// 20, 12 L is low and 0.005 L is not.
        /// </summary>
        public bool IsLowFuel => (FuelPercent * 100f) <= ModConfig.LowFuelWarningPercent.Value && CurrentFuel > 0.01f;
        /// <summary>
        /// Uses the same 0.01 L threshold as IsLowFuel, so the two flags are never true together.
        /// </summary>
        public bool IsOutOfFuel => CurrentFuel <= 0.01f;
        /// <summary>
        /// -1 marks an empty seat; every check in this class treats any value of 0 or less as
        /// empty.
        /// </summary>
        public int DriverActorId { get; private set; } = -1;
        public int PassengerActorId { get; private set; } = -1;

        // Cargo bed statistics
        public int TrunkLootCount => _cargoBed != null ? _cargoBed.TrackedItemCount : 0;
        /// <summary>
        /// Both cargo figures read zero when no cargo bed component exists.
        /// </summary>
        public int TrunkLootValue => _cargoBed != null ? _cargoBed.TrackedDollarValue : 0;

        private Rigidbody _rb;
        /// <summary>
        /// Every chassis and wheel collider built in Initialize; SetLocalPlayerCollisionIgnored
        /// pairs each of them with the player's colliders.
        /// </summary>
        private Collider[] _carColliders;
        private CarVisualRefs _visuals;
        private CargoBedStabilizer _cargoBed;
        private MapCustom _mapCustom;

        // Audio
        private AudioSource _engineSource, _sfxSource, _hornSource, _pourSource, _screechSource;

        // Physics & ground-contact state
        private float _inputThrottle = 0f;
        /// <summary>
        /// The input fields are written in Update by UpdateLocalSeatedLogic and read in FixedUpdate
        /// by ApplyDrivingPhysics. They are zeroed on exit, when the driver seat is emptied, when a
        /// menu blocks input and for a passenger, so the car stops being driven in each of those
        /// cases.
        /// </summary>
        private float _inputSteer = 0f;
        private bool _inputHandbrake = false;
        private bool _inputTurbo = false;
        /// <summary>
        /// Front-wheel angle in degrees: smoothed from local steering on the authoritative client,
        /// taken as received on others.
        /// </summary>
        private float _steerVisualAngle = 0f;
        private float _wheelSpinAngle = 0f;
        private bool _isGrounded = false;
        /// <summary>
        /// Written by UpdateGroundCheck every physics step; it falls back to world up when no wheel
        /// ray touches ground.
        /// </summary>
        private Vector3 _groundNormal = Vector3.up;

        // Sputter / Stall timers
        private float _sputterTimer = 0f;
        /// <summary>
        /// While this is positive, drive force and turbo are cut, the exhaust turns dark and engine
        /// pitch and volume drop, which gives the low-fuel sputter.
        /// </summary>
        private float _sputterCutTimer = 0f;
        private float _flickerTimer = 0f;
        /// <summary>
        /// While true, UpdateLightsVisual keeps the headlights dark; only the low-fuel flicker
        /// branch sets it to true.
        /// </summary>
        private bool _flickerOff = false;
        private float _noisePingTimer = 0f;
        private float _hornCooldown = 0f;
        /// <summary>
        /// Counts down in TickTimers. Both the generic crash feedback and the dry-start click in
        /// UpdateLocalSeatedLogic set it, so each one delays the other.
        /// </summary>
        private float _impactCooldown = 0f;
        private float _unflipCooldown = 0f;
        private float _refuelNetTimer = 0f;
        /// <summary>
        /// Set by AddFuelFromPour and cleared at the end of this car's Update, so visuals and audio
        /// see a pour until the end of the next Update after it.
        /// </summary>
        private bool _isRefuelingThisFrame = false;
        private float _beaconAngle = 0f;

        // Smoothed chase camera and yaw delta tracking
        private Vector3 _smoothedChaseCamPos;
        /// <summary>
        /// Cleared on boarding and on camera toggle so the chase camera jumps to its target once
        /// and only lerps after that.
        /// </summary>
        private bool _chaseCamInit = false;
        private float _lastTrackedCarYaw = 0f;

        // Collision & Safety
        private readonly List<Collider> _ignoredPlayerColliders = new List<Collider>();
        /// <summary>
        /// Seconds left before the same EnemyHealth (keyed by instance id) can be rammed again. The
        /// key list is a reused buffer, because entries can't be changed or removed while the
        /// dictionary is being enumerated.
        /// </summary>
        private readonly Dictionary<int, float> _enemyRamCooldowns = new Dictionary<int, float>();
        private readonly List<int> _enemyCooldownKeys = new List<int>();
        private float _seatValidateTimer = 0f;
        /// <summary>
        /// Counts down after exit; at zero, TickTimers turns player-to-car collisions back on.
        /// </summary>
        private float _restoreCollisionTimer = 0f;

        // Multiplayer sync
        private Vector3 _netPos;
        private Quaternion _netRot;
        private Vector3 _netVel;
        private float _netSendTimer = 0f;
        /// <summary>
        /// Stays false until the first ApplyNetworkState call, so a remote car does not move toward
        /// a pose until one arrives.
        /// </summary>
        private bool _hasNetState = false;

        // ==================================================================
        // Lifecycle
        // ==================================================================
        public static FuelCruiserVehicle FindById(int id)
        {
            // Linear scan that returns the first car with a matching id, or null when none
            // matches.
            for (int i = 0; i < AllCars.Count; i++)
            {
                if (AllCars[i] != null && AllCars[i].CarId == id)
                {
                    return AllCars[i];
                }
            }
            return null;
        }

        public static FuelCruiserVehicle Spawn(int carId, Vector3 position, Quaternion rotation, float initialFuel, PaintTheme theme, int colorSeed)
        {
            // A car with the same id is moved and refuelled in place and not built again, so
            // repeated spawns for one id do not make duplicates.
            FuelCruiserVehicle existing = FindById(carId);
            if (existing != null)
            {
                existing.transform.SetPositionAndRotation(position, rotation);
                existing.SetFuelDirect(initialFuel);
                return existing;
            }

            // AddComponent runs OnEnable right away, so the car enters AllCars before Initialize
            // gives it its id.
            GameObject go = new GameObject($"FuelCruiser_Vehicle_{carId}");
            go.layer = LayerMask.NameToLayer("Default");
            go.transform.SetPositionAndRotation(position, rotation);

            FuelCruiserVehicle car = go.AddComponent<FuelCruiserVehicle>();
            car.Initialize(carId, initialFuel, theme, colorSeed);
            return car;
        }

        private void Initialize(int carId, float initialFuel, PaintTheme theme, int colorSeed)
        {
            ProceduralAudio.EnsureInitialized();
            CarId = carId;
            // The tank holds at least 25 L whatever the config says; the starting fuel is then
            // clamped into 0..MaxFuel.
            MaxFuel = Mathf.Max(25f, ModConfig.MaxFuel.Value);
            CurrentFuel = Mathf.Clamp(initialFuel, 0f, MaxFuel);
            IsThirdPersonCamera = ModConfig.DefaultThirdPersonCamera.Value;

            // Scale is limited to 0.75–1.25. Collider centres are local, so they scale with the
            // transform, and the camera, ground-ray and exit-position code multiply their offsets
            // by localScale to match.
            float limitedScale = Mathf.Clamp(ModConfig.CarScale.Value, 0.75f, 1.25f);
            transform.localScale = Vector3.one * limitedScale;

            // Low friction with Minimum combine means the smaller friction of the two touching
            // surfaces is used, so the chassis slides on contact. Grip and braking come from the
            // forces in ApplyDrivingPhysics instead.
            PhysicsMaterial chassisMat = new PhysicsMaterial("FC_ChassisMat")
            {
                dynamicFriction = 0.12f,
                staticFriction = 0.25f,
                bounciness = 0.05f,
                frictionCombine = PhysicsMaterialCombine.Minimum,
                bounceCombine = PhysicsMaterialCombine.Minimum
            };

            // Create lightweight colliders
            List<Collider> cols = new List<Collider>();
            // Each wheel sphere has radius 0.21 and a centre 0.21 above the local origin, so its
            // bottom sits on the car's base plane.
            Vector3[] wheelCenters = new Vector3[]
            {
                new Vector3(-0.54f, 0.21f, 0.65f),
                new Vector3( 0.54f, 0.21f, 0.65f),
                new Vector3(-0.54f, 0.21f, -0.62f),
                new Vector3( 0.54f, 0.21f, -0.62f)
            };
            for (int i = 0; i < wheelCenters.Length; i++)
            {
                // Each collider gets its own child object on the car's layer, so IsOwnCollider's
                // hierarchy test recognises it.
                GameObject wheel = new GameObject($"Col_Wheel_{i}");
                wheel.layer = gameObject.layer;
                wheel.transform.SetParent(transform, false);
                SphereCollider sc = wheel.AddComponent<SphereCollider>();
                sc.center = wheelCenters[i];
                sc.radius = 0.21f;
                sc.sharedMaterial = chassisMat;
                cols.Add(sc);
            }

            // The lower chassis and front cabin boxes form the main hull; the two walls and
            // tailgate below enclose the rear bed where the stabilizer sits.
            BoxCollider lowChassis = AddBoxCollider("Col_LowerChassis", new Vector3(0f, 0.31f, 0.02f), new Vector3(1.12f, 0.28f, 2.04f), chassisMat);
            cols.Add(lowChassis);

            BoxCollider cabinFront = AddBoxCollider("Col_CabinFront", new Vector3(0f, 0.74f, 0.30f), new Vector3(1.06f, 0.64f, 1.32f), chassisMat);
            cols.Add(cabinFront);

            cols.Add(AddBoxCollider("Col_CargoWallL", new Vector3(-0.52f, 0.56f, -0.70f), new Vector3(0.10f, 0.36f, 0.66f), chassisMat));
            cols.Add(AddBoxCollider("Col_CargoWallR", new Vector3( 0.52f, 0.56f, -0.70f), new Vector3(0.10f, 0.36f, 0.66f), chassisMat));
            cols.Add(AddBoxCollider("Col_CargoTailgate", new Vector3(0f, 0.52f, -1.00f), new Vector3(1.04f, 0.30f, 0.08f), chassisMat));

            // Colliders are stored so that entering and leaving can toggle collisions against the
            // player.
            _carColliders = cols.ToArray();

            // Rigidbody configuration
            _rb = gameObject.AddComponent<Rigidbody>();
            // 320 kg body with light linear and strong angular damping, so the car coasts but
            // resists spinning.
            _rb.mass = 320f;
            _rb.linearDamping = 0.55f;
            _rb.angularDamping = 3.2f;
            _rb.centerOfMass = new Vector3(0f, 0.16f, 0.06f); // Low COM for stability
            // Interpolation smooths rendering between physics steps, and continuous dynamic
            // detection keeps fast motion from passing through thin geometry.
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Caps spin at 5.5 rad/s, which also limits the steering yaw rate ApplyDrivingPhysics
            // can reach.
            _rb.maxAngularVelocity = 5.5f;

            // Build model visuals
            _visuals = CarModelBuilder.Build(gameObject, theme, colorSeed);

            // Cargo bed stabilizer
            GameObject cargoBedObj = new GameObject("CargoBedStabilizer");
            cargoBedObj.transform.SetParent(transform, false);
            // Placed over the bed area enclosed by the cargo colliders and given the car's
            // Rigidbody.
            cargoBedObj.transform.localPosition = new Vector3(0f, 0.54f, -0.7f);
            _cargoBed = cargoBedObj.AddComponent<CargoBedStabilizer>();
            _cargoBed.Initialize(_rb);

            // Audio Sources
            _engineSource = ProceduralAudio.CreateSpatialSource(gameObject, "Audio_Engine", true, 3.5f, 28f);
            _engineSource.clip = ProceduralAudio.EngineLoop;

            _sfxSource = ProceduralAudio.CreateSpatialSource(gameObject, "Audio_SFX", false, 3f, 26f);
            _hornSource = ProceduralAudio.CreateSpatialSource(gameObject, "Audio_Horn", false, 5f, 44f);

            _pourSource = ProceduralAudio.CreateSpatialSource(gameObject, "Audio_Pour", true, 2f, 14f);
            _pourSource.clip = ProceduralAudio.FuelPourLoop;

            _screechSource = ProceduralAudio.CreateSpatialSource(gameObject, "Audio_Screech", true, 3f, 22f);
            _screechSource.clip = ProceduralAudio.TireScreechLoop;

            // Seeding the network targets with the spawn pose keeps them valid before any state
            // arrives.
            _netPos = transform.position;
            _netRot = transform.rotation;

            // Sets up the map icon, then draws the dashboard and lights once so they match the
            // starting fuel before the first Update.
            SetupMapIcon();
            UpdateDashboardFuelLeds();
            UpdateLightsVisual();
        }

        /// <summary>
        /// Makes a box collider on a new child object on the car's layer, sharing the chassis
        /// material.
        /// </summary>
        private BoxCollider AddBoxCollider(string name, Vector3 center, Vector3 size, PhysicsMaterial mat)
        {
            GameObject go = new GameObject(name);
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.center = center;
            bc.size = size;
            bc.sharedMaterial = mat;
            return bc;
        }

        private void SetupMapIcon()
        {
            // The icon depends on a config switch, and any failure while adding it is swallowed so
            // the car still works without one.
            if (!ModConfig.ShowCarOnMap.Value) return;
            try
            {
                _mapCustom = gameObject.AddComponent<MapCustom>();
                _mapCustom.autoAdd = true;
                _mapCustom.sprite = RuntimeHelpers.GetCarMapSprite();
                _mapCustom.color = new Color(1f, 0.78f, 0.16f, 1f);
                _mapCustom.fadeAlpha = 1f;
            }
            catch { }
        }

        /// <summary>
        /// Guarded so that enabling the component again does not add the car a second time.
        /// </summary>
        private void OnEnable()
        {
            if (!AllCars.Contains(this)) AllCars.Add(this);
        }

        private void OnDisable()
        {
            // A local player still seated is put out through ExitLocal before the car leaves the
            // registry. When OnDestroy follows OnDisable, its two calls do nothing more.
            if (LocalSeatedCar == this) ForceEjectLocalPlayer();
            AllCars.Remove(this);
        }

        private void OnDestroy()
        {
            if (LocalSeatedCar == this) ForceEjectLocalPlayer();
            AllCars.Remove(this);
        }

        public int GetStowedCanCount()
        {
            // Counts the cans in the global can list whose stowed id matches this car.
            int count = 0;
            for (int i = 0; i < FuelCanItem.AllCans.Count; i++)
            {
                FuelCanItem can = FuelCanItem.AllCans[i];
                if (can != null && can.StowedInCarId == CarId) count++;
            }
            return count;
        }

        // Authority checks
        public bool IsControlledLocally()
        {
            // Decides which client simulates the car. The seated driver's client does; with no
            // driver, single player or the master client does. For example, a car driven by actor
            // 3 is local only on actor 3's client, and an empty car is local only on the master.
            int localActor = RuntimeHelpers.GetLocalPlayerActorId();
            if (DriverActorId == localActor) return true;
            if (DriverActorId <= 0 && (!SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient())) return true;
            return false;
        }

        public bool IsLocalPlayerSeatedHere() => LocalSeatedCar == this;

        public void SetFuelDirect(float liters)
        {
            // Clamps the new amount and forces the engine and lights off when it leaves the tank
            // empty. It does not broadcast, so it suits values that came from elsewhere.
            CurrentFuel = Mathf.Clamp(liters, 0f, MaxFuel);
            if (IsOutOfFuel && EngineRunning)
            {
                EngineRunning = false;
                HeadlightsOn = false;
            }
            UpdateDashboardFuelLeds();
            UpdateLightsVisual();
        }

        public float AddFuelFromPour(float liters, bool fromLocalPlayer)
        {
            // Returns the litres actually accepted. With a 60 L tank at 58 L, pouring 5 adds and
            // returns 2; a zero or negative pour, or a full tank, returns 0.
            if (liters <= 0f || CurrentFuel >= MaxFuel) return 0f;
            float added = Mathf.Min(MaxFuel - CurrentFuel, liters);
            CurrentFuel += added;
            _isRefuelingThisFrame = true;
            UpdateDashboardFuelLeds();

            // Only a local pour is sent on. The timer adds this frame's delta on each call, so
            // steady pouring sends fuel about every 0.15 s, and it also sends once the tank is
            // within 0.05 L of full so others get the final value.
            if (fromLocalPlayer)
            {
                _refuelNetTimer += Time.deltaTime;
                if (_refuelNetTimer >= 0.15f || CurrentFuel >= MaxFuel - 0.05f)
                {
                    _refuelNetTimer = 0f;
                    NetworkSync.BroadcastCarFuel(CarId, CurrentFuel, EngineRunning, HeadlightsOn);
                }
            }
            return added;
        }

        // Enter / Exit logic
        public void TryEnterLocal()
        {
            // Entry fails when the local player already sits in any car or is dead or disabled.
            if (LocalSeatedCar != null) return;
            if (RuntimeHelpers.IsPlayerDeadOrDisabled(RuntimeHelpers.GetLocalPlayerAvatar())) return;

            int localActor = RuntimeHelpers.GetLocalPlayerActorId();
            int assignedSeat = -1;

            // The driver seat is taken first; the passenger seat only when config allows it and it
            // is empty; otherwise the player is told the car is full.
            if (DriverActorId <= 0)
            {
                assignedSeat = 0; // Driver
            }
            else if (ModConfig.AllowPassengerSeat.Value && PassengerActorId <= 0)
            {
                assignedSeat = 1; // Passenger
            }

            if (assignedSeat < 0)
            {
                ShowFocusMessage("CRUISER FULL!", new Color(1f, 0.55f, 0.15f), Color.white, 1.4f);
                return;
            }

            FuelCanItem carried = FuelCanItem.GetLocallyCarriedCan();
            if (carried != null)
            {
                // A carried can is dropped about 1.1 m to the car's left and 0.4 m up, so the
                // player boards empty-handed.
                carried.DropLocal(transform.position + transform.right * -1.1f + Vector3.up * 0.4f, Quaternion.identity, Vector3.zero);
            }

            // The seat and LocalSeatedCar are set before anything else, so the seated logic runs
            // from the next Update.
            ApplySeatAssignment(assignedSeat, localActor);
            LocalSeatedCar = this;
            _chaseCamInit = false;
            // Setting the yaw baseline to the current heading makes the first LateUpdate yaw delta
            // zero.
            _lastTrackedCarYaw = transform.eulerAngles.y;
            // Player and car collisions are switched off so the player pinned at the seat does not
            // push against the car's own hull.
            SetLocalPlayerCollisionIgnored(true);

            PlayOneShot(ProceduralAudio.DoorClunk, 0.85f, 1.0f);

            try
            {
                if (CameraAim.Instance != null)
                {
                    // Turns the player's view to the car's flattened forward; this is skipped when
                    // the car points almost straight up or down and the flat vector is too short.
                    Vector3 flatF = new Vector3(transform.forward.x, 0f, transform.forward.z);
                    if (flatF.sqrMagnitude > 0.01f)
                    {
                        CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(flatF.normalized, Vector3.up), false);
                    }
                }
            }
            catch { }

            if (!HasBeenDiscovered) HasBeenDiscovered = true;

            // A driver triggers an auto-start with boarding messages; a passenger only gets a
            // notice.
            if (assignedSeat == 0)
            {
                TryStartEngine(true);
            }
            else
            {
                ShowFocusMessage("BOARDED PASSENGER SEAT", new Color(0.45f, 0.90f, 1f), Color.white, 1.8f);
            }

            NetworkSync.BroadcastSeatChange(CarId, assignedSeat, localActor);
        }

        public void ExitLocal()
        {
            if (LocalSeatedCar != this) return;
            int localActor = RuntimeHelpers.GetLocalPlayerActorId();
            // The seat is found from the actor ids. It is -1 when neither seat still holds the
            // local player, for example after the periodic seat check cleared it; then the player
            // still exits but nothing is broadcast.
            int seatIndex = DriverActorId == localActor ? 0 : (PassengerActorId == localActor ? 1 : -1);

            if (seatIndex >= 0)
            {
                ApplySeatAssignment(seatIndex, -1);
                NetworkSync.BroadcastSeatChange(CarId, seatIndex, -1);
            }

            // Input and drive flags are cleared at once so the next physics step stops applying
            // drive or turbo.
            LocalSeatedCar = null;
            _inputThrottle = 0f;
            _inputSteer = 0f;
            _inputTurbo = false;
            _inputHandbrake = false;
            IsTurboActive = false;
            IsDrifting = false;

            // Passengers prefer the right side (+1) and drivers the left (-1);
            // FindSafeExitPosition tries that side first.
            Vector3 exitPos = FindSafeExitPosition(seatIndex == 1 ? 1f : -1f);
            if (PlayerController.instance != null)
            {
                PlayerController.instance.transform.position = exitPos;
                if (PlayerController.instance.rb != null)
                {
                    // Makes the player's body simulated again with no leftover velocity after
                    // being held kinematic while seated.
                    PlayerController.instance.rb.isKinematic = false;
                    PlayerController.instance.rb.linearVelocity = Vector3.zero;
                }
            }

            // Collisions come back after 0.5 s, which gives the moved player time to clear the
            // hull first.
            _restoreCollisionTimer = 0.5f;
            PlayOneShot(ProceduralAudio.DoorClunk, 0.85f, 0.9f);
        }

        public void ForceEjectLocalPlayer()
        {
            if (LocalSeatedCar != this) return;
            ExitLocal();
        }

        public void ApplySeatAssignment(int seatIndex, int actorId)
        {
            // Seat 0 is the driver and 1 the passenger; other indexes change nothing, and an actor
            // id of 0 or less empties the seat.
            if (seatIndex == 0)
            {
                DriverActorId = actorId;
                // Emptying the driver seat zeroes all inputs, so a car left without a driver stops
                // being driven and only the idle fuel burn remains if the engine is still running.
                if (actorId <= 0)
                {
                    _inputThrottle = 0f;
                    _inputSteer = 0f;
                    _inputTurbo = false;
                    _inputHandbrake = false;
                    IsTurboActive = false;
                    IsDrifting = false;
                }
            }
            else if (seatIndex == 1)
            {
                PassengerActorId = actorId;
            }
        }

        public void ApplyNetworkState(Vector3 pos, Quaternion rot, Vector3 vel, float fuel, bool engineOn, bool lightsOn, bool turbo, float steerAngle)
        {
            // The authoritative client ignores incoming state so its own simulation is not
            // overwritten by older data.
            if (IsControlledLocally()) return;

            _netPos = pos;
            _netRot = rot;
            _netVel = vel;
            // The pose is only stored here; FixedUpdate interpolates toward it each step.
            _hasNetState = true;

            CurrentFuel = Mathf.Clamp(fuel, 0f, MaxFuel);
            EngineRunning = engineOn;
            HeadlightsOn = lightsOn;
            IsTurboActive = turbo;
            _steerVisualAngle = steerAngle;
            CurrentSpeedKmh = vel.magnitude * 3.6f;
            UpdateDashboardFuelLeds();
            UpdateLightsVisual();
        }

        public void ApplyNetworkFuelAndToggle(float fuel, bool engineOn, bool lightsOn)
        {
            // There is no authority check here, so fuel and toggle messages also reach the client
            // that simulates the car. An empty tank forces engine and lights off whatever was
            // asked.
            bool enginePreviously = EngineRunning;
            CurrentFuel = Mathf.Clamp(fuel, 0f, MaxFuel);
            EngineRunning = engineOn && !IsOutOfFuel;
            HeadlightsOn = lightsOn && !IsOutOfFuel;

            // The starter sound plays on the change from off to a requested on, so remote
            // listeners hear ignition.
            if (!enginePreviously && engineOn)
            {
                PlayOneShot(ProceduralAudio.StarterSuccess, 0.9f, 1.0f);
            }

            UpdateDashboardFuelLeds();
            UpdateLightsVisual();
        }

        public void TriggerHorn(bool broadcast)
        {
            // The 0.72 s cooldown covers horns from the network too, so quick repeats are dropped.
            if (_hornCooldown > 0f) return;
            _hornCooldown = 0.72f;

            if (_hornSource != null && ProceduralAudio.DualToneHorn != null)
            {
                _hornSource.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
                _hornSource.PlayOneShot(ProceduralAudio.DualToneHorn, 0.95f * ModConfig.AudioVolume.Value);
            }

            float noise = ModConfig.HornNoiseRange.Value;
            // Only single player, the master client or this car's local driver raise the enemy
            // investigate. Other clients that replay the horn only play the sound.
            if (noise > 0.5f && (!SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient() || (LocalIsDriver && IsLocalPlayerSeatedHere())))
            {
                try { SemiFunc.EnemyInvestigate(transform.position, noise, false); } catch { }
            }

            // Local presses pass true; replays from the network should pass false so the horn is
            // not sent around again.
            if (broadcast) NetworkSync.BroadcastCarAction(CarId, NetworkSync.ActionHorn);
        }

        public void TriggerUnflip(bool broadcast)
        {
            // The 1.6 s cooldown limits how often the car can be unflipped.
            if (_unflipCooldown > 0f) return;
            _unflipCooldown = 1.6f;

            // Only a simulated body is moved: it is lifted 0.55 m, keeps only its yaw, gets a
            // small upward velocity and stops spinning. A kinematic copy only plays the sound and
            // gets its new pose from state sync.
            if (_rb != null && !_rb.isKinematic)
            {
                Vector3 eulerY = transform.eulerAngles;
                transform.position += Vector3.up * 0.55f;
                transform.rotation = Quaternion.Euler(0f, eulerY.y, 0f);
                _rb.linearVelocity = Vector3.up * 1.2f;
                _rb.angularVelocity = Vector3.zero;
            }

            PlayOneShot(ProceduralAudio.DoorClunk, 0.9f, 0.75f);
            if (broadcast) NetworkSync.BroadcastCarAction(CarId, NetworkSync.ActionUnflip);
        }

        private void TryStartEngine(bool autoStartOnBoard)
        {
            // Trying to start on an empty tank plays a failed starter, shows a warning and sends
            // an engine-off state.
            if (IsOutOfFuel)
            {
                EngineRunning = false;
                HeadlightsOn = false;
                PlayOneShot(ProceduralAudio.StarterEmpty, 0.9f, 1.0f);
                ShowFocusMessage("OUT OF FUEL — FIND RED JERRY CANS!", new Color(1f, 0.28f, 0.16f), Color.yellow, 2.8f);
                NetworkSync.BroadcastCarFuel(CarId, CurrentFuel, false, false);
                return;
            }

            // A running engine makes this do nothing; a start sets lights on, shakes the camera,
            // and raises enemy noise when the configured range is above 1.
            if (!EngineRunning)
            {
                EngineRunning = true;
                HeadlightsOn = true;
                PlayOneShot(ProceduralAudio.StarterSuccess, 0.92f, 1.0f);
                try { SemiFunc.CameraShake(1.2f, 0.35f); } catch { }

                float noise = ModConfig.EngineNoiseRange.Value;
                if (noise > 1f)
                {
                    try { SemiFunc.EnemyInvestigate(transform.position, noise, false); } catch { }
                }

                // Boarding messages appear only on auto-start; the ignition key passes false and
                // starts silently apart from the sounds.
                if (autoStartOnBoard && IsLowFuel)
                {
                    ShowFocusMessage($"LOW FUEL ({Mathf.RoundToInt(FuelPercent * 100f)}%) — SCAVENGE JERRY CANS!", new Color(1f, 0.58f, 0.12f), Color.red, 2.8f);
                }
                else if (autoStartOnBoard)
                {
                    ShowFocusMessage("ENGINE STARTED — DRIVE SAFE!", new Color(0.98f, 0.80f, 0.20f), Color.white, 1.8f);
                }

                NetworkSync.BroadcastCarFuel(CarId, CurrentFuel, EngineRunning, HeadlightsOn);
                UpdateLightsVisual();
            }
        }

        // ==================================================================
        // Main Logic Updates
        // ==================================================================
        private void Update()
        {
            // Timers run first so cooldowns are current; the seated input runs before the fuel
            // burn so the burn uses this frame's throttle. The refuel flag is cleared last, after
            // visuals and audio have read it.
            TickTimers();
            UpdateDiscoveryCheck();

            if (IsLocalPlayerSeatedHere())
            {
                UpdateLocalSeatedLogic();
            }

            UpdateFuelEconomyAndSputter();
            UpdateVisualsAndParticles();
            UpdateAudio();
            UpdateNetworkSync();

            _isRefuelingThisFrame = false;
        }

        private void LateUpdate()
        {
            // Runs after every Update, so the player pose and camera follow the car's position for
            // this frame.
            if (IsLocalPlayerSeatedHere())
            {
                UpdateSeatedPlayerPoseAndCamera();
            }
        }

        private void FixedUpdate()
        {
            if (_rb == null) return;

            bool isLocal = IsControlledLocally();
            // Kinematic is reset every step, so when authority moves (for example a new driver)
            // the body switches between simulated and interpolated without any other code.
            _rb.isKinematic = !isLocal;

            if (!isLocal)
            {
                if (_hasNetState)
                {
                    // Each step covers a set fraction of the remaining gap: at a 0.02 s fixed
                    // step, 12 × 0.02 closes 24% of the distance to the received pose.
                    transform.position = Vector3.Lerp(transform.position, _netPos, Time.fixedDeltaTime * 12f);
                    transform.rotation = Quaternion.Slerp(transform.rotation, _netRot, Time.fixedDeltaTime * 12f);
                }
                return;
            }

            // Ground contact is measured first because both the drive forces and the ground-plane
            // axes depend on it.
            UpdateGroundCheck();
            ApplyDrivingPhysics();
            ApplyUprightStabilization();

            CurrentSpeedKmh = _rb.linearVelocity.magnitude * 3.6f;
        }

        private void TickTimers()
        {
            float dt = Time.deltaTime;
            if (_hornCooldown > 0f) _hornCooldown -= dt;
            if (_impactCooldown > 0f) _impactCooldown -= dt;
            if (_unflipCooldown > 0f) _unflipCooldown -= dt;
            if (_sputterCutTimer > 0f) _sputterCutTimer -= dt;

            // When this countdown crosses zero, collisions that were turned off at boarding are
            // turned back on.
            if (_restoreCollisionTimer > 0f)
            {
                _restoreCollisionTimer -= dt;
                if (_restoreCollisionTimer <= 0f) SetLocalPlayerCollisionIgnored(false);
            }

            // In multiplayer, every 1.2 s each seat whose actor has left the room is emptied,
            // which also zeroes driver input.
            if (SemiFunc.IsMultiplayer())
            {
                _seatValidateTimer += dt;
                if (_seatValidateTimer >= 1.2f)
                {
                    _seatValidateTimer = 0f;
                    if (DriverActorId > 0 && !RuntimeHelpers.IsActorInPhotonRoom(DriverActorId)) ApplySeatAssignment(0, -1);
                    if (PassengerActorId > 0 && !RuntimeHelpers.IsActorInPhotonRoom(PassengerActorId)) ApplySeatAssignment(1, -1);
                }
            }

            // Keys are copied to the buffer first so entries can be lowered and removed without
            // changing the dictionary during enumeration.
            if (_enemyRamCooldowns.Count > 0)
            {
                _enemyCooldownKeys.Clear();
                foreach (int key in _enemyRamCooldowns.Keys) _enemyCooldownKeys.Add(key);
                for (int i = 0; i < _enemyCooldownKeys.Count; i++)
                {
                    int key = _enemyCooldownKeys[i];
                    _enemyRamCooldowns[key] -= dt;
                    if (_enemyRamCooldowns[key] <= 0f) _enemyRamCooldowns.Remove(key);
                }
            }
        }

        private void UpdateDiscoveryCheck()
        {
            if (HasBeenDiscovered) return;
            PlayerAvatar av = RuntimeHelpers.GetLocalPlayerAvatar();
            if (av == null || RuntimeHelpers.IsPlayerDeadOrDisabled(av)) return;

            // A squared distance of 14.5 is about 3.8 m; the first time the living local player
            // comes that close, a message shows the fuel percent.
            if ((av.transform.position - transform.position).sqrMagnitude <= 14.5f)
            {
                HasBeenDiscovered = true;
                int pct = Mathf.RoundToInt(FuelPercent * 100f);
                ShowFocusMessage($"FUEL CRUISER FOUND ({pct}% FUEL)", new Color(1f, 0.78f, 0.16f), Color.white, 2.6f);
            }
        }

        private void UpdateLocalSeatedLogic()
        {
            if (RuntimeHelpers.IsPlayerDeadOrDisabled(RuntimeHelpers.GetLocalPlayerAvatar()))
            {
                ForceEjectLocalPlayer();
                return;
            }

            // The 0.25 s kinematic, input-disable and crouch overrides are renewed every frame, so
            // they run out 0.25 s after the player stops being seated here.
            if (PlayerController.instance != null)
            {
                PlayerController.instance.Kinematic(0.25f);
                PlayerController.instance.InputDisable(0.25f);
                PlayerController.instance.CrouchOverride(0.25f);
            }

            try
            {
                if (VehicleUI.instance != null)
                {
                    VehicleUI.instance.ShowSpeed(CurrentSpeedKmh);
                }
            }
            catch { }

            // With a menu or chat open, all inputs are zeroed and no keys are read, exit included.
            if (RuntimeHelpers.IsMenuOrChatBlockingInput())
            {
                _inputThrottle = 0f;
                _inputSteer = 0f;
                _inputTurbo = false;
                _inputHandbrake = false;
                return;
            }

            // The interact key leaves the car and stops the rest of this frame's input handling.
            if (RuntimeHelpers.KeyWasPressed(ModConfig.InteractKey.Value))
            {
                ExitLocal();
                return;
            }

            // The camera toggle and horn come before the driver check, so passengers can use them
            // too.
            if (RuntimeHelpers.KeyWasPressed(ModConfig.CameraToggleKey.Value))
            {
                IsThirdPersonCamera = !IsThirdPersonCamera;
                _chaseCamInit = false;
                PlayOneShot(ProceduralAudio.SwitchClick, 0.7f, 1.1f);
            }

            if (RuntimeHelpers.KeyWasPressed(ModConfig.HornKey.Value))
            {
                TriggerHorn(true);
            }

            // Passengers stop here with zero input; ignition, lights, unflip and driving are
            // driver-only.
            if (!LocalIsDriver)
            {
                _inputThrottle = 0f;
                _inputSteer = 0f;
                _inputTurbo = false;
                _inputHandbrake = false;
                return;
            }

            if (RuntimeHelpers.KeyWasPressed(ModConfig.IgnitionKey.Value))
            {
                // Switching the engine off leaves the headlights as they are; starting goes
                // through TryStartEngine without boarding messages.
                if (EngineRunning)
                {
                    EngineRunning = false;
                    IsTurboActive = false;
                    PlayOneShot(ProceduralAudio.SwitchClick, 0.8f, 0.8f);
                    NetworkSync.BroadcastCarFuel(CarId, CurrentFuel, EngineRunning, HeadlightsOn);
                }
                else
                {
                    TryStartEngine(false);
                }
            }

            if (RuntimeHelpers.KeyWasPressed(ModConfig.HeadlightsKey.Value))
            {
                // On an empty tank the toggle always leaves the lights off.
                HeadlightsOn = !HeadlightsOn && !IsOutOfFuel;
                PlayOneShot(ProceduralAudio.SwitchClick, 0.75f, HeadlightsOn ? 1.15f : 0.9f);
                UpdateLightsVisual();
                NetworkSync.BroadcastCarFuel(CarId, CurrentFuel, EngineRunning, HeadlightsOn);
            }

            if (RuntimeHelpers.KeyWasPressed(ModConfig.UnflipKey.Value))
            {
                TriggerUnflip(true);
            }

            // Raw keyboard input, falling back to the game's movement input
            float inputVertical = 0f;
            // Opposite keys cancel: holding W and S together gives 0.
            if (RuntimeHelpers.KeyIsHeld(Key.W) || RuntimeHelpers.KeyIsHeld(Key.UpArrow)) inputVertical += 1f;
            if (RuntimeHelpers.KeyIsHeld(Key.S) || RuntimeHelpers.KeyIsHeld(Key.DownArrow)) inputVertical -= 1f;

            float inputHorizontal = 0f;
            if (RuntimeHelpers.KeyIsHeld(Key.D) || RuntimeHelpers.KeyIsHeld(Key.RightArrow)) inputHorizontal += 1f;
            if (RuntimeHelpers.KeyIsHeld(Key.A) || RuntimeHelpers.KeyIsHeld(Key.LeftArrow)) inputHorizontal -= 1f;

            // The game's movement vector is used only when no arrow or WASD key moved either axis;
            // it is clamped to ±1, and a failure leaves both at zero.
            if (Mathf.Approximately(inputVertical, 0f) && Mathf.Approximately(inputHorizontal, 0f))
            {
                try
                {
                    Vector2 moveVec = SemiFunc.InputMovement();
                    inputVertical = Mathf.Clamp(moveVec.y, -1f, 1f);
                    inputHorizontal = Mathf.Clamp(moveVec.x, -1f, 1f);
                }
                catch { }
            }

            _inputThrottle = inputVertical;
            _inputSteer = inputHorizontal;
            _inputHandbrake = RuntimeHelpers.KeyIsHeld(ModConfig.HandbrakeKey.Value);
            // Turbo needs a forward throttle above 0.1 with a running engine and fuel in the tank.
            _inputTurbo = RuntimeHelpers.KeyIsHeld(ModConfig.TurboKey.Value) && EngineRunning && !IsOutOfFuel && _inputThrottle > 0.1f;

            // Pressing throttle on an empty tank clicks the starter, at most once every 1.4 s, and
            // only when the horn cooldown has also run out.
            if (IsOutOfFuel && Mathf.Abs(_inputThrottle) > 0.5f && _hornCooldown <= 0 && _impactCooldown <= 0)
            {
                _impactCooldown = 1.4f;
                PlayOneShot(ProceduralAudio.StarterEmpty, 0.75f, 1.0f);
            }
        }

        private void UpdateSeatedPlayerPoseAndCamera()
        {
            // Feed the car's yaw change to the player's camera rotation
            float currentCarYaw = transform.eulerAngles.y;
            // DeltaAngle handles wrap-around: a heading going from 350 to 10 degrees gives +20,
            // not -340.
            float deltaYaw = Mathf.DeltaAngle(_lastTrackedCarYaw, currentCarYaw);
            _lastTrackedCarYaw = currentCarYaw;

            // Changes that are tiny, or of 45 degrees or more in one frame, are not passed to the
            // player's camera yaw.
            if (Mathf.Abs(deltaYaw) > 0.001f && Mathf.Abs(deltaYaw) < 45f)
            {
                RuntimeHelpers.AddCameraYawDelta(deltaYaw);
            }

            Transform anchor = LocalIsDriver ? _visuals.DriverSeatAnchor : _visuals.PassengerSeatAnchor;
            if (PlayerController.instance != null && anchor != null)
            {
                // The player is held 0.25 m under the seat anchor with zero velocity, so the
                // controller does not drift while kinematic.
                Vector3 lockedPos = anchor.position - Vector3.up * 0.25f;
                PlayerController.instance.transform.position = lockedPos;
                if (PlayerController.instance.rb != null)
                {
                    PlayerController.instance.rb.linearVelocity = Vector3.zero;
                    PlayerController.instance.rb.angularVelocity = Vector3.zero;
                }
            }

            if (CameraPosition.instance == null) return;

            if (!IsThirdPersonCamera)
            {
                // The driver uses a dedicated eye anchor; the passenger view is 0.48 m above the
                // passenger seat along the car's up axis.
                Vector3 firstCam = LocalIsDriver ? _visuals.FirstPersonCamAnchor.position : (_visuals.PassengerSeatAnchor.position + transform.up * 0.48f);
                CameraPosition.instance.OverridePosition(firstCam, 0.12f);
                return;
            }

            // Smoothed collider-safe third person chase camera
            Camera cam = SemiFunc.MainCamera();
            // The camera sits opposite the flattened view direction, so it circles as the player
            // looks around; when looking almost straight up or down it falls back to behind the
            // car.
            Vector3 lookF = cam != null ? cam.transform.forward : transform.forward;
            Vector3 lookFlat = -new Vector3(lookF.x, 0f, lookF.z);
            if (lookFlat.sqrMagnitude < 0.01f) lookFlat = -transform.forward;
            lookFlat.Normalize();

            // Offsets scale with the car. At scale 1 the target is 3.15 m back and 1.73 m above
            // the car's pivot.
            Vector3 origin = transform.position + Vector3.up * (1.28f * transform.localScale.y);
            float distBack = 3.15f * transform.localScale.x;
            Vector3 target = origin + lookFlat * distBack + Vector3.up * (0.45f * transform.localScale.y);

            Vector3 castDir = target - origin; float castDist = castDir.magnitude;
            if (castDist > 0.1f)
            {
                // A 0.22 m sphere cast from the roof toward the target pulls the camera in front
                // of any obstacle that is not part of the car, stopping 0.18 m short and never
                // closer than 0.55 m; for example a hit at 2.0 m puts the camera at 1.82 m. When
                // neither layer exists the mask falls back to layer bit 1.
                int mask = LayerMask.GetMask("Default", "PhysGrabObjectHinge"); if (mask == 0) mask = 1;
                if (Physics.SphereCast(origin, 0.22f, castDir / castDist, out var hit, castDist, mask, QueryTriggerInteraction.Ignore) && !IsOwnCollider(hit.collider))
                {
                    target = origin + (castDir / castDist) * Mathf.Max(0.55f, hit.distance - 0.18f);
                }
            }

            if (!_chaseCamInit)
            {
                _smoothedChaseCamPos = target;
                _chaseCamInit = true;
            }
            else
            {
                // After the first snap, the position moves 14 × deltaTime of the way toward the
                // target each frame.
                _smoothedChaseCamPos = Vector3.Lerp(_smoothedChaseCamPos, target, Time.deltaTime * 14f);
            }

            CameraPosition.instance.OverridePosition(_smoothedChaseCamPos, 0.12f);
        }

        // ==================================================================
        // Ground check, driving & stability physics
        // ==================================================================
        private void UpdateGroundCheck()
        {
            // Four probe points sit just inside the wheel track, 0.26 up in local space. Rays go
            // along the car's down axis for 0.48 × scale, so at scale 1 they reach 0.22 m below
            // the base plane.
            Vector3[] wheelOffsets = new Vector3[]
            {
                new Vector3(-0.46f, 0.26f, 0.62f),
                new Vector3( 0.46f, 0.26f, 0.62f),
                new Vector3(-0.46f, 0.26f, -0.60f),
                new Vector3( 0.46f, 0.26f, -0.60f)
            };

            int contacts = 0;
            Vector3 normalSum = Vector3.zero;
            float checkDist = 0.48f * transform.localScale.y;

            for (int i = 0; i < wheelOffsets.Length; i++)
            {
                Vector3 origin = transform.TransformPoint(wheelOffsets[i]);
                // Rays test every layer and ignore triggers; hits on the car's own colliders do
                // not count as ground.
                if (Physics.Raycast(origin, -transform.up, out RaycastHit hit, checkDist, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (!IsOwnCollider(hit.collider))
                    {
                        contacts++;
                        normalSum += hit.normal;
                    }
                }
            }

            _isGrounded = contacts > 0;
            // The ground normal is the average of the hit normals; with no contact the car is
            // airborne and uses world up.
            _groundNormal = contacts > 0 ? (normalSum / contacts).normalized : Vector3.up;
        }

        private void ApplyDrivingPhysics()
        {
            Vector3 v = _rb.linearVelocity;

            // Forward is flattened onto the ground plane so drive force follows slopes; right
            // comes from the cross product of normal and forward, and the velocity is split along
            // both axes.
            Vector3 flatForward = Vector3.ProjectOnPlane(transform.forward, _groundNormal).normalized;
            if (flatForward.sqrMagnitude < 0.01f) flatForward = transform.forward;
            Vector3 flatRight = Vector3.Cross(_groundNormal, flatForward).normalized;

            float forwardSpeed = Vector3.Dot(v, flatForward);
            float rightSpeed = Vector3.Dot(v, flatRight);

            // Turbo is cut during a sputter even while its key is held.
            IsTurboActive = _inputTurbo && EngineRunning && !IsOutOfFuel && _sputterCutTimer <= 0f;

            if (_isGrounded)
            {
                if (EngineRunning && !IsOutOfFuel && _sputterCutTimer <= 0f && Mathf.Abs(_inputThrottle) > 0.05f)
                {
                    // Config speeds are compared with the forward speed in m/s. Forward force only
                    // applies below the top speed, and reverse throttle only while faster than the
                    // reverse limit.
                    float topSpeed = IsTurboActive ? ModConfig.TurboMaxSpeed.Value : ModConfig.MaxForwardSpeed.Value;
                    float revSpeed = ModConfig.MaxReverseSpeed.Value;
                    float accelForce = ModConfig.AccelerationForce.Value * (IsTurboActive ? 1.55f : 1f);

                    if (_inputThrottle > 0f && forwardSpeed < topSpeed)
                    {
                        _rb.AddForce(flatForward * (_inputThrottle * accelForce), ForceMode.Acceleration);
                    }
                    else if (_inputThrottle < 0f && forwardSpeed > -revSpeed)
                    {
                        // Reverse throttle brakes harder (×1.45) while moving forward above 1.2
                        // m/s and drives backward more gently (×0.78) otherwise.
                        float brakeMod = forwardSpeed > 1.2f ? 1.45f : 0.78f;
                        _rb.AddForce(flatForward * (_inputThrottle * accelForce * brakeMod), ForceMode.Acceleration);
                    }
                }
                else
                {
                    // With no drive, forward speed decays in proportion to itself: at 10 m/s this
                    // is a 16.5 m/s² slowdown.
                    _rb.AddForce(-flatForward * (forwardSpeed * 1.65f), ForceMode.Acceleration);
                }

                // Drift / grip
                if (_inputHandbrake)
                {
                    _rb.AddForce(-flatForward * (forwardSpeed * 3.8f), ForceMode.Acceleration);
                    _rb.AddForce(-flatRight * (rightSpeed * 2.2f), ForceMode.Acceleration);
                }
                else
                {
                    _rb.AddForce(-flatRight * (rightSpeed * 9.5f), ForceMode.Acceleration);
                }

                // Extra downward acceleration holds the car to the ground (5.5 m/s²) and pulls it
                // down faster in the air (6.5 m/s²).
                _rb.AddForce(-Vector3.up * 5.5f, ForceMode.Acceleration);

                float absForward = Mathf.Abs(forwardSpeed);
                if (Mathf.Abs(_inputSteer) > 0.05f && absForward > 0.25f)
                {
                    float dirMultiplier = forwardSpeed >= -0.05f ? 1f : -1f;
                    // Steering sets a target yaw rate that reaches full strength at 2.2 m/s and
                    // flips sign when moving backward. For example, a TurnRate of 90 deg/s at 1.1
                    // m/s with full steer gives 0.5 × 1.571 = 0.785 rad/s.
                    float steerEffectiveness = Mathf.Clamp01(absForward / 2.2f);
                    float handbrakeMult = _inputHandbrake ? 1.42f : 1f;

                    float targetYawVelRad = ModConfig.TurnRate.Value * Mathf.Deg2Rad * steerEffectiveness * handbrakeMult;
                    float targetAngVel = _inputSteer * dirMultiplier * targetYawVelRad;

                    Vector3 av = _rb.angularVelocity;
                    // Only the Y spin is blended toward the target, at 9.5 × fixed delta per step;
                    // pitch and roll spin are left to stabilization.
                    av.y = Mathf.Lerp(av.y, targetAngVel, Time.fixedDeltaTime * 9.5f);
                    _rb.angularVelocity = av;
                }
                else
                {
                    Vector3 av = _rb.angularVelocity;
                    // Without steering, yaw spin is blended toward zero so the car stops turning.
                    av.y = Mathf.Lerp(av.y, 0f, Time.fixedDeltaTime * 11f);
                    _rb.angularVelocity = av;
                }

                // Drifting needs the handbrake, more than 4.2 m/s of forward speed and steering
                // past 0.2; it drives the screech audio.
                IsDrifting = _inputHandbrake && absForward > 4.2f && Mathf.Abs(_inputSteer) > 0.2f;
            }
            else
            {
                IsDrifting = false;
                _rb.AddForce(Vector3.down * 6.5f, ForceMode.Acceleration);
            }

            // The speed cap applies in every state, airborne included: max(turbo top speed + 4,
            // 24) m/s. A turbo limit of 18 gives 24, and 22 gives 26.
            float hardCap = Mathf.Max(ModConfig.TurboMaxSpeed.Value + 4f, 24f);
            if (_rb.linearVelocity.magnitude > hardCap)
            {
                _rb.linearVelocity = _rb.linearVelocity.normalized * hardCap;
            }
        }

        private void ApplyUprightStabilization()
        {
            // Help is only given while the tilt is under about 69.5 degrees (dot above 0.35). Past
            // that the car stays on its side until unflipped.
            if (Vector3.Dot(transform.up, Vector3.up) > 0.35f)
            {
                // The cross product of the car's up and world up gives a torque that grows with
                // the sine of the tilt. Pitch and roll spin then lose 14% each step.
                Vector3 torqueAxis = Vector3.Cross(transform.up, Vector3.up);
                _rb.AddTorque(torqueAxis * 16f, ForceMode.Acceleration);

                Vector3 localAngVel = transform.InverseTransformDirection(_rb.angularVelocity);
                localAngVel.x *= 0.86f;
                localAngVel.z *= 0.86f;
                _rb.angularVelocity = transform.TransformDirection(localAngVel);
            }
        }

        // ==================================================================
        // Fuel simulation & sputter
        // ==================================================================
        private void UpdateFuelEconomyAndSputter()
        {
            // Fuel is only burned by the client that simulates the car; the others take fuel from
            // network messages.
            if (!IsControlledLocally()) return;

            if (EngineRunning && !IsOutOfFuel)
            {
                float thrust = Mathf.Abs(_inputThrottle);
                // Burn in L/s is idle plus throttle times the drive rate, multiplied during turbo.
                // For example idle 0.05, drive 0.3, full throttle and ×2 turbo gives 0.7 L/s.
                float burnLitersSec = ModConfig.IdleBurnRate.Value + (thrust * ModConfig.DriveBurnRate.Value);
                if (IsTurboActive) burnLitersSec *= ModConfig.TurboBurnMultiplier.Value;

                CurrentFuel = Mathf.Max(0f, CurrentFuel - (burnLitersSec * Time.deltaTime));

                float noise = ModConfig.EngineNoiseRange.Value;
                if (noise > 0.5f)
                {
                    _noisePingTimer += Time.deltaTime;
                    // The noise interval and range depend on state: every 0.75 s at 1.35 × range
                    // with turbo, every 1.3 s at full range with throttle, and every 2.8 s at 0.45
                    // × range at idle.
                    float interval = IsTurboActive ? 0.75f : (thrust > 0.1f ? 1.3f : 2.8f);
                    if (_noisePingTimer >= interval)
                    {
                        _noisePingTimer = 0f;
                        float currentRange = noise * (IsTurboActive ? 1.35f : (thrust > 0.1f ? 1.0f : 0.45f));
                        try { SemiFunc.EnemyInvestigate(transform.position, currentRange, false); } catch { }
                    }
                }

                if (IsLowFuel)
                {
                    _sputterTimer -= Time.deltaTime;
                    if (_sputterTimer <= 0f)
                    {
                        // The timer starts at 0, so the first sputter comes on the first low-fuel
                        // frame. After that, cuts of 0.22–0.48 s happen every 2.4–5.2 s.
                        _sputterTimer = UnityEngine.Random.Range(2.4f, 5.2f);
                        _sputterCutTimer = UnityEngine.Random.Range(0.22f, 0.48f);
                        PlayOneShot(ProceduralAudio.EngineSputter, 0.85f, UnityEngine.Random.Range(0.92f, 1.08f));
                        if (IsLocalPlayerSeatedHere())
                        {
                            try { SemiFunc.CameraShake(0.6f, 0.25f); } catch { }
                        }
                    }

                    _flickerTimer -= Time.deltaTime;
                    if (_flickerTimer <= 0f)
                    {
                        // The headlight flicker alternates between short dark gaps (0.06–0.16 s)
                        // and longer lit spells (0.35–1.4 s).
                        _flickerOff = !_flickerOff;
                        _flickerTimer = _flickerOff ? UnityEngine.Random.Range(0.06f, 0.16f) : UnityEngine.Random.Range(0.35f, 1.4f);
                    }
                }
                else
                {
                    _flickerOff = false;
                }

                // Reaching empty stalls the engine and sends zero fuel with everything off. The
                // next frame no longer enters this branch, so the stall happens once.
                if (IsOutOfFuel)
                {
                    EngineRunning = false;
                    HeadlightsOn = false;
                    IsTurboActive = false;
                    PlayOneShot(ProceduralAudio.EngineSputter, 1f, 0.8f);
                    if (IsLocalPlayerSeatedHere())
                    {
                        ShowFocusMessage("OUT OF FUEL — ENGINE STALLED!", new Color(1f, 0.22f, 0.14f), Color.yellow, 3.0f);
                    }
                    NetworkSync.BroadcastCarFuel(CarId, 0f, false, false);
                }

                UpdateDashboardFuelLeds();
            }
            else
            {
                _flickerOff = false;
            }
        }

        // ==================================================================
        // Visuals & Exhaust
        // ==================================================================
        private void UpdateVisualsAndParticles()
        {
            if (_visuals == null) return;

            // Steering visuals & wheel spins
            if (IsControlledLocally())
            {
                // On the authoritative client the wheel angle follows steering, up to ±30 degrees,
                // smoothed at 10 × deltaTime; other clients keep the received angle.
                float targetSteer = _inputSteer * 30f;
                _steerVisualAngle = Mathf.Lerp(_steerVisualAngle, targetSteer, Time.deltaTime * 10f);
            }

            for (int i = 0; i < 2; i++)
            {
                if (_visuals.FrontSteerPivots[i] != null)
                {
                    _visuals.FrontSteerPivots[i].localEulerAngles = new Vector3(0f, _steerVisualAngle, 0f);
                }
            }

            if (_visuals.SteeringWheelTransform != null)
            {
                // The steering wheel turns 2.6 times the wheel angle in the opposite direction, on
                // a column tilted 22 degrees.
                float wheelRot = -_steerVisualAngle * 2.6f;
                _visuals.SteeringWheelTransform.localEulerAngles = new Vector3(22f, 0f, wheelRot);
            }

            float forwardVel = Vector3.Dot(IsControlledLocally() && _rb != null ? _rb.linearVelocity : _netVel, transform.forward);
            float wheelCircumference = 0.21f * 2f * Mathf.PI;
            // Wheel spin uses the forward speed divided by the 0.21 m wheel's circumference of
            // about 1.32 m; 10 m/s gives about 2728 degrees per second. Other clients use the
            // received velocity.
            float rotDeg = (forwardVel / wheelCircumference) * 360f * Time.deltaTime;
            _wheelSpinAngle += rotDeg;

            for (int i = 0; i < 4; i++)
            {
                if (_visuals.WheelSpinMeshes[i] != null)
                {
                    _visuals.WheelSpinMeshes[i].localEulerAngles = new Vector3(_wheelSpinAngle, 0f, 0f);
                }
            }

            // Beacon sweeping light
            if (_visuals.RoofBeaconLight != null)
            {
                // The beacon pulses between 0.1 and 1.0 while the engine runs or fuel is being
                // poured; it sweeps at 320 deg/s, or 680 with turbo and a stronger light.
                if (EngineRunning || _isRefuelingThisFrame)
                {
                    float speed = IsTurboActive ? 680f : 320f;
                    _beaconAngle += Time.deltaTime * speed;
                    float pulse = 0.55f + 0.45f * Mathf.Sin(_beaconAngle * Mathf.Deg2Rad);
                    _visuals.RoofBeaconLight.intensity = pulse * (IsTurboActive ? 2.4f : 1.3f);
                    RuntimeHelpers.SetMaterialEmission(_visuals.RoofBeaconMaterial, new Color(1f, 0.55f, 0.08f) * (pulse * 2.2f));
                }
                else
                {
                    _visuals.RoofBeaconLight.intensity = 0f;
                    RuntimeHelpers.SetMaterialEmission(_visuals.RoofBeaconMaterial, new Color(0.12f, 0.05f, 0.01f));
                }
            }

            // Fuel Cap Ring LED colors
            if (_visuals.FuelCapRingMaterial != null)
            {
                Color capEmit;
                // The cap ring flashes green while refuelling, blinks red on low or empty fuel,
                // and otherwise glows a steady amber.
                if (_isRefuelingThisFrame)
                {
                    float flash = 0.7f + 0.3f * Mathf.Sin(Time.time * 14f);
                    capEmit = new Color(0.18f, 1f, 0.36f) * (1.8f * flash);
                }
                else if (IsOutOfFuel || IsLowFuel)
                {
                    float alertBlink = Mathf.Sin(Time.time * 7f) > 0f ? 2.0f : 0.25f;
                    capEmit = new Color(1f, 0.20f, 0.08f) * alertBlink;
                }
                else
                {
                    capEmit = new Color(0.95f, 0.68f, 0.14f) * 0.65f;
                }
                RuntimeHelpers.SetMaterialEmission(_visuals.FuelCapRingMaterial, capEmit);
            }

            // Exhaust Sputter Particles
            if (_visuals.ExhaustParticles != null)
            {
                var emission = _visuals.ExhaustParticles.emission;
                var main = _visuals.ExhaustParticles.main;

                if (EngineRunning && !IsOutOfFuel)
                {
                    if (!_visuals.ExhaustParticles.isPlaying) _visuals.ExhaustParticles.Play();
                    // Turbo gives dense fast orange exhaust and a sputter gives dark smoke; normal
                    // running scales the rate with throttle, from 6 to 20 per second.
                    if (IsTurboActive)
                    {
                        emission.rateOverTime = 38f;
                        main.startColor = new Color(0.98f, 0.52f, 0.14f, 0.85f);
                        main.startSpeed = new ParticleSystem.MinMaxCurve(2.8f, 5.2f);
                    }
                    else if (_sputterCutTimer > 0f)
                    {
                        emission.rateOverTime = 24f;
                        main.startColor = new Color(0.12f, 0.12f, 0.13f, 0.85f);
                        main.startSpeed = new ParticleSystem.MinMaxCurve(1.4f, 2.5f);
                    }
                    else
                    {
                        emission.rateOverTime = 6f + Mathf.Abs(_inputThrottle) * 14f;
                        main.startColor = new Color(0.32f, 0.32f, 0.35f, 0.55f);
                        main.startSpeed = new ParticleSystem.MinMaxCurve(1.0f, 2.2f);
                    }
                }
                else
                {
                    // Only emission is stopped, so particles already out fade on their own.
                    emission.rateOverTime = 0f;
                }
            }

            // Refueling Fill Splash
            if (_visuals.RefuelParticles != null)
            {
                if (_isRefuelingThisFrame && !_visuals.RefuelParticles.isPlaying) _visuals.RefuelParticles.Play();
                else if (!_isRefuelingThisFrame && _visuals.RefuelParticles.isPlaying) _visuals.RefuelParticles.Stop();
            }

            // LEDs are redrawn here while low (for the blink) or refuelling; lights are redrawn
            // every frame so the flicker and brake lights follow changes.
            if (IsLowFuel || _isRefuelingThisFrame) UpdateDashboardFuelLeds();
            UpdateLightsVisual();
        }

        private void UpdateLightsVisual()
        {
            if (_visuals == null) return;
            // Headlights shine only when switched on, fuelled and not in a flicker gap.
            bool headlightsActuallyOn = HeadlightsOn && !IsOutOfFuel && !_flickerOff;

            for (int i = 0; i < 2; i++)
            {
                if (_visuals.Headlights[i] != null) _visuals.Headlights[i].enabled = headlightsActuallyOn;
            }

            RuntimeHelpers.SetMaterialEmission(_visuals.HeadlightLensMaterial, headlightsActuallyOn ? new Color(1f, 0.94f, 0.72f) * 2.4f : Color.black);

            // Braking means the handbrake, or reverse throttle while moving forward faster than
            // 0.5 m/s; the same throttle at lower forward speed lights the reverse lamp instead.
            bool isBrakingOrHandbrake = _inputHandbrake || (_inputThrottle < -0.1f && Vector3.Dot(_rb != null ? _rb.linearVelocity : Vector3.zero, transform.forward) > 0.5f);
            bool isReversing = _inputThrottle < -0.1f && Vector3.Dot(_rb != null ? _rb.linearVelocity : Vector3.zero, transform.forward) <= 0.5f;

            // Taillights glow at 3.0 while braking, 1.0 with the engine running and 0.18 when it
            // is off.
            float taillightEmit = isBrakingOrHandbrake ? 3.0f : (EngineRunning ? 1.0f : 0.18f);
            RuntimeHelpers.SetMaterialEmission(_visuals.TaillightMaterial, new Color(0.95f, 0.08f, 0.05f) * taillightEmit);
            RuntimeHelpers.SetMaterialEmission(_visuals.ReverseLightMaterial, isReversing ? Color.white * 2.0f : Color.black);
        }

        private void UpdateDashboardFuelLeds()
        {
            if (_visuals == null || _visuals.DashFuelSegments == null) return;

            float pct = FuelPercent;
            // Any fuel lights at least one of the eight segments, rounding up: 30% gives ceil(2.4)
            // = 3, and an empty tank lights none.
            int activeSegments = IsOutOfFuel ? 0 : Mathf.Clamp(Mathf.CeilToInt(pct * 8f), 1, 8);
            // When low, every segment goes dark while the sine is negative, which blinks the whole
            // bar.
            bool blinkLow = IsLowFuel && Mathf.Sin(Time.time * 10f) < 0f;

            for (int i = 0; i < _visuals.DashFuelSegments.Length; i++)
            {
                Material mat = _visuals.DashFuelSegments[i];
                if (mat == null) continue;

                bool isLit = i < activeSegments && !blinkLow;
                if (!isLit)
                {
                    Color dark = new Color(0.10f, 0.10f, 0.11f);
                    RuntimeHelpers.SetMaterialColor(mat, dark);
                    RuntimeHelpers.SetMaterialEmission(mat, Color.black);
                }
                else
                {
                    Color lc;
                    // The first two segments are red, the next two amber and the rest green.
                    if (i < 2) lc = new Color(1f, 0.18f, 0.10f);
                    else if (i < 4) lc = new Color(1f, 0.68f, 0.10f);
                    else lc = new Color(0.2f, 0.96f, 0.34f);
                    RuntimeHelpers.SetMaterialColor(mat, lc);
                    RuntimeHelpers.SetMaterialEmission(mat, lc * 1.9f);
                }
            }
        }

        private void UpdateAudio()
        {
            float vol = ModConfig.AudioVolume.Value;

            if (_engineSource != null)
            {
                if (EngineRunning && !IsOutOfFuel)
                {
                    if (!_engineSource.isPlaying) _engineSource.Play();
                    float spdR = Mathf.Clamp01(CurrentSpeedKmh / 55f);
                    // Engine pitch rises with speed up to 55 km/h, with throttle and with turbo;
                    // for example 27.5 km/h at full throttle gives 0.78 + 0.36 + 0.22 = 1.36. A
                    // sputter drops pitch to 65% and volume to 35%.
                    float targetPitch = 0.78f + (spdR * 0.72f) + Mathf.Abs(_inputThrottle) * 0.22f + (IsTurboActive ? 0.3f : 0f);
                    if (_sputterCutTimer > 0f) targetPitch *= 0.65f;
                    _engineSource.pitch = Mathf.Lerp(_engineSource.pitch, targetPitch, Time.deltaTime * 7.0f);

                    float targetVol = (0.28f + (spdR * 0.26f) + (IsTurboActive ? 0.16f : 0f)) * vol;
                    if (_sputterCutTimer > 0f) targetVol *= 0.35f;
                    _engineSource.volume = Mathf.Lerp(_engineSource.volume, targetVol, Time.deltaTime * 8.0f);
                }
                else
                {
                    _engineSource.volume = Mathf.Lerp(_engineSource.volume, 0f, Time.deltaTime * 6.0f);
                    // The loop stops only once it has faded below 0.01, so it never cuts off
                    // suddenly.
                    if (_engineSource.isPlaying && _engineSource.volume < 0.01f) _engineSource.Stop();
                }
            }

            if (_pourSource != null)
            {
                if (_isRefuelingThisFrame)
                {
                    if (!_pourSource.isPlaying) _pourSource.Play();
                    _pourSource.volume = Mathf.Lerp(_pourSource.volume, 0.65f * vol, Time.deltaTime * 10f);
                    // Pour pitch rises as the tank fills, from 0.92 when empty to 1.24 when full.
                    _pourSource.pitch = Mathf.Lerp(0.92f, 1.24f, FuelPercent);
                }
                else
                {
                    _pourSource.volume = Mathf.Lerp(_pourSource.volume, 0f, Time.deltaTime * 12f);
                    if (_pourSource.isPlaying && _pourSource.volume < 0.01f) _pourSource.Stop();
                }
            }

            if (_screechSource != null)
            {
                // The screech plays only while drifting and on the ground, and fades out
                // otherwise.
                if (IsDrifting && _isGrounded)
                {
                    if (!_screechSource.isPlaying) _screechSource.Play();
                    _screechSource.volume = Mathf.Lerp(_screechSource.volume, 0.38f * vol, Time.deltaTime * 10f);
                }
                else
                {
                    _screechSource.volume = Mathf.Lerp(_screechSource.volume, 0f, Time.deltaTime * 12f);
                    if (_screechSource.isPlaying && _screechSource.volume < 0.01f) _screechSource.Stop();
                }
            }
        }

        private void UpdateNetworkSync()
        {
            if (!SemiFunc.IsMultiplayer() || !IsControlledLocally()) return;
            _netSendTimer += Time.deltaTime;
            // Only the authoritative client sends state: every 0.05 s (20 per second) with a
            // driver and every 0.25 s when the car is empty.
            float freq = DriverActorId > 0 ? 0.05f : 0.25f;
            if (_netSendTimer >= freq)
            {
                _netSendTimer = 0f;
                Vector3 vel = _rb != null ? _rb.linearVelocity : Vector3.zero;
                NetworkSync.BroadcastCarState(CarId, transform.position, transform.rotation, vel, CurrentFuel, EngineRunning, HeadlightsOn, IsTurboActive, _steerVisualAngle);
            }
        }

        // Collision response (ramming, damage, impact)
        private void OnCollisionEnter(Collision collision)
        {
            if (collision == null || collision.collider == null) return;
            // Hits between the car's own colliders are ignored.
            if (IsOwnCollider(collision.collider)) return;

            float impactSpeed = collision.relativeVelocity.magnitude;
            float currentSpeedKmh = impactSpeed * 3.6f;

            // Enemy Ram Damage Check
            if (ModConfig.EnableEnemyRamming.Value && currentSpeedKmh >= ModConfig.RamMinSpeedKmh.Value)
            {
                // The enemy is found through an EnemyRigidbody first, then an Enemy in the
                // parents. Health is found in that enemy's children, or else in the collider's
                // parents.
                EnemyRigidbody eRb = collision.collider.GetComponentInParent<EnemyRigidbody>();
                Enemy enemy = eRb != null ? eRb.enemy : collision.collider.GetComponentInParent<Enemy>();
                EnemyHealth eHealth = enemy != null ? enemy.GetComponentInChildren<EnemyHealth>() : collision.collider.GetComponentInParent<EnemyHealth>();

                if (eHealth != null)
                {
                    int hitKey = eHealth.GetInstanceID();
                    // Each enemy has its own 0.85 s cooldown. A second contact within it falls
                    // through to the generic impact check below.
                    if (!_enemyRamCooldowns.ContainsKey(hitKey))
                    {
                        _enemyRamCooldowns[hitKey] = 0.85f;
                        // Damage scales with speed in km/h divided by 24, clamped to 0.75–2.5. At
                        // 36 km/h a base damage of 20 becomes 30; at 12 km/h or less it is 15.
                        float speedFactor = Mathf.Clamp(currentSpeedKmh / 24f, 0.75f, 2.5f);
                        int baseDmg = Mathf.RoundToInt(ModConfig.RamBaseDamage.Value * speedFactor);
                        Vector3 hitDir = (collision.transform.position - transform.position).normalized;
                        // The push direction is the flat line from car to enemy, tilted upward by
                        // setting Y to 0.35 and normalising again.
                        hitDir.y = 0.35f;
                        try { eHealth.Hurt(baseDmg, hitDir.normalized); } catch { }

                        Rigidbody enemyBody = eRb != null ? eRb.GetComponent<Rigidbody>() : null;
                        if (enemyBody != null && !enemyBody.isKinematic)
                        {
                            // Knockback is an impulse of 4.5 × impact speed, given only to a
                            // non-kinematic enemy body.
                            enemyBody.AddForce(hitDir.normalized * (impactSpeed * 4.5f), ForceMode.Impulse);
                        }

                        TriggerImpactFeedback(impactSpeed, true);
                        // Returning here keeps a successful ram from also starting the generic
                        // crash feedback.
                        return;
                    }
                }
            }

            // Generic crashes need at least 5.2 m/s (about 18.7 km/h) of relative speed, with a
            // 0.45 s cooldown between them.
            if (impactSpeed >= 5.2f && _impactCooldown <= 0f)
            {
                _impactCooldown = 0.45f;
                TriggerImpactFeedback(impactSpeed, false);
            }
        }

        private void TriggerImpactFeedback(float impactSpeed, bool hitEnemy)
        {
            // Strength reaches 1 at 14 m/s, which sets volume between 0.55 and 1.0; enemy hits use
            // a fixed higher pitch and more sparks.
            float strength = Mathf.Clamp01(impactSpeed / 14f);
            PlayOneShot(ProceduralAudio.CrashImpact, 0.55f + 0.45f * strength, hitEnemy ? 1.12f : UnityEngine.Random.Range(0.88f, 1.04f));

            if (_visuals != null && _visuals.ImpactSparkParticles != null)
            {
                _visuals.ImpactSparkParticles.Emit(hitEnemy ? 24 : 14);
            }

            if (IsLocalPlayerSeatedHere())
            {
                try { SemiFunc.CameraShakeImpact(2.2f * strength, 0.32f); } catch { }
            }

            // Crash noise reaches 1.2 times the engine noise range, and none is made when that is
            // 1 or less.
            float noiseRange = ModConfig.EngineNoiseRange.Value * 1.2f;
            if (noiseRange > 1f)
            {
                try { SemiFunc.EnemyInvestigate(transform.position, noiseRange, false); } catch { }
            }
        }

        private Vector3 FindSafeExitPosition(float preferredSideSign)
        {
            float scale = transform.localScale.x;
            // Candidates are tried in order: the preferred side, the other side, behind, in front,
            // then above the roof. Offsets scale with the car.
            Vector3[] candidates = new Vector3[]
            {
                transform.position + transform.right * (preferredSideSign * 1.18f * scale) + Vector3.up * 0.45f,
                transform.position + transform.right * (-preferredSideSign * 1.18f * scale) + Vector3.up * 0.45f,
                transform.position - transform.forward * (1.55f * scale) + Vector3.up * 0.45f,
                transform.position + transform.forward * (1.55f * scale) + Vector3.up * 0.45f,
                transform.position + Vector3.up * (1.55f * scale)
            };

            int mask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
            if (mask == 0) mask = 1;

            for (int i = 0; i < candidates.Length; i++)
            {
                Vector3 pos = candidates[i];
                // The first spot whose 0.32 m sphere, centred 0.25 m up, touches nothing on the
                // chosen layers is used; if all are blocked the player goes 1.45 × scale above the
                // car.
                if (!Physics.CheckSphere(pos + Vector3.up * 0.25f, 0.32f, mask, QueryTriggerInteraction.Ignore))
                {
                    return pos;
                }
            }
            return transform.position + Vector3.up * (1.45f * scale);
        }

        private void SetLocalPlayerCollisionIgnored(bool ignore)
        {
            if (_carColliders == null || _carColliders.Length == 0) return;

            if (ignore)
            {
                // Enabling collects every collider on the player controller and avatar, inactive
                // ones included. Disabling reuses that same list, so it must have been filled by
                // an earlier call with true; afterwards the list is emptied.
                _ignoredPlayerColliders.Clear();
                if (PlayerController.instance != null)
                {
                    Collider[] pCols = PlayerController.instance.GetComponentsInChildren<Collider>(true);
                    if (pCols != null) _ignoredPlayerColliders.AddRange(pCols);
                }
                PlayerAvatar avatar = RuntimeHelpers.GetLocalPlayerAvatar();
                if (avatar != null)
                {
                    Collider[] aCols = avatar.GetComponentsInChildren<Collider>(true);
                    if (aCols != null) _ignoredPlayerColliders.AddRange(aCols);
                }
            }

            for (int p = 0; p < _ignoredPlayerColliders.Count; p++)
            {
                Collider pCol = _ignoredPlayerColliders[p];
                if (pCol == null) continue;
                for (int c = 0; c < _carColliders.Length; c++)
                {
                    Collider cCol = _carColliders[c];
                    if (cCol != null)
                    {
                        Physics.IgnoreCollision(pCol, cCol, ignore);
                    }
                }
            }

            if (!ignore) _ignoredPlayerColliders.Clear();
        }

        private bool IsOwnCollider(Collider col)
        {
            // Anything in the car's hierarchy counts as its own, including the visual and cargo
            // bed children.
            if (col == null) return false;
            return col.transform == transform || col.transform.IsChildOf(transform);
        }

        private void PlayOneShot(AudioClip clip, float volumeScale, float pitch)
        {
            if (_sfxSource == null || clip == null) return;
            // Pitch belongs to the source as a whole, so setting it for a new one-shot also
            // changes sounds from this source that are still playing.
            _sfxSource.pitch = pitch;
            _sfxSource.PlayOneShot(clip, volumeScale * ModConfig.AudioVolume.Value);
        }

        public static void ShowFocusMessage(string message, Color mainColor, Color flashColor, float time)
        {
            // Failures in the focus text call are swallowed, so a message problem never stops the
            // caller.
            try { SemiFunc.UIFocusText(message, mainColor, flashColor, time); } catch { }
        }
    }
}

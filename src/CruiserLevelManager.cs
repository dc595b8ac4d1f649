/*
 * Keeps one manager object alive across scenes. Once level generation finishes in an eligible run,
 * it places cars and fuel cans on the master or single-player side and broadcasts each spawn,
 * while other clients call RequestFullSyncFromMaster once. Every frame, Update ticks an
 * interaction debounce, runs the spawning checks, then handles on-foot prompts and key presses for
 * carrying, pouring, stowing and dropping cans and for entering cars. Per-level flags, the id
 * counters and the theme and seed maps are shared by spawning, SendCurrentLevelSnapshotTo and
 * cleanup. Cleanup destroys every car and can and resets that state so ids restart at 1.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FuelCruiser;

public class CruiserLevelManager : MonoBehaviour
{
    /// <summary>
    /// The single manager created by EnsureCreated; every static entry point does nothing while it
    /// is null.
    /// </summary>
    private static CruiserLevelManager _instance;

    /// <summary>
    /// Next ids handed out by SpawnForCurrentLevel; both return to 1 in CleanupLevelObjects, so ids
    /// are only unique within one level.
    /// </summary>
    private int _nextCarId = 1;
    private int _nextCanId = 1;
    /// <summary>
    /// Set before SpawnForCurrentLevel runs, so a failed chance roll or a level with no usable spot
    /// is not retried every frame.
    /// </summary>
    private bool _spawnedForCurrentLevel = false;
    /// <summary>
    /// Makes a non-master client request a sync only once per level, until cleanup clears it.
    /// </summary>
    private bool _requestedClientSync = false;
    /// <summary>
    /// Seconds spent with level generation done in an eligible level; spawning waits until it
    /// reaches 1.25.
    /// </summary>
    private float _levelReadyDelay = 0f;
    /// <summary>
    /// Seconds left before another key press is accepted; each accepted press sets it to between
    /// 0.25 and 0.32.
    /// </summary>
    private float _interactionDebounce;

    /// <summary>
    /// Filled only by SpawnForCurrentLevel, so the snapshot can replay the exact theme and seed
    /// each car was spawned with.
    /// </summary>
    private readonly Dictionary<int, PaintTheme> _carThemes = new Dictionary<int, PaintTheme>();
    private readonly Dictionary<int, int> _carSeeds = new Dictionary<int, int>();

    /// <summary>
    /// Repeated calls do nothing. DontDestroyOnLoad keeps the object through scene loads, so its
    /// sceneUnloaded handler can still run cleanup.
    /// </summary>
    public static void EnsureCreated()
    {
        if (_instance != null)
        {
            return;
        }

        var go = new GameObject("FuelCruiser_LevelManager");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _instance = go.AddComponent<CruiserLevelManager>();
    }

    /// <summary>
    /// Lets outside code clear cars and cans before a level change; it does nothing if the manager
    /// was never created.
    /// </summary>
    public static void OnLevelChanging()
    {
        if (_instance != null)
        {
            _instance.CleanupLevelObjects();
        }
    }

    /// <summary>
    /// Replays the whole level state with targetActor: a spawn message per car, a seat message per
    /// occupied seat (0 for the driver, 1 for the passenger, occupied when the actor id is above
    /// 0), then a spawn per can. A can that is carried or stowed also gets a state message.
    /// </summary>
    public static void SendCurrentLevelSnapshotTo(int targetActor)
    {
        if (_instance == null)
        {
            return;
        }

        for (int i = 0; i < FuelCruiserVehicle.AllCars.Count; i++)
        {
            FuelCruiserVehicle car = FuelCruiserVehicle.AllCars[i];
            if (car == null)
            {
                continue;
            }

            // Cars missing from the map, such as cars never spawned by this instance, fall back to
            // the current PaintStyle setting.
            PaintTheme theme = _instance._carThemes.TryGetValue(car.CarId, out var storedTheme)
                ? storedTheme
                : ModConfig.PaintStyle.Value;

            // With no stored seed, the car id stands in as the seed.
            int seed = _instance._carSeeds.TryGetValue(car.CarId, out var storedSeed)
                ? storedSeed
                : car.CarId;

            NetworkSync.BroadcastSpawnCar(
                car.CarId,
                car.transform.position,
                car.transform.rotation,
                car.CurrentFuel,
                theme,
                seed,
                targetActor);

            if (car.DriverActorId > 0)
            {
                NetworkSync.BroadcastSeatChange(car.CarId, 0, car.DriverActorId);
            }

            if (car.PassengerActorId > 0)
            {
                NetworkSync.BroadcastSeatChange(car.CarId, 1, car.PassengerActorId);
            }
        }

        for (int i = 0; i < FuelCanItem.AllCans.Count; i++)
        {
            FuelCanItem can = FuelCanItem.AllCans[i];
            if (can == null)
            {
                continue;
            }

            NetworkSync.BroadcastSpawnCan(
                can.CanId,
                can.transform.position,
                can.transform.rotation,
                can.RemainingFuel,
                targetActor);

            if (can.IsCarried || can.StowedInCarId >= 0)
            {
                // A stowed can's pose goes as its place in the car, as StowInCarLocal sends it.
                FuelCruiserVehicle stowCar = FuelCruiserVehicle.FindById(can.StowedInCarId);
                // When FindById returns null, as for a can that is only carried, the world
                // position and rotation are sent unchanged.
                NetworkSync.BroadcastCanState(
                    can.CanId,
                    can.CarrierActorId,
                    can.StowedInCarId,
                    can.RemainingFuel,
                    stowCar != null ? stowCar.transform.InverseTransformPoint(can.transform.position) : can.transform.position,
                    stowCar != null ? Quaternion.Inverse(stowCar.transform.rotation) * can.transform.rotation : can.transform.rotation);
            }
        }
    }

    private void OnEnable()
    {
        // Paired with the unsubscribe in OnDisable, so a disabled manager gets no unload
        // callbacks.
        SceneManager.sceneUnloaded += HandleSceneUnloaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneUnloaded -= HandleSceneUnloaded;
    }

    private void HandleSceneUnloaded(Scene scene)
    {
        CleanupLevelObjects();
    }

    /// <summary>
    /// Runs on scene unload, on OnLevelChanging and when level generation stops reporting done. The
    /// local player is ejected first so they are not left seated in a car that is about to be
    /// destroyed.
    /// </summary>
    private void CleanupLevelObjects()
    {
        if (FuelCruiserVehicle.LocalSeatedCar != null)
        {
            FuelCruiserVehicle.LocalSeatedCar.ForceEjectLocalPlayer();
        }

        for (int i = FuelCruiserVehicle.AllCars.Count - 1; i >= 0; i--)
        {
            if (FuelCruiserVehicle.AllCars[i] != null)
            {
                UnityEngine.Object.Destroy(FuelCruiserVehicle.AllCars[i].gameObject);
            }
        }
        // Destroy takes effect at the end of the frame, so the list is cleared here explicitly
        // rather than relying on destroyed entries leaving it.
        FuelCruiserVehicle.AllCars.Clear();

        for (int i = FuelCanItem.AllCans.Count - 1; i >= 0; i--)
        {
            if (FuelCanItem.AllCans[i] != null)
            {
                UnityEngine.Object.Destroy(FuelCanItem.AllCans[i].gameObject);
            }
        }
        FuelCanItem.AllCans.Clear();

        _carThemes.Clear();
        _carSeeds.Clear();

        // Clearing the flags and the delay lets the next eligible level run the spawn wait from
        // the start again.
        _spawnedForCurrentLevel = false;
        _requestedClientSync = false;
        _levelReadyDelay = 0f;
        _nextCarId = 1;
        _nextCanId = 1;
    }

    private void Update()
    {
        // The debounce is counted down before the interaction code reads it in the same frame.
        if (_interactionDebounce > 0f)
        {
            _interactionDebounce -= Time.deltaTime;
        }

        UpdateLevelSpawning();
        UpdateFootInteraction();
    }

    /// <summary>
    /// Menus, lobby, arena and tutorial are excluded first. A normal level qualifies, and the shop
    /// qualifies only when SpawnInShop is on. Any exception from the game's checks counts as not
    /// eligible.
    /// </summary>
    private bool IsEligibleLevel()
    {
        try
        {
            if (SemiFunc.IsMainMenu() || SemiFunc.RunIsLobby() || SemiFunc.RunIsLobbyMenu() || SemiFunc.RunIsArena() || SemiFunc.RunIsTutorial())
            {
                return false;
            }
            if (SemiFunc.RunIsLevel())
            {
                return true;
            }
            if (ModConfig.SpawnInShop.Value && SemiFunc.RunIsShop())
            {
                return true;
            }
        }
        catch
        {
            // Keep it safe if static properties move.
        }

        return false;
    }

    private void UpdateLevelSpawning()
    {
        // If LevelGenDone throws, generation is treated as not done, which also triggers cleanup
        // once anything was spawned or requested.
        bool levelGenDone = false;
        try
        {
            levelGenDone = SemiFunc.LevelGenDone();
        }
        catch
        {
            levelGenDone = false;
        }

        if (!levelGenDone || !IsEligibleLevel())
        {
            // Objects are removed only when generation is no longer done; an ineligible but
            // generated level keeps whatever exists.
            if (_spawnedForCurrentLevel || _requestedClientSync)
            {
                // Cleanup if level gen is no longer done (e.g. fresh restart/regeneration).
                if (!levelGenDone)
                {
                    CleanupLevelObjects();
                }
            }
            return;
        }

        if (_spawnedForCurrentLevel)
        {
            return;
        }

        // Example: at 60 frames per second the spawn happens after about 75 frames once the level
        // is ready.
        _levelReadyDelay += Time.deltaTime;
        if (_levelReadyDelay < 1.25f)
        {
            return;
        }

        bool isMaster = true;
        try
        {
            // If the check throws, this instance acts as master, so single-player still gets cars.
            isMaster = SemiFunc.IsMasterClientOrSingleplayer();
        }
        catch
        {
            isMaster = true;
        }

        if (isMaster)
        {
            _spawnedForCurrentLevel = true;
            // The flag is already set, so this runs at most once per level whatever its outcome.
            SpawnForCurrentLevel();
        }
        else
        {
            if (!_requestedClientSync)
            {
                _requestedClientSync = true;
                NetworkSync.RequestFullSyncFromMaster();
            }
        }
    }

    private void SpawnForCurrentLevel()
    {
        bool isShop = false;
        try
        {
            isShop = SemiFunc.RunIsShop();
        }
        catch
        {
            isShop = false;
        }

        // The shop always spawns. Otherwise Random.value in 0..1 must not exceed SpawnChance; with
        // a chance of 0.6, a roll of 0.7 skips the level.
        if (!isShop && Random.value > ModConfig.SpawnChance.Value)
        {
            FuelCruiserPlugin.Log?.LogInfo("Spawn chance roll skipped Fuel Cruiser for this level.");
            return;
        }

        List<LevelPoint> levelPoints = null;
        try
        {
            levelPoints = SemiFunc.LevelPointsGetAll();
        }
        catch
        {
        }

        if (levelPoints == null || levelPoints.Count == 0)
        {
            FuelCruiserPlugin.Log?.LogWarning("No LevelPoints found; skipping Fuel Cruiser spawn.");
            return;
        }

        Vector3 truckPos = Vector3.zero;
        bool foundTruck = false;
        // The truck position is the first level point marked Truck or lying in a truck room;
        // without one it is the local player's position, else the world origin.
        for (int i = 0; i < levelPoints.Count; i++)
        {
            if (levelPoints[i] != null && (levelPoints[i].Truck || (levelPoints[i].Room != null && levelPoints[i].Room.Truck)))
            {
                truckPos = levelPoints[i].transform.position;
                foundTruck = true;
                break;
            }
        }

        if (!foundTruck && PlayerController.instance != null)
        {
            truckPos = PlayerController.instance.transform.position;
        }

        // Car and can spots exclude truck points and points in truck or extraction rooms; if that
        // leaves nothing, every level point is allowed.
        List<LevelPoint> candidates = new List<LevelPoint>();
        for (int i = 0; i < levelPoints.Count; i++)
        {
            LevelPoint p = levelPoints[i];
            if (p == null || p.Truck)
            {
                continue;
            }
            if (p.Room != null && (p.Room.Truck || p.Room.Extraction))
            {
                continue;
            }
            candidates.Add(p);
        }
        if (candidates.Count == 0)
        {
            candidates.AddRange(levelPoints);
        }

        // The shop gets one car; levels get CarsPerLevel limited to 1..3. A car whose spot search
        // fails is skipped, so fewer may appear.
        int carsToSpawn = isShop ? 1 : Mathf.Clamp(ModConfig.CarsPerLevel.Value, 1, 3);
        List<Vector3> carPositions = new List<Vector3>();
        int carsSpawned = 0;

        for (int c = 0; c < carsToSpawn; c++)
        {
            if (TryFindClearCarSpot(candidates, truckPos, carPositions, out Vector3 carPos, out Quaternion carRot))
            {
                int carId = _nextCarId++;
                // Taking min and max allows the two settings to be entered in either order.
                float minFuel = Mathf.Min(ModConfig.StartingFuelMin.Value, ModConfig.StartingFuelMax.Value);
                float maxFuel = Mathf.Max(ModConfig.StartingFuelMin.Value, ModConfig.StartingFuelMax.Value);
                // Shop cars start at 55% of MaxFuel; level cars start at a random value between
                // the two limits.
                float startingFuel = isShop ? (ModConfig.MaxFuel.Value * 0.55f) : Random.Range(minFuel, maxFuel);
                // The seed mixes the tick count, the id times 7919 and the rounded position; for
                // car 2 the middle term is 15838.
                int seed = System.Environment.TickCount ^ (carId * 7919) ^ Mathf.RoundToInt(carPos.x * 13f + carPos.z * 31f);
                PaintTheme theme = ModConfig.PaintStyle.Value;

                _carThemes[carId] = theme;
                _carSeeds[carId] = seed;

                // The local spawn and the broadcast use the same id, pose, fuel, theme and seed.
                FuelCruiserVehicle.Spawn(carId, carPos, carRot, startingFuel, theme, seed);
                NetworkSync.BroadcastSpawnCar(carId, carPos, carRot, startingFuel, theme, seed);

                // Placed cars feed the 8 m separation check for the next car and the distance
                // scoring for cans.
                carPositions.Add(carPos);
                carsSpawned++;
                FuelCruiserPlugin.Log?.LogInfo($"Spawned Fuel Cruiser #{carId} at {carPos} with {startingFuel:0.0}L fuel.");
            }
        }

        if (carsSpawned == 0)
        {
            return;
        }

        // Example: 4 cans per car with 3 cars gives 12; the shop always gets 2, and levels get 1
        // to 18.
        int canCount = isShop ? 2 : Mathf.Clamp(ModConfig.FuelCansPerCar.Value * carsSpawned, 1, 18);
        List<Vector3> canSpots = PickSpreadOutCanSpots(candidates, carPositions, canCount);

        for (int i = 0; i < canSpots.Count; i++)
        {
            // Each can spot is snapped to the floor and lifted 0.03 m, with a random yaw.
            Vector3 canPos = SnapToFloor(canSpots[i], 0.03f);
            Quaternion canRot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            int canId = _nextCanId++;
            float fuel = ModConfig.FuelPerCan.Value;
            FuelCanItem.Spawn(canId, canPos, canRot, fuel);
            NetworkSync.BroadcastSpawnCan(canId, canPos, canRot, fuel);
        }

        FuelCruiserPlugin.Log?.LogInfo($"Spawned {canSpots.Count} Jerry Can(s) for {carsSpawned} Fuel Cruiser(s).");
    }

    /// <summary>
    /// Shuffles a copy of the candidates with Fisher–Yates and tests up to 80 of them. Each point
    /// is snapped to the floor and rejected within 8 m of a placed car. Then up to four
    /// quarter-turn yaws are box-tested, and the first clear yaw of a point is scored. The best
    /// score wins; otherwise the fallback point is used.
    /// </summary>
    private bool TryFindClearCarSpot(List<LevelPoint> candidates, Vector3 truckPos, List<Vector3> usedPositions, out Vector3 bestPos, out Quaternion bestRot)
    {
        bestPos = Vector3.zero;
        bestRot = Quaternion.identity;

        List<LevelPoint> shuffled = new List<LevelPoint>(candidates);
        for (int i = shuffled.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            LevelPoint tmp = shuffled[i];
            shuffled[i] = shuffled[j];
            shuffled[j] = tmp;
        }

        float bestScore = float.NegativeInfinity;
        bool found = false;
        // The first tested point far enough from the placed cars, for the fallback below.
        LevelPoint fallbackPoint = null;

        // Build collision check box scaled to the car size
        float cScale = Mathf.Clamp(ModConfig.CarScale.Value, 0.75f, 1.25f);
        // Example: a CarScale of 1.25 gives half extents of 0.825 by 0.65 by 1.4.
        Vector3 halfExtents = new Vector3(0.66f, 0.52f, 1.12f) * cScale;

        // Find any physical object masks to detect other props/cars
        int blockMask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
        // If neither layer name exists, the mask falls back to bit 0.
        if (blockMask == 0)
        {
            blockMask = 1; // Default
        }

        int maxTests = Mathf.Min(shuffled.Count, 80);
        for (int i = 0; i < maxTests; i++)
        {
            LevelPoint lp = shuffled[i];
            if (lp == null)
            {
                continue;
            }

            Vector3 candidatePos = SnapToFloor(lp.transform.position, 0.08f);

            // Check distance to already selected car positions to guarantee they aren't overlapping or too close
            bool tooClose = false;
            for (int u = 0; u < usedPositions.Count; u++)
            {
                // 64 is the squared distance, 8 m.
                if ((candidatePos - usedPositions[u]).sqrMagnitude < 64f) // 8m separation
                {
                    tooClose = true;
                    break;
                }
            }
            if (tooClose)
            {
                continue;
            }
            if (fallbackPoint == null)
            {
                fallbackPoint = lp;
            }

            // Check collisions with level geometry and other objects at 4 rotations
            for (int r = 0; r < 4; r++)
            {
                Quaternion rot = Quaternion.Euler(0f, r * 90f, 0f);
                // The box center sits 0.64 times scale above the snapped point while its half
                // height is 0.52 times scale, so the box starts about 0.12 times scale above the
                // point and does not touch the floor it stands on.
                if (!Physics.CheckBox(candidatePos + Vector3.up * (0.64f * cScale), halfExtents, rot, blockMask, QueryTriggerInteraction.Ignore))
                {
                    float distTruck = Vector3.Distance(candidatePos, truckPos);
                    // The score peaks at 22 m from the truck; a point 30 m away scores -4.
                    float distScore = -Mathf.Abs(distTruck - 22f) * 0.5f;
                    // The start room costs 18 points against other rooms, as much as a 36 m miss
                    // of the 22 m target.
                    float roomBias = RuntimeHelpers.IsLevelPointInStartRoom(lp) ? -14f : 4f;
                    float noise = Random.Range(-2f, 2f);
                    
                    float score = distScore + roomBias + noise;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestPos = candidatePos;
                        bestRot = rot;
                        found = true;
                    }
                    // Later yaws of a point that already passed are not tested, so each point is
                    // scored once.
                    break;
                }
            }
        }

        // Emergency fallback: if no perfect spot found, use the first point 8 m from the other cars
        // with slight vertical boost. With none, no car goes on top of another.
        if (!found && fallbackPoint != null)
        {
            // The fallback spot gets no box check; it is lifted 0.12 m and given a random
            // quarter-turn yaw.
            bestPos = SnapToFloor(fallbackPoint.transform.position, 0.12f);
            bestRot = Quaternion.Euler(0f, Random.Range(0, 4) * 90f, 0f);
            return true;
        }

        // False here means every tested point was null or within 8 m of a placed car.
        return found;
    }

    /// <summary>
    /// Greedy placement. For each can, every candidate is scored against all taken positions, which
    /// start as the car positions so cans keep away from cars, and the best one is taken. Returns
    /// fewer than count only when every candidate is null.
    /// </summary>
    private List<Vector3> PickSpreadOutCanSpots(List<LevelPoint> candidates, List<Vector3> carPositions, int count)
    {
        List<Vector3> chosen = new List<Vector3>();
        if (candidates.Count == 0 || count <= 0)
        {
            return chosen;
        }

        List<Vector3> taken = new List<Vector3>(carPositions);

        for (int k = 0; k < count; k++)
        {
            Vector3 bestPos = Vector3.zero;
            float bestScore = float.NegativeInfinity;
            bool found = false;

            for (int i = 0; i < candidates.Count; i++)
            {
                LevelPoint lp = candidates[i];
                if (lp == null)
                {
                    continue;
                }

                Vector3 p = lp.transform.position;
                // With nothing taken yet, minDist stays at MaxValue and the 32 cap below gives
                // every point the same base score.
                float minDist = float.MaxValue;
                for (int j = 0; j < taken.Count; j++)
                {
                    float d = Vector3.Distance(p, taken[j]);
                    if (d < minDist)
                    {
                        minDist = d;
                    }
                }

                float score;
                if (k == 0 && carPositions.Count > 0)
                {
                    // Prefer roughly 14m away from first car
                    score = -Mathf.Abs(Vector3.Distance(p, carPositions[0]) - 14f) + Random.Range(-2f, 2f);
                }
                else
                {
                    // Spread is primary; keep some randomness.
                    score = Mathf.Min(minDist, 32f) + Random.Range(-3f, 3f);
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    bestPos = p;
                    found = true;
                }
            }

            if (found)
            {
                // Add slight random jitter so multiple cans on same point do not sit exactly together.
                Vector3 jitter = new Vector3(
                    Random.Range(-0.45f, 0.45f),
                    0f,
                    Random.Range(-0.45f, 0.45f));

                // The jitter goes only on the returned spot; the unjittered point is recorded, so
                // the same point can win again and is separated by its jitter.
                chosen.Add(bestPos + jitter);
                taken.Add(bestPos);
            }
        }

        return chosen;
    }

    /// <summary>
    /// The ray starts 1.1 m above origin and reaches 4.5 m, finding floor from 1.1 m above to 3.4 m
    /// below it. On a miss the lift is added to the unchanged origin.
    /// </summary>
    private Vector3 SnapToFloor(Vector3 origin, float lift)
    {
        int floorMask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
        if (floorMask == 0)
        {
            // Here the fallback is every layer, unlike the bit 0 fallback in TryFindClearCarSpot.
            floorMask = ~0;
        }

        if (Physics.Raycast(origin + Vector3.up * 1.1f, Vector3.down, out var hit, 4.5f, floorMask, QueryTriggerInteraction.Ignore))
        {
            return hit.point + Vector3.up * lift;
        }

        return origin + Vector3.up * lift;
    }

    /// <summary>
    /// Nothing happens while seated, while menus or chat block input, or while the player is dead.
    /// Order of choice: while carrying, a car in range gets pouring or stowing, else the can is
    /// dropped. Without a can, a looked-at ground can comes before entering a car.
    /// </summary>
    private void UpdateFootInteraction()
    {
        if (FuelCruiserVehicle.LocalSeatedCar != null)
        {
            return;
        }

        if (RuntimeHelpers.IsMenuOrChatBlockingInput())
        {
            return;
        }

        PlayerAvatar avatar = RuntimeHelpers.GetLocalPlayerAvatar();
        if (RuntimeHelpers.IsPlayerDeadOrDisabled(avatar))
        {
            return;
        }

        Camera cam = SemiFunc.MainCamera();
        if (cam == null)
        {
            return;
        }

        FuelCanItem carriedCan = FuelCanItem.GetLocallyCarriedCan();
        string intKeyLabel = RuntimeHelpers.KeyLabel(ModConfig.InteractKey.Value);

        if (carriedCan != null)
        {
            FuelCruiserVehicle lookCar = FindLookedAtOrNearestCar(cam, 3.3f);
            if (lookCar != null)
            {
                // Prioritize refueling if can is NOT empty and car is NOT full
                bool canRefuel = !carriedCan.IsEmpty && lookCar.CurrentFuel < lookCar.MaxFuel - 0.05f;

                if (canRefuel)
                {
                    int percent = Mathf.RoundToInt(lookCar.FuelPercent * 100f);
                    ShowPrompt($"[Hold {intKeyLabel}] Refuel Cruiser  (Can: {carriedCan.RemainingFuel:0.0}L  |  Tank: {percent}%)", new Color(1f, 0.84f, 0.22f));

                    if (RuntimeHelpers.KeyIsHeld(ModConfig.InteractKey.Value))
                    {
                        carriedCan.SetPouringVisual(true);

                        // Example: a rate of 8 L per second at 60 frames per second asks for about
                        // 0.133 L, capped by the tank's free room and by what DrainFuel returns.
                        float drainPerFrame = ModConfig.RefuelRatePerSecond.Value * Time.deltaTime;
                        float carRoom = lookCar.MaxFuel - lookCar.CurrentFuel;
                        float actualTransfer = carriedCan.DrainFuel(Mathf.Min(drainPerFrame, carRoom));

                        if (actualTransfer > 0f)
                        {
                            lookCar.AddFuelFromPour(actualTransfer, true);

                            // Can state is broadcast only when the tank fills or the can empties,
                            // not on every poured frame.
                            if (lookCar.CurrentFuel >= lookCar.MaxFuel - 0.05f)
                            {
                                FuelCruiserVehicle.ShowFocusMessage("TANK FULL (100%)!", new Color(0.24f, 0.96f, 0.42f), Color.white, 2.0f);
                                // Sync can state post-pour
                                NetworkSync.BroadcastCanState(carriedCan.CanId, carriedCan.CarrierActorId, -1, carriedCan.RemainingFuel, carriedCan.transform.position, carriedCan.transform.rotation);
                                return;
                            }
                            else if (carriedCan.IsEmpty)
                            {
                                FuelCruiserVehicle.ShowFocusMessage("JERRY CAN EMPTY!", new Color(1f, 0.58f, 0.16f), Color.white, 1.8f);
                                NetworkSync.BroadcastCanState(carriedCan.CanId, carriedCan.CarrierActorId, -1, 0f, carriedCan.transform.position, carriedCan.transform.rotation);
                            }
                        }
                        return;
                    }
                    else
                    {
                        // Releasing the key stops the pouring visual.
                        carriedCan.SetPouringVisual(false);
                        return;
                    }
                }
                else
                {
                    // Not refueling or can is empty but car is in range - allow stowing in trunk!
                    carriedCan.SetPouringVisual(false);

                    string promptMsg = carriedCan.IsEmpty
                        ? $"[{intKeyLabel}] Drop Empty Jerry Can"
                        : $"[{intKeyLabel}] Stow Spare Fuel Can in Trunk ({carriedCan.RemainingFuel:0}L)";

                    ShowPrompt(promptMsg, new Color(0.75f, 0.92f, 1f));

                    // A press counts only after the debounce has run out; a non-empty can is
                    // stowed and an empty one is dropped.
                    if (_interactionDebounce <= 0f && RuntimeHelpers.KeyWasPressed(ModConfig.InteractKey.Value))
                    {
                        _interactionDebounce = 0.28f;
                        if (!carriedCan.IsEmpty)
                        {
                            carriedCan.StowInCarLocal(lookCar);
                            return;
                        }
                        else
                        {
                            DropHeldCan(carriedCan, cam);
                            return;
                        }
                    }
                    return;
                }
            }

            // Not aiming at car: standard drop
            carriedCan.SetPouringVisual(false);
            string dropMsg = carriedCan.IsEmpty
                ? $"[{intKeyLabel}] Drop Empty Jerry Can"
                : $"[{intKeyLabel}] Drop Fuel Can ({carriedCan.RemainingFuel:0.0}L)";

            ShowPrompt(dropMsg, new Color(0.95f, 0.45f, 0.32f));

            if (_interactionDebounce <= 0f && RuntimeHelpers.KeyWasPressed(ModConfig.InteractKey.Value))
            {
                _interactionDebounce = 0.25f;
                DropHeldCan(carriedCan, cam);
                return;
            }
            return;
        }

        // Not holding a can. Check looking at ground can first
        FuelCanItem targetCan = FindLookedAtCan(cam, 3.1f);
        if (targetCan != null)
        {
            string canLabel = targetCan.IsEmpty
                ? $"[{intKeyLabel}] Pick Up Empty Jerry Can"
                : $"[{intKeyLabel}] Carry Fuel Can ({targetCan.RemainingFuel:0.0}L / {Mathf.RoundToInt(targetCan.FuelPercent * 100f)}%)";

            ShowPrompt(canLabel, new Color(1f, 0.36f, 0.26f));

            if (_interactionDebounce <= 0f && RuntimeHelpers.KeyWasPressed(ModConfig.InteractKey.Value))
            {
                _interactionDebounce = 0.28f;
                targetCan.PickupLocal();
                return;
            }
            return;
        }

        // Check looking at/behind Cruiser to enter seat
        FuelCruiserVehicle carLook = FindLookedAtOrNearestCar(cam, 3.3f);
        if (carLook != null)
        {
            int percent = Mathf.RoundToInt(carLook.FuelPercent * 100f);
            // Driver seat free gives Drive; otherwise Ride Passenger if that seat is allowed and
            // free, else Cruiser Full. This sets only the text; TryEnterLocal is still called on a
            // press.
            string seatLabel = carLook.DriverActorId <= 0
                ? "Drive Fuel Cruiser"
                : (ModConfig.AllowPassengerSeat.Value && carLook.PassengerActorId <= 0 ? "Ride Passenger" : "Cruiser Full");

            string fuelMsg = carLook.IsOutOfFuel ? "OUT OF FUEL" : $"Fuel: {percent}%";
            Color seatColor = carLook.IsOutOfFuel ? new Color(1f, 0.35f, 0.22f) : new Color(1f, 0.84f, 0.24f);

            ShowPrompt($"[{intKeyLabel}] {seatLabel}  ({fuelMsg})", seatColor);
            if (_interactionDebounce <= 0f && RuntimeHelpers.KeyWasPressed(ModConfig.InteractKey.Value))
            {
                _interactionDebounce = 0.32f;
                carLook.TryEnterLocal();
                return;
            }
        }
    }

    /// <summary>
    /// The default spot is 0.95 m ahead and 0.15 m below the camera. A hit on any layer within 1.1
    /// m pulls the spot 0.22 m back from the surface. The rotation keeps only the camera yaw, and
    /// the can gets a forward velocity of 1.4.
    /// </summary>
    private void DropHeldCan(FuelCanItem can, Camera cam)
    {
        Vector3 dropPos = cam.transform.position + cam.transform.forward * 0.95f - Vector3.up * 0.15f;
        if (Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 1.1f, ~0, QueryTriggerInteraction.Ignore))
        {
            dropPos = hit.point - cam.transform.forward * 0.22f;
        }

        Quaternion dropRot = Quaternion.Euler(0f, cam.transform.eulerAngles.y, 0f);
        can.DropLocal(dropPos, dropRot, cam.transform.forward * 1.4f);
    }

    private FuelCanItem FindLookedAtCan(Camera cam, float maxDist)
    {
        FuelCanItem best = null;
        float bestScore = float.MaxValue;
        Vector3 camPos = cam.transform.position;
        Vector3 camFwd = cam.transform.forward;

        for (int i = 0; i < FuelCanItem.AllCans.Count; i++)
        {
            FuelCanItem can = FuelCanItem.AllCans[i];
            if (can == null || can.IsCarried)
            {
                continue;
            }

            // Aims at a point 0.24 m above the can's origin. Carried cans and those nearer than
            // 0.1 m or beyond maxDist are skipped.
            Vector3 center = can.transform.position + Vector3.up * 0.24f;
            Vector3 dir = center - camPos;
            float dist = dir.magnitude;
            if (dist > maxDist || dist < 0.1f)
            {
                continue;
            }

            float dot = Vector3.Dot(camFwd, dir / dist);
            if (dot < 0.84f) // ~33 degree cone
            {
                continue;
            }

            // Lower is better. Dead ahead at 2 m scores 0.4, while 1 m at a dot of 0.85 scores
            // 0.35, so a near can slightly off center wins.
            float score = dist * (1.2f - dot);
            if (score < bestScore)
            {
                bestScore = score;
                best = can;
            }
        }

        return best;
    }

    private FuelCruiserVehicle FindLookedAtOrNearestCar(Camera cam, float maxDist)
    {
        FuelCruiserVehicle best = null;
        float bestScore = float.MaxValue;
        Vector3 camPos = cam.transform.position;
        Vector3 camFwd = cam.transform.forward;

        for (int i = 0; i < FuelCruiserVehicle.AllCars.Count; i++)
        {
            FuelCruiserVehicle car = FuelCruiserVehicle.AllCars[i];
            if (car == null)
            {
                continue;
            }

            // Aims 0.55 m above the car's origin. A car must be within maxDist and have a dot of
            // at least 0.58, so a nearby car behind the camera is never returned.
            Vector3 center = car.transform.position + Vector3.up * 0.55f;
            Vector3 dir = center - camPos;
            float dist = dir.magnitude;
            if (dist > maxDist)
            {
                continue;
            }

            // The 0.01 floor keeps the division finite when the camera sits at the car center.
            float dot = Vector3.Dot(camFwd, dir / Mathf.Max(0.01f, dist));
            if (dot < 0.58f)
            {
                continue;
            }

            // Lowest score wins, as for cans, but the 1.35 offset gives more weight to distance
            // than the can search does.
            float score = dist * (1.35f - dot);
            if (score < bestScore)
            {
                bestScore = score;
                best = car;
            }
        }

        return best;
    }

    /// <summary>
    /// Shows nothing when the UI instance is null and ignores any exception from the call.
    /// </summary>
    private static void ShowPrompt(string message, Color color)
    {
        try
        {
            if (ItemInfoExtraUI.instance != null)
            {
                ItemInfoExtraUI.instance.ItemInfoText(message, color);
            }
        }
        catch
        {
            // Ignore prompt errors.
        }
    }
}

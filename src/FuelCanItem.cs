/*
 * A fuel can in the world holds liters and is carried in hand, stowed in a car or left loose, with
 * its pose and fuel kept in step across players. Every enabled can sits in the static AllCans
 * list, which FindById and GetLocallyCarriedCan search. The local actions PickupLocal, DropLocal
 * and StowInCarLocal change state through ApplyCarrierState or ApplyStowedState, then send it with
 * NetworkSync.BroadcastCanState. ApplyNetworkState applies a state of the same shape through those
 * same two methods. Update places the can each frame from that state, while DrainFuel and
 * SetFuelDirect change the fuel and refresh the strip, glow and map icon.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FuelCruiser;

/// <summary>
/// Red jerry can world item with visible fuel level, carry, drop, and pour-into-tank behavior.
/// </summary>
public class FuelCanItem : MonoBehaviour
{
    /// <summary>
    /// Filled in OnEnable and emptied in OnDisable and OnDestroy, so disabled cans are not found by
    /// the lookups.
    /// </summary>
    public static readonly List<FuelCanItem> AllCans = new List<FuelCanItem>();

    public int CanId { get; private set; }
    public float MaxFuel { get; private set; }
    public float RemainingFuel { get; private set; }
    /// <summary>
    /// -1 means no carrier; only values above zero count as carried, so an actor id of 0 also reads
    /// as not carried.
    /// </summary>
    public int CarrierActorId { get; private set; } = -1;
    /// <summary>
    /// -1 means not stowed; any value of zero or more is treated as a car id.
    /// </summary>
    public int StowedInCarId { get; private set; } = -1;

    public bool IsCarried => CarrierActorId > 0;
    public bool IsCarriedLocally => CarrierActorId > 0 && CarrierActorId == RuntimeHelpers.GetLocalPlayerActorId();
    /// <summary>
    /// Anything at or under 0.05 L counts as empty.
    /// </summary>
    public bool IsEmpty => RemainingFuel <= 0.05f;
    /// <summary>
    /// Fraction 0..1, e.g. 7.5 of 20 L gives 0.375; a capacity of 0.01 L or less gives 0.
    /// </summary>
    public float FuelPercent => MaxFuel > 0.01f ? Mathf.Clamp01(RemainingFuel / MaxFuel) : 0f;

    private Rigidbody _rb;
    private BoxCollider _collider;
    private JerryCanVisualRefs _visuals;
    private MapCustom _mapCustom;
    /// <summary>
    /// Pose relative to the car while stowed; Update converts it to world space each frame.
    /// </summary>
    private Vector3 _stowedLocalOffset;
    private Quaternion _stowedLocalRot;
    /// <summary>
    /// Last pose applied for a loose can; non-master clients ease toward it in Update.
    /// </summary>
    private Vector3 _netTargetPos;
    private Quaternion _netTargetRot;
    private bool _hasNetPose;
    /// <summary>
    /// 0 means held normally and 1 fully tipped to pour; UpdateCarriedPose scales the pour offset
    /// and tilt by it.
    /// </summary>
    private float _pourTiltLerp;
    private float _netSyncTimer;
    /// <summary>
    /// Whether the previous broadcast tick saw the can moving, which yields one extra broadcast
    /// after it stops.
    /// </summary>
    private bool _netSentMoving;

    public static FuelCanItem FindById(int id)
    {
        // Linear scan returning the first enabled can with this id, or null.
        for (int i = 0; i < AllCans.Count; i++)
        {
            if (AllCans[i] != null && AllCans[i].CanId == id)
            {
                return AllCans[i];
            }
        }

        return null;
    }

    public static FuelCanItem GetLocallyCarriedCan()
    {
        int local = RuntimeHelpers.GetLocalPlayerActorId();
        for (int i = 0; i < AllCans.Count; i++)
        {
            FuelCanItem can = AllCans[i];
            // Returns the first can whose carrier equals the local actor id, or null.
            if (can != null && can.CarrierActorId == local)
            {
                return can;
            }
        }

        return null;
    }

    public static FuelCanItem Spawn(int canId, Vector3 position, Quaternion rotation, float initialFuel)
    {
        // An id already present is reused and only moved and refilled, with its carried or stowed
        // state left unchanged, so one id gets one object.
        FuelCanItem existing = FindById(canId);
        if (existing != null)
        {
            existing.transform.SetPositionAndRotation(position, rotation);
            // The refill is clamped to the existing can's MaxFuel.
            existing.SetFuelDirect(initialFuel);
            return existing;
        }

        GameObject go = new GameObject($"FuelCruiser_JerryCan_{canId}");
        go.layer = LayerMask.NameToLayer("Default");
        go.transform.SetPositionAndRotation(position, rotation);
        FuelCanItem can = go.AddComponent<FuelCanItem>();
        can.Initialize(canId, initialFuel);
        return can;
    }

    private void Initialize(int canId, float initialFuel)
    {
        CanId = canId;
        // Capacity comes from config with a floor of 10 L, so a setting of 5 gives 10; initial
        // fuel is then clamped, so 25 into a 20 L can gives 20.
        MaxFuel = Mathf.Max(10f, ModConfig.FuelPerCan.Value);
        RemainingFuel = Mathf.Clamp(initialFuel, 0f, MaxFuel);

        _collider = gameObject.AddComponent<BoxCollider>();
        // The box is 0.48 tall and centred at 0.24, so its base lies at the object's origin.
        _collider.center = new Vector3(0f, 0.24f, 0f);
        _collider.size = new Vector3(0.2f, 0.48f, 0.31f);
        _collider.sharedMaterial = new PhysicsMaterial("FC_JerryCanMat")
        {
            dynamicFriction = 0.72f,
            staticFriction = 0.85f,
            bounciness = 0.08f
        };

        _rb = gameObject.AddComponent<Rigidbody>();
        _rb.mass = 6.5f;
        _rb.linearDamping = 0.6f;
        _rb.angularDamping = 1.8f;
        // Interpolation smooths the rendered motion, and continuous collision keeps a fast can
        // from passing through thin colliders.
        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        _rb.collisionDetectionMode = CollisionDetectionMode.Continuous;

        // The model must exist before UpdateFuelVisuals runs, since that method returns early
        // while _visuals is null.
        _visuals = JerryCanModelBuilder.Build(gameObject);
        // Seeds the target pose with the spawn pose.
        _netTargetPos = transform.position;
        _netTargetRot = transform.rotation;
        SetupMapIcon();
        UpdateFuelVisuals();
    }

    private void SetupMapIcon()
    {
        // With the option off, _mapCustom stays null and UpdateFuelVisuals skips the hide call.
        if (!ModConfig.ShowFuelOnMap.Value)
        {
            return;
        }

        try
        {
            _mapCustom = gameObject.AddComponent<MapCustom>();
            _mapCustom.autoAdd = true;
            _mapCustom.sprite = RuntimeHelpers.GetFuelMapSprite();
            _mapCustom.color = new Color(1f, 0.28f, 0.18f, 1f);
            _mapCustom.fadeAlpha = 1f;
        }
        catch
        {
            // Map is optional.
        }
    }

    private void OnEnable()
    {
        // The Contains check stops a can from being listed twice if OnEnable runs again.
        if (!AllCans.Contains(this))
        {
            AllCans.Add(this);
        }
    }

    private void OnDisable()
    {
        AllCans.Remove(this);
    }

    private void OnDestroy()
    {
        // Removing an item that is already gone does nothing, so running this after OnDisable is
        // harmless.
        AllCans.Remove(this);
    }

    public void SetPouringVisual(bool pouring)
    {
        float target = pouring ? 1f : 0f;
        // Steps the tilt toward its target by 6 per second of frame time, so going from 0 to 1
        // takes about 1/6 s of repeated calls.
        _pourTiltLerp = Mathf.MoveTowards(_pourTiltLerp, target, Time.deltaTime * 6f);
    }

    public float DrainFuel(float requestedLiters)
    {
        // Zero or negative requests and an empty can transfer nothing and leave the visuals
        // untouched.
        if (requestedLiters <= 0f || RemainingFuel <= 0f)
        {
            return 0f;
        }

        // Returns what was really taken: with 3 L left, asking for 5 returns 3 and leaves 0.
        float transfer = Mathf.Min(RemainingFuel, requestedLiters);
        RemainingFuel = Mathf.Max(0f, RemainingFuel - transfer);
        UpdateFuelVisuals();
        return transfer;
    }

    public void SetFuelDirect(float liters)
    {
        RemainingFuel = Mathf.Clamp(liters, 0f, MaxFuel);
        UpdateFuelVisuals();
    }

    public void PickupLocal()
    {
        int local = RuntimeHelpers.GetLocalPlayerActorId();
        // Keeps the current pose, and the local state is set before the broadcast so both carry
        // the same values.
        ApplyCarrierState(local, -1, transform.position, transform.rotation);
        NetworkSync.BroadcastCanState(CanId, CarrierActorId, StowedInCarId, RemainingFuel, transform.position, transform.rotation);
    }

    public void DropLocal(Vector3 dropPos, Quaternion dropRot, Vector3 inheritVelocity)
    {
        // ApplyCarrierState zeroes a simulated body's velocity, so the inherited velocity is set
        // after it and survives.
        ApplyCarrierState(-1, -1, dropPos, dropRot);
        // Only a non-kinematic body, meaning single player or the master, takes the velocity;
        // other clients follow the master's pose broadcasts.
        if (_rb != null && !_rb.isKinematic)
        {
            _rb.linearVelocity = inheritVelocity;
        }

        NetworkSync.BroadcastCanState(CanId, -1, -1, RemainingFuel, dropPos, dropRot);
    }

    public void StowInCarLocal(FuelCruiserVehicle car)
    {
        if (car == null)
        {
            return;
        }

        // Four trunk slots chosen from the stowed count: even index left (-0.26), odd right
        // (+0.26), indices 0-1 at z -0.58 and 2-3 at -0.82, yawed -10, 8, 26 or 44 degrees; a
        // fifth can wraps back to slot 0.
        int index = car.GetStowedCanCount() % 4;
        float xOffset = index % 2 == 0 ? -0.26f : 0.26f;
        Vector3 localOffset = new Vector3(xOffset, 0.4f, -0.58f - (index / 2) * 0.24f);
        Quaternion localRot = Quaternion.Euler(0f, index * 18f - 10f, 0f);
        ApplyStowedState(car.CarId, localOffset, localRot);
        // Here the position and rotation fields carry the car-local offset; ApplyNetworkState
        // tells the two cases apart by stowedCarId >= 0.
        NetworkSync.BroadcastCanState(CanId, -1, car.CarId, RemainingFuel, localOffset, localRot);
    }

    public void ApplyNetworkState(int carrierActorId, int stowedCarId, float fuel, Vector3 pos, Quaternion rot)
    {
        SetFuelDirect(fuel);
        // A stowed state wins over any carrier id; pos and rot are car-local in that case and
        // world-space otherwise.
        if (stowedCarId >= 0)
        {
            ApplyStowedState(stowedCarId, pos, rot);
            return;
        }

        ApplyCarrierState(carrierActorId, -1, pos, rot);
    }

    private void ApplyCarrierState(int carrierActorId, int stowedCarId, Vector3 pos, Quaternion rot)
    {
        CarrierActorId = carrierActorId;
        StowedInCarId = stowedCarId;
        // Being held by an actor or stowed in a car both make the body kinematic.
        bool carried = carrierActorId > 0 || stowedCarId >= 0;

        if (_rb != null)
        {
            // Non-master multiplayer clients keep even loose cans kinematic and leave the physics
            // to the master.
            _rb.isKinematic = carried || (SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient());
            if (!_rb.isKinematic)
            {
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }
        }

        if (_collider != null)
        {
            // The collider is off only while an actor holds the can; stowed and loose cans keep
            // colliding.
            _collider.enabled = carrierActorId <= 0;
        }

        // Loose cans record the given pose as the interpolation target. Where the body is
        // simulated here they snap to it; non-master clients ease toward it in Update.
        if (carrierActorId <= 0 && stowedCarId < 0)
        {
            if (_rb == null || !_rb.isKinematic)
            {
                transform.SetPositionAndRotation(pos, rot);
            }
            _netTargetPos = pos;
            _netTargetRot = rot;
            _hasNetPose = true;
        }
    }

    private void ApplyStowedState(int carId, Vector3 localOffset, Quaternion localRot)
    {
        CarrierActorId = -1;
        StowedInCarId = carId;
        _stowedLocalOffset = localOffset;
        _stowedLocalRot = localRot;
        if (_rb != null)
        {
            // Kinematic so physics does not move it; Update places it on the car each frame.
            _rb.isKinematic = true;
        }

        if (_collider != null)
        {
            _collider.enabled = true;
        }
    }

    private void Update()
    {
        if (IsCarriedLocally)
        {
            PlayerAvatar local = RuntimeHelpers.GetLocalPlayerAvatar();
            // Drops the can when the local carrier is dead or disabled, or sits in a car; only the
            // yaw is kept, so it is set down upright with zero velocity.
            if (RuntimeHelpers.IsPlayerDeadOrDisabled(local) || FuelCruiserVehicle.LocalSeatedCar != null)
            {
                Vector3 dropPos = transform.position;
                DropLocal(dropPos, Quaternion.Euler(0f, transform.eulerAngles.y, 0f), Vector3.zero);
                return;
            }
        }

        if (CarrierActorId > 0)
        {
            UpdateCarriedPose();
        }
        else if (StowedInCarId >= 0)
        {
            FuelCruiserVehicle car = FuelCruiserVehicle.FindById(StowedInCarId);
            if (car != null)
            {
                Vector3 worldPos = car.transform.TransformPoint(_stowedLocalOffset);
                Quaternion worldRot = car.transform.rotation * _stowedLocalRot;
                transform.SetPositionAndRotation(worldPos, worldRot);
            }
            else
            {
                // If the car can no longer be found, the can becomes loose where it stands, with
                // its rotation reset to identity.
                ApplyCarrierState(-1, -1, transform.position, Quaternion.identity);
            }
        }
        else if (SemiFunc.IsMultiplayer())
        {
            if (SemiFunc.IsMasterClient())
            {
                // The master broadcasts every 0.25 s while the can moves faster than 0.2 m/s (0.04
                // squared), and once more after it slows, so others get the pose where it settles.
                _netSyncTimer += Time.deltaTime;
                if (_netSyncTimer >= 0.25f)
                {
                    _netSyncTimer = 0f;
                    bool moving = _rb != null && _rb.linearVelocity.sqrMagnitude > 0.04f;
                    if (moving || _netSentMoving)
                    {
                        NetworkSync.BroadcastCanState(CanId, -1, -1, RemainingFuel, transform.position, transform.rotation);
                    }
                    _netSentMoving = moving;
                }
            }
            else if (_hasNetPose)
            {
                // A factor of 12 x deltaTime closes about 20% of the gap per frame at 60 fps.
                transform.position = Vector3.Lerp(transform.position, _netTargetPos, Time.deltaTime * 12f);
                transform.rotation = Quaternion.Slerp(transform.rotation, _netTargetRot, Time.deltaTime * 12f);
            }
        }

        // When the can is not in the local player's hand, the pour tilt eases back to zero.
        if (!IsCarriedLocally && _pourTiltLerp > 0f)
        {
            _pourTiltLerp = Mathf.MoveTowards(_pourTiltLerp, 0f, Time.deltaTime * 6f);
        }
    }

    private void UpdateCarriedPose()
    {
        if (IsCarriedLocally)
        {
            Camera cam = SemiFunc.MainCamera();
            if (cam != null)
            {
                // Held 0.72 ahead, 0.26 right and 0.28 below the camera; at full pour it moves
                // another 0.18 forward and 0.14 up and is pitched 58 and rolled -22 degrees.
                Vector3 holdLocal = cam.transform.forward * 0.72f + cam.transform.right * 0.26f - cam.transform.up * 0.28f;
                Vector3 pourOffset = cam.transform.forward * 0.18f + cam.transform.up * 0.14f;
                Vector3 targetPos = cam.transform.position + holdLocal + pourOffset * _pourTiltLerp;
                Quaternion targetRot = Quaternion.LookRotation(cam.transform.forward, Vector3.up) * Quaternion.Euler(58f * _pourTiltLerp, 0f, -22f * _pourTiltLerp);
                // Eased toward the target rather than snapped; with no camera the can stays where
                // it is this frame.
                transform.position = Vector3.Lerp(transform.position, targetPos, Time.deltaTime * 18f);
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Time.deltaTime * 16f);
            }
        }
        else
        {
            PlayerAvatar carrier = RuntimeHelpers.FindPlayerByActorId(CarrierActorId);
            if (carrier != null)
            {
                Transform t = carrier.transform;
                // Another player's can follows that avatar 0.85 up, 0.52 ahead and 0.22 right; if
                // the avatar is not found, the can stays put.
                Vector3 holdPos = t.position + Vector3.up * 0.85f + t.forward * 0.52f + t.right * 0.22f;
                transform.position = Vector3.Lerp(transform.position, holdPos, Time.deltaTime * 14f);
                transform.rotation = Quaternion.Slerp(transform.rotation, t.rotation, Time.deltaTime * 14f);
            }
        }
    }

    private void UpdateFuelVisuals()
    {
        if (_visuals == null)
        {
            return;
        }

        float pct = FuelPercent;
        if (_visuals.FuelStripFill != null)
        {
            // The strip's scale never drops below 0.02, so an empty can still shows a sliver.
            _visuals.FuelStripFill.localScale = new Vector3(1f, Mathf.Max(0.02f, pct), 1f);
        }

        if (_visuals.FuelStripMaterial != null)
        {
            // Blends between the two end colours by fill fraction, with 0.5 giving the midpoint;
            // an empty can uses flat grey with no emission.
            Color fuelColor = IsEmpty
                ? new Color(0.22f, 0.22f, 0.22f)
                : Color.Lerp(new Color(0.95f, 0.25f, 0.1f), new Color(0.22f, 0.96f, 0.35f), pct);
            RuntimeHelpers.SetMaterialColor(_visuals.FuelStripMaterial, fuelColor);
            RuntimeHelpers.SetMaterialEmission(_visuals.FuelStripMaterial, IsEmpty ? Color.black : fuelColor * 1.4f);
        }

        if (_visuals.GlowLight != null)
        {
            _visuals.GlowLight.enabled = !IsEmpty;
            // Glow scales with fill; half full gives 0.25 + 0.5 x 0.4 = 0.45.
            _visuals.GlowLight.intensity = IsEmpty ? 0f : Mathf.Lerp(0.25f, 0.65f, pct);
        }

        // Once empty, the map icon is hidden, and errors from the map component are ignored.
        if (IsEmpty && _mapCustom != null)
        {
            try
            {
                _mapCustom.Hide();
            }
            catch
            {
            }
        }
    }
}

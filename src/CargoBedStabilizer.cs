/*
 * Keeps loose physics items steady in a car's cargo bed and totals what they hold. Initialize
 * stores the car's rigidbody and adds a trigger box. The trigger callbacks gather qualifying
 * PhysGrabObjects into a set. FixedUpdate drops items that are gone or outside the bed bounds and,
 * on the master client or offline, damps and pulls the rest. Update recounts the set every quarter
 * second into the two public totals, and FixedUpdate does nothing until Initialize has run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FuelCruiser;

public class CargoBedStabilizer : MonoBehaviour
{
    private Rigidbody _carRb;
    private readonly HashSet<PhysGrabObject> _insideObjects = new HashSet<PhysGrabObject>();
    private readonly List<PhysGrabObject> _pruneBuffer = new List<PhysGrabObject>();
    private float _statsTimer;

    public int TrackedItemCount { get; private set; }
    public int TrackedDollarValue { get; private set; }

    public void Initialize(Rigidbody carRb)
    {
        _carRb = carRb;
        
        // The box is centered on this object with half-extents of 0.46, 0.21 and 0.29 local units.
        // The pruning bounds in FixedUpdate are looser, so an item poking past the box edge stays
        // tracked.
        BoxCollider box = gameObject.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = Vector3.zero;
        box.size = new Vector3(0.92f, 0.42f, 0.58f);
    }

    private void OnTriggerEnter(Collider other)
    {
        TryTrack(other);
    }

    private void OnTriggerStay(Collider other)
    {
        // Handling Stay as well as Enter lets an item that was pruned, or was kinematic on entry,
        // be picked up again while it still overlaps. The set ignores repeats.
        TryTrack(other);
    }

    private void OnTriggerExit(Collider other)
    {
        if (other == null)
        {
            return;
        }

        PhysGrabObject pgo = other.GetComponentInParent<PhysGrabObject>();
        if (pgo != null)
        {
            _insideObjects.Remove(pgo);
        }
    }

    private void TryTrack(Collider other)
    {
        if (other == null || other.isTrigger)
        {
            return;
        }

        PhysGrabObject pgo = other.GetComponentInParent<PhysGrabObject>();
        if (pgo == null || pgo.dead)
        {
            return;
        }

        // Skip players or enemies passing by or standing inside the hitbox
        if (pgo.GetComponent<PlayerTumble>() != null || pgo.GetComponent<EnemyRigidbody>() != null)
        {
            return;
        }

        if (pgo.rb == null || pgo.rb.isKinematic)
        {
            return;
        }

        _insideObjects.Add(pgo);
    }

    private void FixedUpdate()
    {
        if (_carRb == null)
        {
            return;
        }

        bool doStabilize = ModConfig.EnableTrunkStabilizer.Value;
        bool doFragile = ModConfig.TrunkFragilityProtection.Value;
        bool isMasterOrLocal = !SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient();

        // Removals are collected here and applied after the loop, because changing a HashSet while
        // enumerating it throws.
        _pruneBuffer.Clear();

        foreach (PhysGrabObject pgo in _insideObjects)
        {
            if (pgo == null || pgo.rb == null || pgo.dead)
            {
                _pruneBuffer.Add(pgo);
                continue;
            }

            // Drop items that have left the bed bounds (checked in local coordinates)
            Vector3 localPos = transform.InverseTransformPoint(pgo.transform.position);
            if (Mathf.Abs(localPos.x) > 0.62f || Mathf.Abs(localPos.z) > 0.45f || localPos.y < -0.3f || localPos.y > 0.72f)
            {
                _pruneBuffer.Add(pgo);
                continue;
            }

            // Non-master clients still prune their set so the totals stay current, but only the
            // master or a single-player game moves the items.
            if (!isMasterOrLocal)
            {
                continue;
            }

            // Do not modify if currently held by a player
            if (pgo.grabbed)
            {
                continue;
            }

            if (pgo.rb.isKinematic)
            {
                continue;
            }

            // Buff cargo fragility to stand up to rim/body collisions
            if (doFragile)
            {
                try
                {
                    pgo.OverrideFragility(0.12f);
                }
                catch
                {
                    // Ignore failures of the fragility override
                }
            }

            if (doStabilize)
            {
                // Dampen sliding & rotational bouncing when cargo strikes the bed/rim
                Vector3 carVelAtItem = _carRb.GetPointVelocity(pgo.rb.worldCenterOfMass);
                // Velocity is measured relative to the bed at the item's center of mass, so an
                // item riding along with the turning car has no relative velocity and gets no
                // damping.
                Vector3 relVel = pgo.rb.linearVelocity - carVelAtItem;
                Vector3 lateralVel = new Vector3(relVel.x, 0.0f, relVel.z);

                // Apply strong lateral damping to stop sliding inside bed
                pgo.rb.AddForce(-lateralVel * 9.5f, ForceMode.Acceleration);
                pgo.rb.angularVelocity *= 0.86f;

                // Spring force toward the resting area of the truck bed
                Vector3 restingLocal = new Vector3(
                    Mathf.Clamp(localPos.x, -0.36f, 0.36f),
                    Mathf.Clamp(localPos.y, -0.05f, 0.25f),
                    Mathf.Clamp(localPos.z, -0.22f, 0.22f)
                );

                // For example, an item at local x 0.5 is clamped to 0.36, so the pull covers that
                // 0.14 local offset in world units, times 14.
                Vector3 worldRestingPos = transform.TransformPoint(restingLocal);
                Vector3 diff = worldRestingPos - pgo.transform.position;
                
                // Only allow downward pull so cargo is never lifted upward
                diff.y = Mathf.Min(0f, diff.y);
                
                pgo.rb.AddForce(diff * 14.0f, ForceMode.Acceleration);
            }
        }

        // Prune dropped items
        for (int i = 0; i < _pruneBuffer.Count; i++)
        {
            _insideObjects.Remove(_pruneBuffer[i]);
        }
    }

    private void Update()
    {
        _statsTimer += Time.deltaTime;
        // Totals refresh at most every 0.25 s, and the timer restarts at zero, so time past the
        // threshold is not carried over.
        if (_statsTimer < 0.25f)
        {
            return;
        }
        _statsTimer = 0.0f;

        int validCount = 0;
        int validDollars = 0;

        foreach (PhysGrabObject pgo in _insideObjects)
        {
            if (pgo == null || pgo.dead)
            {
                continue;
            }
            validCount++;
            ValuableObject valuable = pgo.GetComponent<ValuableObject>();
            if (valuable != null)
            {
                validDollars += RuntimeHelpers.GetValuableDollarValue(valuable);
            }
        }

        TrackedItemCount = validCount;
        TrackedDollarValue = validDollars;
    }
}

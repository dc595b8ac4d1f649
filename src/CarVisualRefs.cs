/*
 * Holds the scene objects a car's visuals are built from: transforms for seats, camera, steering,
 * wheels and fuel cap, plus lights, materials and particle systems. They are plain public fields
 * with no behaviour of their own.
 */
using UnityEngine;

namespace FuelCruiser;

public class CarVisualRefs
{
    public Transform VisualRoot;
    public Transform DriverSeatAnchor;
    public Transform PassengerSeatAnchor;
    public Transform FirstPersonCamAnchor;

    /// <summary>
    /// Arrays are created at fixed sizes, two steering pivots and four wheel meshes, so each slot
    /// stays null until something assigns it.
    /// </summary>
    public Transform[] FrontSteerPivots = new Transform[2];
    public Transform[] WheelSpinMeshes = new Transform[4];

    public Transform SteeringWheelTransform;
    public Transform FuelCapTransform;

    public Transform CargoBedCenter;

    // Lighting & hazard lights
    public Light[] Headlights = new Light[2];
    public Material HeadlightLensMaterial;
    public Material TaillightMaterial;
    public Material ReverseLightMaterial;
    public Light RoofBeaconLight;
    public Transform RoofBeaconSpinner;
    public Material RoofBeaconMaterial;

    // HUD Dashboard Gauge
    public Material[] DashFuelSegments = new Material[8];

    // Fuel logic & Visual effects
    public Material FuelCapRingMaterial;

    // VFX Particles
    public Transform ExhaustTip;
    public ParticleSystem ExhaustParticles;
    public ParticleSystem RefuelParticles;
    public ParticleSystem ImpactSparkParticles;
}

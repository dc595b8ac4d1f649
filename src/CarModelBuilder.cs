/*
 * Builds a small pickup-style car out of Unity primitive cubes and cylinders under a new
 * "CarVisual" child of the given root. It returns a CarVisualRefs holding the transforms, lights,
 * materials and particle systems that other code can animate. Build resolves the paint colour from
 * the theme and seed, creates the materials, and then places every visible piece through Part. It
 * also adds empty anchor objects, lights and three particle systems, which start stopped, with the
 * headlights disabled and the beacon light at zero intensity. Each call adds another CarVisual
 * hierarchy and removes nothing, so calling it twice on one root leaves two bodies.
 */
using UnityEngine;

namespace FuelCruiser
{
    public static class CarModelBuilder
    {
        /// <summary>
        /// Fills refs while building, and the returned object is the only handle to the created
        /// pieces. The fixed-size arrays on refs are written by index: DashFuelSegments at 0–7,
        /// Headlights and FrontSteerPivots at 0–1, and WheelSpinMeshes at 0–3. CarVisualRefs must
        /// therefore already provide arrays at least that long, or these writes throw. All
        /// positions are local to CarVisual, with +z as the front (bumpers at about ±1.05) and x as
        /// left/right.
        /// </summary>
        public static CarVisualRefs Build(GameObject root, PaintTheme theme, int colorSeed)
        {
            CarVisualRefs refs = new CarVisualRefs();
            Color paint = RuntimeHelpers.ResolvePaintColor(theme, colorSeed);
            // Multiplying a Color scales alpha too, so the alpha is reset afterwards. For example,
            // paint (1, 0.5, 0.2, 1) gives (0.72, 0.36, 0.144, 0.72) and then alpha becomes 1
            // again, leaving an opaque trim 28% darker than the paint.
            Color trim = paint * 0.72f;
            trim.a = 1f;

            Material paintMat = RuntimeHelpers.CreateMaterial(paint, 0.35f, 0.55f, null, RuntimeHelpers.GetPaintGrainTexture());
            Material trimMat = RuntimeHelpers.CreateMaterial(trim, 0.3f, 0.45f);
            Material steel = RuntimeHelpers.CreateMaterial(new Color(0.14f, 0.15f, 0.17f), 0.72f, 0.42f);
            Material chrome = RuntimeHelpers.CreateMaterial(new Color(0.75f, 0.78f, 0.82f), 0.88f, 0.78f);
            Material tire = RuntimeHelpers.CreateMaterial(new Color(0.09f, 0.09f, 0.1f), 0.05f, 0.18f);
            Material leather = RuntimeHelpers.CreateMaterial(new Color(0.24f, 0.18f, 0.15f), 0.08f, 0.25f);
            Material dash = RuntimeHelpers.CreateMaterial(new Color(0.11f, 0.12f, 0.13f), 0.2f, 0.35f);
            Material cargoMat = RuntimeHelpers.CreateMaterial(Color.white, 0.65f, 0.42f, null, RuntimeHelpers.GetDiamondPlateTexture());
            Material hazardMat = RuntimeHelpers.CreateMaterial(Color.white, 0.25f, 0.45f, null, RuntimeHelpers.GetHazardStripeTexture());
            Material glass = RuntimeHelpers.CreateMaterial(new Color(0.42f, 0.65f, 0.74f, 0.34f), 0.1f, 0.92f, null, null, true);

            // The materials that other code may restyle at runtime are stored on refs. Part
            // assigns them through sharedMaterial, so a change to one of these reaches every piece
            // built with it, for example both headlight lenses or both taillights.
            refs.HeadlightLensMaterial = RuntimeHelpers.CreateMaterial(new Color(0.95f, 0.92f, 0.76f), 0.1f, 0.85f, Color.black);
            refs.TaillightMaterial = RuntimeHelpers.CreateMaterial(new Color(0.55f, 0.07f, 0.06f), 0.1f, 0.75f, new Color(0.25f, 0.02f, 0.02f));
            refs.ReverseLightMaterial = RuntimeHelpers.CreateMaterial(new Color(0.75f, 0.78f, 0.8f), 0.1f, 0.8f, Color.black);
            refs.RoofBeaconMaterial = RuntimeHelpers.CreateMaterial(new Color(0.95f, 0.56f, 0.08f), 0.1f, 0.85f, new Color(0.25f, 0.12f, 0.01f));
            refs.FuelCapRingMaterial = RuntimeHelpers.CreateMaterial(new Color(0.95f, 0.65f, 0.1f), 0.2f, 0.75f, new Color(0.95f, 0.55f, 0.05f));

            GameObject visualRoot = new GameObject("CarVisual");
            // worldPositionStays false makes the visual root take the root's transform, so every
            // local coordinate below is measured from the car root.
            visualRoot.transform.SetParent(root.transform, false);
            refs.VisualRoot = visualRoot.transform;

            Part(PrimitiveType.Cube, "ChassisUnderbody", visualRoot.transform, new Vector3(0f, 0.26f, 0f), Vector3.zero, new Vector3(1.04f, 0.14f, 1.96f), steel);
            Part(PrimitiveType.Cube, "LowerSideSkirtL", visualRoot.transform, new Vector3(-0.56f, 0.33f, 0.02f), Vector3.zero, new Vector3(0.08f, 0.16f, 1.65f), trimMat);
            Part(PrimitiveType.Cube, "LowerSideSkirtR", visualRoot.transform, new Vector3(0.56f, 0.33f, 0.02f), Vector3.zero, new Vector3(0.08f, 0.16f, 1.65f), trimMat);

            Part(PrimitiveType.Cube, "HoodBase", visualRoot.transform, new Vector3(0f, 0.48f, 0.66f), new Vector3(5f, 0f, 0f), new Vector3(1.06f, 0.26f, 0.68f), paintMat);
            Part(PrimitiveType.Cube, "HoodScoop", visualRoot.transform, new Vector3(0f, 0.63f, 0.63f), new Vector3(4.0f, 0f, 0f), new Vector3(0.42f, 0.06f, 0.38f), steel);
            Part(PrimitiveType.Cube, "FrontGrille", visualRoot.transform, new Vector3(0f, 0.43f, 1.005f), Vector3.zero, new Vector3(0.68f, 0.18f, 0.04f), steel);
            // Three chrome slats centred on the grille: index −1, 0 and 1 give y 0.382, 0.43 and
            // 0.478, and each sits at z 1.028, just in front of the grille face at 1.005.
            for (int index = -1; index <= 1; index++)
            {
                Part(PrimitiveType.Cube, "GrilleSlat_" + index, visualRoot.transform, new Vector3(0f, 0.43f + (index * 0.048f), 1.028f), Vector3.zero, new Vector3(0.62f, 0.018f, 0.02f), chrome);
            }

            Part(PrimitiveType.Cube, "FrontBumper", visualRoot.transform, new Vector3(0f, 0.29f, 1.05f), Vector3.zero, new Vector3(1.16f, 0.13f, 0.14f), steel);
            Part(PrimitiveType.Cube, "FrontBumperHazard", visualRoot.transform, new Vector3(0f, 0.29f, 1.125f), Vector3.zero, new Vector3(1.08f, 0.075f, 0.015f), hazardMat);
            Part(PrimitiveType.Cube, "BullBarL", visualRoot.transform, new Vector3(-0.34f, 0.44f, 1.055f), Vector3.zero, new Vector3(0.045f, 0.26f, 0.045f), steel);
            Part(PrimitiveType.Cube, "BullBarR", visualRoot.transform, new Vector3(0.34f, 0.44f, 1.055f), Vector3.zero, new Vector3(0.045f, 0.26f, 0.045f), steel);
            Part(PrimitiveType.Cube, "BullBarTop", visualRoot.transform, new Vector3(0f, 0.56f, 1.055f), Vector3.zero, new Vector3(0.72f, 0.04f, 0.045f), steel);

            Part(PrimitiveType.Cube, "RearBumper", visualRoot.transform, new Vector3(0f, 0.29f, -1.04f), Vector3.zero, new Vector3(1.14f, 0.12f, 0.12f), steel);
            Part(PrimitiveType.Cube, "RearBumperHazard", visualRoot.transform, new Vector3(0f, 0.29f, -1.105f), Vector3.zero, new Vector3(1.04f, 0.065f, 0.015f), hazardMat);

            // The two x values and two z values combine into four fenders, one over each wheel.
            // The z values 0.65 and −0.62 match the wheel pivot rows further down.
            float[] fenderX = { -0.57f, 0.57f };
            float[] fenderZ = { 0.65f, -0.62f };
            for (int sideIndex = 0; sideIndex < 2; sideIndex++)
            {
                for (int zIndex = 0; zIndex < 2; zIndex++)
                {
                    Part(PrimitiveType.Cube, "Fender_" + sideIndex + "_" + zIndex, visualRoot.transform, new Vector3(fenderX[sideIndex], 0.47f, fenderZ[zIndex]), Vector3.zero, new Vector3(0.11f, 0.06f, 0.46f), steel);
                }
            }

            Part(PrimitiveType.Cube, "CabinDoorL", visualRoot.transform, new Vector3(-0.54f, 0.48f, -0.02f), Vector3.zero, new Vector3(0.07f, 0.34f, 0.72f), paintMat);
            Part(PrimitiveType.Cube, "CabinDoorR", visualRoot.transform, new Vector3(0.54f, 0.48f, -0.02f), Vector3.zero, new Vector3(0.07f, 0.34f, 0.72f), paintMat);
            Part(PrimitiveType.Cube, "CabinRearBulkhead", visualRoot.transform, new Vector3(0f, 0.6f, -0.36f), Vector3.zero, new Vector3(1.04f, 0.56f, 0.08f), paintMat);

            // The A-pillars share the windshield's −24° pitch and z of 0.26, so they frame the
            // glass. Changing one of these tilts without the others opens a gap.
            Part(PrimitiveType.Cube, "APillarL", visualRoot.transform, new Vector3(-0.48f, 0.85f, 0.26f), new Vector3(-24f, 0f, 0f), new Vector3(0.055f, 0.56f, 0.055f), steel);
            Part(PrimitiveType.Cube, "APillarR", visualRoot.transform, new Vector3(0.48f, 0.85f, 0.26f), new Vector3(-24f, 0f, 0f), new Vector3(0.055f, 0.56f, 0.055f), steel);
            Part(PrimitiveType.Cube, "BPillarL", visualRoot.transform, new Vector3(-0.48f, 0.86f, -0.34f), Vector3.zero, new Vector3(0.06f, 0.52f, 0.06f), steel);
            Part(PrimitiveType.Cube, "BPillarR", visualRoot.transform, new Vector3(0.48f, 0.86f, -0.34f), Vector3.zero, new Vector3(0.06f, 0.52f, 0.06f), steel);
            Part(PrimitiveType.Cube, "Windshield", visualRoot.transform, new Vector3(0f, 0.84f, 0.26f), new Vector3(-24f, 0f, 0f), new Vector3(0.9f, 0.44f, 0.025f), glass);
            Part(PrimitiveType.Cube, "MirrorL", visualRoot.transform, new Vector3(-0.62f, 0.66f, 0.29f), Vector3.zero, new Vector3(0.11f, 0.07f, 0.05f), steel);
            Part(PrimitiveType.Cube, "MirrorR", visualRoot.transform, new Vector3(0.62f, 0.66f, 0.29f), Vector3.zero, new Vector3(0.11f, 0.07f, 0.05f), steel);
            Part(PrimitiveType.Cube, "RoofCap", visualRoot.transform, new Vector3(0f, 1.11f, -0.1f), Vector3.zero, new Vector3(1.02f, 0.065f, 0.62f), paintMat);
            Part(PrimitiveType.Cube, "RoofRackRailL", visualRoot.transform, new Vector3(-0.44f, 1.165f, -0.1f), Vector3.zero, new Vector3(0.035f, 0.045f, 0.56f), steel);
            Part(PrimitiveType.Cube, "RoofRackRailR", visualRoot.transform, new Vector3(0.44f, 1.165f, -0.1f), Vector3.zero, new Vector3(0.035f, 0.045f, 0.56f), steel);

            Part(PrimitiveType.Cylinder, "BeaconBase", visualRoot.transform, new Vector3(0f, 1.16f, -0.1f), Vector3.zero, new Vector3(0.14f, 0.025f, 0.14f), steel);
            // Only the dome is exposed as the spinner, so rotating refs.RoofBeaconSpinner turns
            // the dome while the base stays fixed.
            GameObject beacon = Part(PrimitiveType.Cylinder, "BeaconDome", visualRoot.transform, new Vector3(0f, 1.215f, -0.1f), Vector3.zero, new Vector3(0.11f, 0.045f, 0.11f), refs.RoofBeaconMaterial);
            refs.RoofBeaconSpinner = beacon.transform;
            GameObject beaconLight = new GameObject("RoofBeaconLight");
            beaconLight.transform.SetParent(visualRoot.transform, false);
            beaconLight.transform.localPosition = new Vector3(0f, 1.28f, -0.1f);
            Light beaconLightComponent = beaconLight.AddComponent<Light>();
            beaconLightComponent.type = LightType.Point;
            beaconLightComponent.color = new Color(1f, 0.58f, 0.08f);
            beaconLightComponent.range = 4.2f;
            // The beacon light starts at zero intensity, so it gives no light until its intensity
            // is raised through refs.RoofBeaconLight.
            beaconLightComponent.intensity = 0f;
            beaconLightComponent.shadows = LightShadows.None;
            refs.RoofBeaconLight = beaconLightComponent;

            Part(PrimitiveType.Cube, "CargoFloor", visualRoot.transform, new Vector3(0f, 0.365f, -0.7f), Vector3.zero, new Vector3(0.98f, 0.05f, 0.62f), cargoMat);
            Part(PrimitiveType.Cube, "CargoWallL", visualRoot.transform, new Vector3(-0.52f, 0.52f, -0.7f), Vector3.zero, new Vector3(0.08f, 0.34f, 0.64f), paintMat);
            Part(PrimitiveType.Cube, "CargoWallR", visualRoot.transform, new Vector3(0.52f, 0.52f, -0.7f), Vector3.zero, new Vector3(0.08f, 0.34f, 0.64f), paintMat);
            Part(PrimitiveType.Cube, "CargoTailgate", visualRoot.transform, new Vector3(0f, 0.49f, -1f), Vector3.zero, new Vector3(1.04f, 0.28f, 0.06f), paintMat);
            Part(PrimitiveType.Cube, "CargoRailL", visualRoot.transform, new Vector3(-0.52f, 0.72f, -0.7f), Vector3.zero, new Vector3(0.04f, 0.04f, 0.62f), steel);
            Part(PrimitiveType.Cube, "CargoRailR", visualRoot.transform, new Vector3(0.52f, 0.72f, -0.7f), Vector3.zero, new Vector3(0.04f, 0.04f, 0.62f), steel);

            // An empty marker at the middle of the cargo bed. The floor's top surface is at 0.365
            // + 0.05/2 = 0.39, so the marker at 0.55 sits 0.16 above it.
            GameObject cargoCenter = new GameObject("CargoBedCenter");
            cargoCenter.transform.SetParent(visualRoot.transform, false);
            cargoCenter.transform.localPosition = new Vector3(0f, 0.55f, -0.7f);
            refs.CargoBedCenter = cargoCenter.transform;

            Part(PrimitiveType.Cube, "Dashboard", visualRoot.transform, new Vector3(0f, 0.59f, 0.29f), new Vector3(12f, 0f, 0f), new Vector3(0.96f, 0.16f, 0.22f), dash);
            Part(PrimitiveType.Cylinder, "SteeringColumn", visualRoot.transform, new Vector3(-0.24f, 0.63f, 0.22f), new Vector3(68f, 0f, 0f), new Vector3(0.045f, 0.13f, 0.045f), steel);
            // The wheel parts hang under this empty root rather than under visualRoot, so rotating
            // refs.SteeringWheelTransform turns the hub, spokes and rim together. The 22° pitch
            // tilts the whole wheel toward the driver.
            GameObject steeringRoot = new GameObject("SteeringWheelRoot");
            steeringRoot.transform.SetParent(visualRoot.transform, false);
            steeringRoot.transform.localPosition = new Vector3(-0.24f, 0.68f, 0.14f);
            steeringRoot.transform.localEulerAngles = new Vector3(22f, 0f, 0f);
            refs.SteeringWheelTransform = steeringRoot.transform;
            Part(PrimitiveType.Cylinder, "SteeringHub", steeringRoot.transform, Vector3.zero, new Vector3(90f, 0f, 0f), new Vector3(0.08f, 0.025f, 0.08f), steel);
            Part(PrimitiveType.Cube, "SteeringSpokeH", steeringRoot.transform, Vector3.zero, Vector3.zero, new Vector3(0.24f, 0.028f, 0.022f), steel);
            Part(PrimitiveType.Cube, "SteeringSpokeV", steeringRoot.transform, new Vector3(0f, -0.055f, 0f), Vector3.zero, new Vector3(0.028f, 0.11f, 0.022f), steel);
            // The rim is made of eight short cubes on a circle of radius 0.125, each rolled about
            // z by its own angle so its long y axis lies along the circle. For example, rimIndex 2
            // gives 90°, a position of (0, 0.125, 0) and a horizontal segment across the top of
            // the rim.
            for (int rimIndex = 0; rimIndex < 8; rimIndex++)
            {
                float angle = rimIndex * 45f * Mathf.Deg2Rad;
                Vector3 rimPos = new Vector3(Mathf.Cos(angle) * 0.125f, Mathf.Sin(angle) * 0.125f, 0f);
                Part(PrimitiveType.Cube, "WheelRim_" + rimIndex, steeringRoot.transform, rimPos, new Vector3(0f, 0f, rimIndex * 45f), new Vector3(0.026f, 0.105f, 0.026f), tire);
            }

            Part(PrimitiveType.Cube, "DashGaugeBezel", visualRoot.transform, new Vector3(0.12f, 0.66f, 0.2f), new Vector3(-20f, 0f, 0f), new Vector3(0.32f, 0.075f, 0.03f), steel);
            // There is one CreateMaterial call per segment, and each result is stored in its own
            // DashFuelSegments slot. The gauge code can therefore recolour LEDs one at a time
            // instead of through a single shared material.
            for (int segment = 0; segment < 8; segment++)
            {
                Material ledMat = RuntimeHelpers.CreateMaterial(Color.green, 0.05f, 0.8f, Color.green * 1.4f);
                refs.DashFuelSegments[segment] = ledMat;
                // The x positions are centred on the bezel's 0.12 at a spacing of 0.034. Segment 0
                // gives (−3.5 × 0.034) + 0.12 = 0.001 and segment 7 gives 0.239, so all eight fit
                // inside the 0.32-wide bezel, which spans −0.04 to 0.28.
                float x = ((segment - 3.5f) * 0.034f) + 0.12f;
                Part(PrimitiveType.Cube, "FuelLed_" + segment, visualRoot.transform, new Vector3(x, 0.665f, 0.184f), new Vector3(-20f, 0f, 0f), new Vector3(0.024f, 0.042f, 0.012f), ledMat);
            }

            Part(PrimitiveType.Cube, "DriverSeatBase", visualRoot.transform, new Vector3(-0.24f, 0.37f, -0.06f), Vector3.zero, new Vector3(0.38f, 0.08f, 0.36f), leather);
            Part(PrimitiveType.Cube, "DriverSeatBack", visualRoot.transform, new Vector3(-0.24f, 0.56f, -0.23f), new Vector3(-8f, 0f, 0f), new Vector3(0.36f, 0.34f, 0.07f), leather);
            Part(PrimitiveType.Cube, "PassengerSeatBase", visualRoot.transform, new Vector3(0.24f, 0.37f, -0.06f), Vector3.zero, new Vector3(0.38f, 0.08f, 0.36f), leather);
            Part(PrimitiveType.Cube, "PassengerSeatBack", visualRoot.transform, new Vector3(0.24f, 0.56f, -0.23f), new Vector3(-8f, 0f, 0f), new Vector3(0.36f, 0.34f, 0.07f), leather);

            // The seat and camera anchors are empty transforms with no mesh. They mark positions
            // just above each seat cushion (cushion top 0.37 + 0.04 = 0.41, anchor at 0.42) and a
            // first-person eye point above the driver's seat.
            GameObject driverSeatAnchor = new GameObject("DriverSeatAnchor");
            driverSeatAnchor.transform.SetParent(visualRoot.transform, false);
            driverSeatAnchor.transform.localPosition = new Vector3(-0.24f, 0.42f, -0.04f);
            refs.DriverSeatAnchor = driverSeatAnchor.transform;

            GameObject passengerSeatAnchor = new GameObject("PassengerSeatAnchor");
            passengerSeatAnchor.transform.SetParent(visualRoot.transform, false);
            passengerSeatAnchor.transform.localPosition = new Vector3(0.24f, 0.42f, -0.04f);
            refs.PassengerSeatAnchor = passengerSeatAnchor.transform;

            GameObject firstPersonAnchor = new GameObject("FirstPersonCamAnchor");
            firstPersonAnchor.transform.SetParent(visualRoot.transform, false);
            firstPersonAnchor.transform.localPosition = new Vector3(-0.22f, 0.9f, -0.03f);
            refs.FirstPersonCamAnchor = firstPersonAnchor.transform;

            // The filler port is an empty root on the left flank. The ring, plug and refuel
            // particles are parented to it, so moving refs.FuelCapTransform carries all three.
            GameObject fuelCapRoot = new GameObject("FuelFillerPort");
            fuelCapRoot.transform.SetParent(visualRoot.transform, false);
            fuelCapRoot.transform.localPosition = new Vector3(-0.565f, 0.56f, -0.52f);
            refs.FuelCapTransform = fuelCapRoot.transform;
            // Rolling the cylinders 90° about z turns their axis along x, so the cap faces outward
            // from the left side. The plug's −0.015 x offset pushes it slightly out past the ring.
            Part(PrimitiveType.Cylinder, "FuelCapRing", fuelCapRoot.transform, Vector3.zero, new Vector3(0f, 0f, 90f), new Vector3(0.11f, 0.018f, 0.11f), refs.FuelCapRingMaterial);
            Part(PrimitiveType.Cylinder, "FuelCapPlug", fuelCapRoot.transform, new Vector3(-0.015f, 0f, 0f), new Vector3(0f, 0f, 90f), new Vector3(0.07f, 0.016f, 0.07f), steel);

            float[] headlightX = { -0.39f, 0.39f };
            // A single loop over both sides builds the front lamps, spot lights, taillights and
            // reverse lights. Index 0 is the left side at x −0.39 and index 1 is the right side at
            // +0.39.
            for (int headlightIndex = 0; headlightIndex < 2; headlightIndex++)
            {
                Part(PrimitiveType.Cube, "HeadlightBezel_" + headlightIndex, visualRoot.transform, new Vector3(headlightX[headlightIndex], 0.46f, 1f), Vector3.zero, new Vector3(0.19f, 0.12f, 0.05f), steel);
                Part(PrimitiveType.Cube, "HeadlightLens_" + headlightIndex, visualRoot.transform, new Vector3(headlightX[headlightIndex], 0.46f, 1.028f), Vector3.zero, new Vector3(0.15f, 0.085f, 0.016f), refs.HeadlightLensMaterial);

                GameObject spot = new GameObject("HeadlightSpot_" + headlightIndex);
                spot.transform.SetParent(visualRoot.transform, false);
                spot.transform.localPosition = new Vector3(headlightX[headlightIndex], 0.48f, 1.08f);
                // The 6° pitch aims each beam slightly downward. The ±3° yaw turns each beam
                // outward: −3° on the left lamp swings it toward −x and +3° on the right lamp
                // toward +x.
                spot.transform.localEulerAngles = new Vector3(6f, headlightIndex == 0 ? -3f : 3f, 0f);
                Light spotLight = spot.AddComponent<Light>();
                spotLight.type = LightType.Spot;
                spotLight.color = new Color(1f, 0.94f, 0.78f);
                spotLight.range = 24f;
                spotLight.spotAngle = 62f;
                spotLight.intensity = 3.2f;
                spotLight.shadows = LightShadows.None;
                // The headlights are created switched off, so they stay dark until something
                // enables the entries in refs.Headlights.
                spotLight.enabled = false;
                refs.Headlights[headlightIndex] = spotLight;

                Part(PrimitiveType.Cube, "Taillight_" + headlightIndex, visualRoot.transform, new Vector3(headlightX[headlightIndex], 0.48f, -1.035f), Vector3.zero, new Vector3(0.18f, 0.09f, 0.025f), refs.TaillightMaterial);
                // The reverse lights sit closer to the centre, at 0.65 × ±0.39 = ±0.2535, and
                // lower than the taillights at the same rear face.
                Part(PrimitiveType.Cube, "ReverseLight_" + headlightIndex, visualRoot.transform, new Vector3(headlightX[headlightIndex] * 0.65f, 0.4f, -1.035f), Vector3.zero, new Vector3(0.08f, 0.05f, 0.022f), refs.ReverseLightMaterial);
            }

            Part(PrimitiveType.Cylinder, "ExhaustPipe", visualRoot.transform, new Vector3(0.32f, 0.2f, -1.06f), new Vector3(90f, 0f, 0f), new Vector3(0.07f, 0.14f, 0.07f), chrome);
            GameObject exhaustTip = new GameObject("ExhaustTip");
            exhaustTip.transform.SetParent(visualRoot.transform, false);
            exhaustTip.transform.localPosition = new Vector3(0.32f, 0.2f, -1.2f);
            // The tip is turned 180° about y so its forward axis points out the back of the car.
            // The exhaust particle system's cone, parented here, therefore emits rearward.
            exhaustTip.transform.localEulerAngles = new Vector3(0f, 180f, 0f);
            refs.ExhaustTip = exhaustTip.transform;
            refs.ExhaustParticles = CreateExhaustParticles(exhaustTip.transform);
            refs.RefuelParticles = CreateRefuelParticles(fuelCapRoot.transform);
            refs.ImpactSparkParticles = CreateImpactParticles(visualRoot.transform);

            Vector3[] wheelPivots =
            {
                new Vector3(-0.56f, 0.22f, 0.65f),
                new Vector3(0.56f, 0.22f, 0.65f),
                new Vector3(-0.56f, 0.22f, -0.62f),
                new Vector3(0.56f, 0.22f, -0.62f)
            };

            // Each wheel has two levels, pivot then spin, so steering and rolling can be applied
            // separately. Steering turns the front pivots in FrontSteerPivots, and rolling turns
            // the WheelSpinMeshes child of each pivot. Only indices 0 and 1, the z 0.65 front
            // pair, are stored as steer pivots.
            for (int wheelIndex = 0; wheelIndex < 4; wheelIndex++)
            {
                GameObject pivot = new GameObject("WheelPivot_" + wheelIndex);
                pivot.transform.SetParent(visualRoot.transform, false);
                pivot.transform.localPosition = wheelPivots[wheelIndex];
                if (wheelIndex < 2)
                {
                    refs.FrontSteerPivots[wheelIndex] = pivot.transform;
                }

                GameObject spin = new GameObject("WheelSpin_" + wheelIndex);
                spin.transform.SetParent(pivot.transform, false);
                refs.WheelSpinMeshes[wheelIndex] = spin.transform;

                // The primitive cylinder is 1 wide and 2 tall along y. Rolled 90° about z, it
                // becomes an axle-aligned tyre 0.42 across and 0.17 thick. With the pivot at y
                // 0.22, the tyre's bottom lands at 0.22 − 0.21 = 0.01.
                Part(PrimitiveType.Cylinder, "Tire", spin.transform, Vector3.zero, new Vector3(0f, 0f, 90f), new Vector3(0.42f, 0.085f, 0.42f), tire);
                Part(PrimitiveType.Cylinder, "Rim", spin.transform, Vector3.zero, new Vector3(0f, 0f, 90f), new Vector3(0.25f, 0.092f, 0.25f), chrome);
                // The two thin cubes cross at right angles in the wheel plane, one tall in y and
                // one long in z, to show spokes that turn visibly with the spin transform.
                Part(PrimitiveType.Cube, "SpokeA", spin.transform, Vector3.zero, Vector3.zero, new Vector3(0.195f, 0.21f, 0.045f), steel);
                Part(PrimitiveType.Cube, "SpokeB", spin.transform, Vector3.zero, Vector3.zero, new Vector3(0.195f, 0.045f, 0.21f), steel);
            }

            return refs;
        }

        /// <summary>
        /// This is the single helper that creates, names, parents and places each primitive.
        /// Parenting with worldPositionStays false means pos, euler and scale are taken as local to
        /// parent. Every piece built here goes through this method, so its collider removal and
        /// shared material assignment apply to the whole model.
        /// </summary>
        private static GameObject Part(PrimitiveType type, string name, Transform parent, Vector3 pos, Vector3 euler, Vector3 scale, Material mat)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = pos;
            part.transform.localEulerAngles = euler;
            part.transform.localScale = scale;
            Collider collider = part.GetComponent<Collider>();
            if (collider != null)
            {
                // The primitive's built-in collider is destroyed so the visual pieces add no
                // collision geometry. Object.Destroy is deferred until the end of the current
                // frame, so the colliders still exist briefly after Build returns.
                Object.Destroy(collider);
            }
            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer != null)
            {
                // sharedMaterial assigns the given material without making a per-renderer copy.
                // Pieces given the same Material object therefore stay linked when it is later
                // changed.
                renderer.sharedMaterial = mat;
            }
            return part;
        }

        /// <summary>
        /// Exhaust smoke is emitted from the rear-facing tip. Its rateOverTime is zero, so even a
        /// playing system emits nothing until the emission rate is raised or particles are emitted
        /// directly.
        /// </summary>
        private static ParticleSystem CreateExhaustParticles(Transform parent)
        {
            GameObject go = new GameObject("ExhaustSmoke");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.85f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
            main.startColor = new Color(0.26f, 0.26f, 0.28f, 0.65f);
            // The negative gravity modifier makes smoke drift upward. World simulation space
            // leaves released puffs behind as the car moves instead of dragging them along.
            main.gravityModifier = -0.18f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 14f;
            shape.radius = 0.03f;
            ps.GetComponent<ParticleSystemRenderer>().material = RuntimeHelpers.CreateMaterial(new Color(0.32f, 0.32f, 0.34f, 0.65f), 0f, 0f, null, null, true);
            // The system is stopped and cleared, including any children, right after setup, so it
            // starts idle and empty whatever state AddComponent left it in.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return ps;
        }

        /// <summary>
        /// Refuel sparks are parented to the filler port and offset 0.08 further out on −x from the
        /// cap. They have a nonzero rate of 18 per second, so a Play call alone produces a steady
        /// stream that falls under positive gravity.
        /// </summary>
        private static ParticleSystem CreateRefuelParticles(Transform parent)
        {
            GameObject go = new GameObject("RefuelSparks");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(-0.08f, 0.04f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.07f);
            main.startColor = new Color(0.96f, 0.74f, 0.14f, 0.9f);
            // Positive gravity pulls the sparks down, unlike the rising exhaust. maxParticles 40
            // caps the stream: at 18 per second with lifetimes up to 0.5 s, roughly nine are alive
            // at once, well below the cap.
            main.gravityModifier = 0.65f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;
            var emission = ps.emission;
            emission.rateOverTime = 18f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;
            ps.GetComponent<ParticleSystemRenderer>().material = RuntimeHelpers.CreateMaterial(new Color(0.98f, 0.76f, 0.15f), 0f, 0.5f, new Color(0.9f, 0.55f, 0.05f));
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return ps;
        }

        /// <summary>
        /// Impact sparks are a one-shot, non-looping system placed at the front bumper (z 1.08).
        /// The rate over time is zero and no bursts are set here, so Play alone emits nothing and
        /// sparks come only from direct Emit calls or later emission settings.
        /// </summary>
        private static ParticleSystem CreateImpactParticles(Transform parent)
        {
            GameObject go = new GameObject("ImpactSparks");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.42f, 1.08f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            // duration is set while the system is still unplayed and before the Stop call. With
            // loop false, a 0.35 s cycle ends on its own after each Play.
            main.duration = 0.35f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.55f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 6.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = new Color(1f, 0.72f, 0.18f, 1f);
            main.gravityModifier = 0.9f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 45;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.25f;
            // The emissive colour is doubled past 1 so the sparks read as glowing beside the tint
            // colour.
            ps.GetComponent<ParticleSystemRenderer>().material = RuntimeHelpers.CreateMaterial(new Color(1f, 0.78f, 0.2f), 0f, 0.5f, new Color(1f, 0.65f, 0.1f) * 2f);
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return ps;
        }
    }
}

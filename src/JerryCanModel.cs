/*
 * Builds the visual of a jerry can out of Unity primitive shapes under a new "Visual" child of the
 * given root, and hands back the pieces a caller needs to drive it: the fuel gauge pivot, the
 * gauge's emissive material and a point light. Build creates its materials first, then places each
 * part through CreatePart, or through CreateNoCol when the part's collider should be removed
 * entirely; the body, shoulder and base rim keep their collider but disabled. Every position and
 * scale is local to Visual, so the whole model follows the root's transform.
 */
using UnityEngine;

namespace FuelCruiser
{
    public class JerryCanVisualRefs
    {
        /// <summary>
        /// This is the pivot transform above the green fill, not the fill cube itself; scaling it
        /// on Y grows or shrinks the gauge from its bottom edge.
        /// </summary>
        public Transform FuelStripFill;
        /// <summary>
        /// The same material instance that is assigned to the fill, so changing its color or
        /// emission through this reference changes the gauge.
        /// </summary>
        public Material FuelStripMaterial;
        public Light GlowLight;
    }

    public static class JerryCanModelBuilder
    {
        public static JerryCanVisualRefs Build(GameObject root)
        {
            var result = new JerryCanVisualRefs();
            Material caution = RuntimeHelpers.CreateMaterial(new Color(1f, 1f, 1f), 0.35f, 0.5f,
                null, RuntimeHelpers.GetJerryCanSideTexture());
            Material stripRed = RuntimeHelpers.CreateMaterial(new Color(0.78f, 0.12f, 0.10f), 0.35f, 0.48f);
            Material darkPlate = RuntimeHelpers.CreateMaterial(new Color(0.14f, 0.14f, 0.16f), 0.70f, 0.45f);
            Material brass = RuntimeHelpers.CreateMaterial(new Color(0.82f, 0.66f, 0.22f), 0.75f, 0.65f);
            // Emission is the green tint scaled by 1.4, giving about (0.21, 1.05, 0.35), which
            // pushes the green channel above 1.
            Material fuelGreen = RuntimeHelpers.CreateMaterial(
                new Color(0.25f, 0.95f, 0.35f), 0.10f, 0.80f,
                emission: new Color(0.15f, 0.75f, 0.25f) * 1.4f);

            var visual = new GameObject("Visual");
            visual.transform.SetParent(root.transform, false);

            // Main can body
            GameObject tank = CreatePart(PrimitiveType.Cube, "TankBody", visual.transform,
                new Vector3(0f, 0.20f, 0f), Vector3.zero, new Vector3(0.17f, 0.34f, 0.28f), caution);
            // Disabled rather than destroyed, so the collider component stays on the object and
            // can be enabled again later.
            tank.GetComponent<Collider>().enabled = false;

            // Top shoulder / embossing strip
            CreatePart(PrimitiveType.Cube, "Shoulder", visual.transform, new Vector3(0f, 0.385f, 0f),
                Vector3.zero, new Vector3(0.145f, 0.04f, 0.24f), stripRed).GetComponent<Collider>().enabled = false;

            // Bottom base rim
            CreatePart(PrimitiveType.Cube, "BaseRim", visual.transform, new Vector3(0f, 0.02f, 0f),
                Vector3.zero, new Vector3(0.18f, 0.035f, 0.29f), darkPlate).GetComponent<Collider>().enabled = false;

            // Top carrying handle arch (no colliders)
            CreateNoCol(PrimitiveType.Cube, "HandleTop", visual.transform, new Vector3(0f, 0.465f, -0.025f),
                Vector3.zero, new Vector3(0.035f, 0.028f, 0.17f), stripRed);
            CreateNoCol(PrimitiveType.Cube, "HandlePostBack", visual.transform, new Vector3(0f, 0.43f, -0.095f),
                Vector3.zero, new Vector3(0.035f, 0.06f, 0.03f), stripRed);
            CreateNoCol(PrimitiveType.Cube, "HandlePostFront", visual.transform, new Vector3(0f, 0.43f, 0.045f),
                Vector3.zero, new Vector3(0.035f, 0.06f, 0.03f), stripRed);

            // Classic angled spout neck + cap
            CreateNoCol(PrimitiveType.Cylinder, "SpoutNeck", visual.transform, new Vector3(0f, 0.43f, 0.105f),
                new Vector3(32f, 0f, 0f), new Vector3(0.042f, 0.055f, 0.042f), darkPlate);
            CreateNoCol(PrimitiveType.Cylinder, "SpoutCap", visual.transform, new Vector3(0f, 0.475f, 0.135f),
                new Vector3(32f, 0f, 0f), new Vector3(0.052f, 0.018f, 0.052f), brass);

            // Gauge side panel
            CreateNoCol(PrimitiveType.Cube, "GaugeHousing", visual.transform, new Vector3(0f, 0.21f, -0.145f),
                Vector3.zero, new Vector3(0.055f, 0.25f, 0.016f), darkPlate);

            // Fuel strip gauge (green fill scales vertically via pivot)
            GameObject fuelPivot = new GameObject("FuelStripPivot");
            fuelPivot.transform.SetParent(visual.transform, false);
            // The pivot sits on the housing's back face, at its centre z of -0.145 minus half its
            // 0.016 depth, and 0.10 up in Visual space.
            fuelPivot.transform.localPosition = new Vector3(0f, 0.10f, -0.153f);

            // The fill is centred 0.11 above the pivot with height 0.22, so its bottom edge lies
            // on the pivot; at pivot Y scale 1 it spans 0.10 to 0.32 in Visual space, and at 0.5
            // it spans 0.10 to 0.21.
            GameObject fuelStrip = CreateNoCol(PrimitiveType.Cube, "FuelStripFill", fuelPivot.transform,
                new Vector3(0f, 0.11f, 0f), Vector3.zero, new Vector3(0.032f, 0.22f, 0.012f), fuelGreen);
            result.FuelStripFill = fuelPivot.transform;
            result.FuelStripMaterial = fuelGreen;

            // Soft hint glow around the can
            var glowGo = new GameObject("CanHintLight");
            glowGo.transform.SetParent(visual.transform, false);
            glowGo.transform.localPosition = new Vector3(0f, 0.34f, 0f);
            Light light = glowGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.35f, 0.12f);
            light.range = 2.6f;
            light.intensity = 0.65f;
            // With shadows off, the light only tints nearby surfaces and casts nothing.
            light.shadows = LightShadows.None;
            result.GlowLight = light;

            return result;
        }

        private static GameObject CreatePart(
            PrimitiveType type,
            string name,
            Transform parent,
            Vector3 pos,
            Vector3 euler,
            Vector3 scale,
            Material mat)
        {
            // Each call creates a new primitive, which comes with a renderer and a collider
            // matching its shape.
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = euler;
            go.transform.localScale = scale;
            Renderer rend = go.GetComponent<Renderer>();
            if (rend != null)
            {
                // sharedMaterial assigns the given material without cloning it, so every part
                // built with one material uses the same instance.
                rend.sharedMaterial = mat;
            }
            return go;
        }

        private static GameObject CreateNoCol(
            PrimitiveType type,
            string name,
            Transform parent,
            Vector3 pos,
            Vector3 euler,
            Vector3 scale,
            Material mat)
        {
            GameObject go = CreatePart(type, name, parent, pos, euler, scale, mat);
            Collider col = go.GetComponent<Collider>();
            if (col != null)
            {
                // Object.Destroy removes the collider at the end of the current frame, not at
                // once, so it still exists right after this method returns.
                Object.Destroy(col);
            }
            return go;
        }
    }
}

/*
 * Starts the mod when the plugin loads. Awake stores the logger, binds config and creates the
 * audio, network, HUD and level-manager singletons, then applies the Harmony patches in
 * FuelCruiserPatches; OnDestroy removes them. Both patches run CruiserLevelManager.OnLevelChanging
 * before RunManager changes level or restarts the scene.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace FuelCruiser;

/// <summary>
/// Fuel Cruiser v1.0.0 — red jerry can fuel economy, bigger trunk loot stash, drivable cruiser.
/// </summary>
[BepInPlugin("com.brivevik.fuelcruiser", "FuelCruiser", "1.0.0")]
public class FuelCruiserPlugin : BaseUnityPlugin
{
    public static ManualLogSource Log { get; private set; }
    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;
        // Config is bound first, so ModConfig values exist before anything below runs.
        ModConfig.Bind(Config);
        ProceduralAudio.EnsureInitialized();
        NetworkSync.EnsureCreated();
        DrivingHudOverlay.EnsureCreated();
        CruiserLevelManager.EnsureCreated();
        _harmony = new Harmony("com.brivevik.fuelcruiser");
        _harmony.PatchAll(typeof(FuelCruiserPatches));
        Log.LogInfo("Fuel Cruiser v1.0.0 loaded.");
    }

    private void OnDestroy()
    {
        try
        {
            // Errors while unpatching are ignored.
            _harmony?.UnpatchSelf();
        }
        catch
        {
        }
    }
}

internal static class FuelCruiserPatches
{
    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    [HarmonyPrefix]
    private static void OnChangeLevelPrefix()
    {
        CruiserLevelManager.OnLevelChanging();
    }

    [HarmonyPatch(typeof(RunManager), "RestartScene")]
    [HarmonyPrefix]
    private static void OnRestartScenePrefix()
    {
        CruiserLevelManager.OnLevelChanging();
    }
}

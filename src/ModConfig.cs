/*
 * Declares the mod's user settings as BepInEx config entries, grouped into six numbered sections:
 * spawning, fuel economy, driving, combat and cargo, visuals and audio, and controls. Bind must
 * run once with a ConfigFile before any field is read, since each field stays null until then;
 * each entry then holds its current setting in its Value property. Numeric entries carry an
 * AcceptableValueRange so out-of-range values are clamped, while the bool, enum and Key entries
 * take a plain description string and no range.
 */
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace FuelCruiser
{
    public static class ModConfig
    {
        public static ConfigEntry<float> SpawnChance;
        public static ConfigEntry<int> CarsPerLevel;
        public static ConfigEntry<int> FuelCansPerCar;
        public static ConfigEntry<bool> SpawnInShop;
        public static ConfigEntry<bool> ShowCarOnMap;
        public static ConfigEntry<bool> ShowFuelOnMap;

        /// <summary>
        /// Fuel amounts here are in liters and rates in liters per second, as the descriptions in
        /// Bind state.
        /// </summary>
        public static ConfigEntry<float> MaxFuel;
        public static ConfigEntry<float> StartingFuelMin;
        public static ConfigEntry<float> StartingFuelMax;
        public static ConfigEntry<float> FuelPerCan;
        public static ConfigEntry<float> IdleBurnRate;
        public static ConfigEntry<float> DriveBurnRate;
        public static ConfigEntry<float> TurboBurnMultiplier;
        public static ConfigEntry<float> RefuelRatePerSecond;
        public static ConfigEntry<float> LowFuelWarningPercent;

        public static ConfigEntry<float> MaxForwardSpeed;
        public static ConfigEntry<float> TurboMaxSpeed;
        public static ConfigEntry<float> MaxReverseSpeed;
        public static ConfigEntry<float> AccelerationForce;
        public static ConfigEntry<float> TurnRate;
        public static ConfigEntry<float> CarScale;
        public static ConfigEntry<bool> AllowPassengerSeat;
        public static ConfigEntry<bool> EnableEnemyRamming;
        public static ConfigEntry<int> RamBaseDamage;
        public static ConfigEntry<float> RamMinSpeedKmh;
        public static ConfigEntry<float> EngineNoiseRange;
        public static ConfigEntry<float> HornNoiseRange;
        public static ConfigEntry<bool> EnableTrunkStabilizer;
        public static ConfigEntry<bool> TrunkFragilityProtection;
        public static ConfigEntry<PaintTheme> PaintStyle;
        public static ConfigEntry<bool> DefaultThirdPersonCamera;
        public static ConfigEntry<float> AudioVolume;
        public static ConfigEntry<bool> ShowDrivingHud;

        public static ConfigEntry<Key> InteractKey;
        public static ConfigEntry<Key> IgnitionKey;
        public static ConfigEntry<Key> HeadlightsKey;
        public static ConfigEntry<Key> HornKey;
        public static ConfigEntry<Key> CameraToggleKey;
        public static ConfigEntry<Key> UnflipKey;
        public static ConfigEntry<Key> TurboKey;
        public static ConfigEntry<Key> HandbrakeKey;

        /// <summary>
        /// Each call pairs a section name and key with a default; the numeric prefixes on the
        /// section names make them sort in this order by name.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // 1 - Spawning & Deliveries
            SpawnChance = cfg.Bind("1. Spawning", "SpawnChance", 1f,
                new ConfigDescription(
                    "Chance (0.0 to 1.0) for a Fuel Cruiser to spawn on each run level.",
                    new AcceptableValueRange<float>(0f, 1f)));

            // Clamped to 1 through 3, so at least one and at most three cars when a spawn happens.
            CarsPerLevel = cfg.Bind("1. Spawning", "CarsPerLevel", 1,
                new ConfigDescription(
                    "Number of Fuel Cruisers spawned per level when a spawn rolls.",
                    new AcceptableValueRange<int>(1, 3)));

            FuelCansPerCar = cfg.Bind("1. Spawning", "FuelCansPerCar", 4,
                new ConfigDescription(
                    "Number of Jerry Cans scattered across the level for each car.",
                    new AcceptableValueRange<int>(1, 10)));

            SpawnInShop = cfg.Bind("1. Spawning", "SpawnInShop", false,
                "If enabled, also parks a test-drive Fuel Cruiser and Jerry Can in the Service Station / Shop.");

            ShowCarOnMap = cfg.Bind("1. Spawning", "ShowCarOnMap", true,
                "Show an amber car marker on the minimap.");

            ShowFuelOnMap = cfg.Bind("1. Spawning", "ShowFuelOnMap", true,
                "Show crimson fuel markers on the minimap for Jerry Cans.");

            // 2 - Fuel Economy
            MaxFuel = cfg.Bind("2. Fuel Economy", "MaxFuel", 100f,
                new ConfigDescription(
                    "Maximum fuel tank capacity in liters.",
                    new AcceptableValueRange<float>(25f, 500f)));

            // The two starting fuel bounds are each clamped to 0 to 100 on their own; this method
            // does not tie Min to Max, or either of them to MaxFuel.
            StartingFuelMin = cfg.Bind("2. Fuel Economy", "StartingFuelMin", 12f,
                new ConfigDescription(
                    "Minimum fuel (liters) in a newly discovered car.",
                    new AcceptableValueRange<float>(0f, 100f)));

            StartingFuelMax = cfg.Bind("2. Fuel Economy", "StartingFuelMax", 28f,
                new ConfigDescription(
                    "Maximum fuel (liters) in a newly discovered car.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // With the defaults, one full 45 L can poured at 24 L per second takes about 1.9 s and
            // lifts a car starting with 12 to 28 L to between 57 and 73 L of a 100 L tank.
            FuelPerCan = cfg.Bind("2. Fuel Economy", "FuelPerCan", 45f,
                new ConfigDescription(
                    "Fuel (liters) stored in each full Jerry Can.",
                    new AcceptableValueRange<float>(10f, 200f)));

            // At the stated units, a full default 100 L tank lasts about 286 s idling and 50 s at
            // full throttle of 2 L per second.
            IdleBurnRate = cfg.Bind("2. Fuel Economy", "IdleBurnRate", 0.35f,
                new ConfigDescription(
                    "Fuel liters burned per second while engine is idling.",
                    new AcceptableValueRange<float>(0f, 10f)));

            DriveBurnRate = cfg.Bind("2. Fuel Economy", "DriveBurnRate", 2f,
                new ConfigDescription(
                    "Fuel liters burned per second under full throttle.",
                    new AcceptableValueRange<float>(0.1f, 20f)));

            // Described as a multiplier on consumption: at the defaults 2 L per second times 2.6
            // gives 5.2 L per second, emptying 100 L in about 19 s.
            TurboBurnMultiplier = cfg.Bind("2. Fuel Economy", "TurboBurnMultiplier", 2.6f,
                new ConfigDescription(
                    "Fuel consumption multiplier while holding Turbo Overdrive.",
                    new AcceptableValueRange<float>(1f, 8f)));

            RefuelRatePerSecond = cfg.Bind("2. Fuel Economy", "RefuelRatePerSecond", 24f,
                new ConfigDescription(
                    "Fuel liters poured per second when holding Interact with a Jerry Can.",
                    new AcceptableValueRange<float>(5f, 100f)));

            // A percentage of the tank, not liters: the default 18 means 18 L at MaxFuel 100 but
            // 90 L at MaxFuel 500.
            LowFuelWarningPercent = cfg.Bind("2. Fuel Economy", "LowFuelWarningPercent", 18f,
                new ConfigDescription(
                    "Tank percentage below which sputter, headlight flicker, and low-fuel warnings begin.",
                    new AcceptableValueRange<float>(5f, 50f)));

            // 3 - Driving Feel
            MaxForwardSpeed = cfg.Bind("3. Driving", "MaxForwardSpeed", 12.5f,
                new ConfigDescription(
                    "Top cruising speed in m/s (12.5 m/s ~ 45 km/h).",
                    new AcceptableValueRange<float>(5f, 30f)));

            TurboMaxSpeed = cfg.Bind("3. Driving", "TurboMaxSpeed", 18f,
                new ConfigDescription(
                    "Top speed during Turbo Overdrive in m/s (18 m/s ~ 65 km/h).",
                    new AcceptableValueRange<float>(8f, 40f)));

            MaxReverseSpeed = cfg.Bind("3. Driving", "MaxReverseSpeed", 6f,
                new ConfigDescription(
                    "Top reverse speed in m/s.",
                    new AcceptableValueRange<float>(2f, 15f)));

            AccelerationForce = cfg.Bind("3. Driving", "AccelerationForce", 26f,
                new ConfigDescription(
                    "Drive acceleration responsiveness.",
                    new AcceptableValueRange<float>(8f, 60f)));

            TurnRate = cfg.Bind("3. Driving", "TurnRate", 135f,
                new ConfigDescription(
                    "Steering yaw responsiveness in degrees/sec.",
                    new AcceptableValueRange<float>(50f, 240f)));

            // Clamped to 0.75 through 1.25, so the car can shrink or grow by at most a quarter.
            CarScale = cfg.Bind("3. Driving", "CarScale", 1f,
                new ConfigDescription(
                    "Overall car scale multiplier (lower for very tight custom maps).",
                    new AcceptableValueRange<float>(0.75f, 1.25f)));

            AllowPassengerSeat = cfg.Bind("3. Driving", "AllowPassengerSeat", true,
                "Allow a second player to ride in the co-pilot passenger seat.");

            // 4 - Combat, Hazards & Cargo
            EnableEnemyRamming = cfg.Bind("4. Combat & Cargo", "EnableEnemyRamming", true,
                "Allow high-speed bumper impacts to damage and knock back monsters.");

            // The range limits only the base value; the description says the damage dealt grows
            // with speed beyond it.
            RamBaseDamage = cfg.Bind("4. Combat & Cargo", "RamBaseDamage", 45,
                new ConfigDescription(
                    "Base damage dealt to enemies on a high-speed ram (scales up with speed).",
                    new AcceptableValueRange<int>(5, 250)));

            // Unlike the driving speeds this threshold is in km/h: the default 15 km/h is about
            // 4.17 m/s, so it has to be divided by 3.6 before comparing with the m/s settings.
            RamMinSpeedKmh = cfg.Bind("4. Combat & Cargo", "RamMinSpeedKmh", 15f,
                new ConfigDescription(
                    "Minimum speed in km/h required to trigger a monster ram impact.",
                    new AcceptableValueRange<float>(5f, 50f)));

            // The range allows 0, which the description treats as turning the engine noise alert
            // off.
            EngineNoiseRange = cfg.Bind("4. Combat & Cargo", "EngineNoiseRange", 18f,
                new ConfigDescription(
                    "Radius in meters at which a revving engine alerts nearby enemies (0 to disable).",
                    new AcceptableValueRange<float>(0f, 60f)));

            // The default horn radius of 38 m is about twice the 18 m engine radius, and the range
            // also allows 0 to turn it off.
            HornNoiseRange = cfg.Bind("4. Combat & Cargo", "HornNoiseRange", 38f,
                new ConfigDescription(
                    "Radius in meters at which honking the horn attracts enemies (0 to disable).",
                    new AcceptableValueRange<float>(0f, 80f)));

            EnableTrunkStabilizer = cfg.Bind("4. Combat & Cargo", "EnableTrunkStabilizer", true,
                "Stabilize valuables and spare Jerry Cans carried in the open rear cargo trunk.");

            TrunkFragilityProtection = cfg.Bind("4. Combat & Cargo", "TrunkFragilityProtection", true,
                "Reduce fragility of valuables resting inside the trunk bed during normal driving.");

            // 5 - Visuals, Audio & HUD
            PaintStyle = cfg.Bind("5. Visuals & Audio", "PaintStyle", PaintTheme.SalvageYellow,
                "Exterior paint scheme for spawned Fuel Cruisers.");

            DefaultThirdPersonCamera = cfg.Bind("5. Visuals & Audio", "DefaultThirdPersonCamera", false,
                "Start in third-person chase camera instead of first-person cockpit view (toggle anytime with CameraToggleKey).");

            // The range reaches 1.5, so the volume can go about 1.76 times above the 0.85 default.
            AudioVolume = cfg.Bind("5. Visuals & Audio", "AudioVolume", 0.85f,
                new ConfigDescription(
                    "Master volume multiplier for engine, horn, refuel, and impact effects.",
                    new AcceptableValueRange<float>(0f, 1.5f)));

            ShowDrivingHud = cfg.Bind("5. Visuals & Audio", "ShowDrivingHud", true,
                "Show the sleek dashboard fuel and trunk status overlay while driving.");

            // 6 - Controls
            InteractKey = cfg.Bind("6. Controls", "InteractKey", Key.E,
                "Enter/exit car, pick up/drop Jerry Can, or hold to refuel.");
            IgnitionKey = cfg.Bind("6. Controls", "IgnitionKey", Key.G,
                "Manually toggle engine ignition off/on while seated.");
            HeadlightsKey = cfg.Bind("6. Controls", "HeadlightsKey", Key.F,
                "Toggle high-beam headlights while driving.");
            HornKey = cfg.Bind("6. Controls", "HornKey", Key.H,
                "Honk the dual-tone air horn (alerts nearby monsters!).");
            CameraToggleKey = cfg.Bind("6. Controls", "CameraToggleKey", Key.V,
                "Switch between 1st-person cockpit view and 3rd-person chase camera.");
            UnflipKey = cfg.Bind("6. Controls", "UnflipKey", Key.R,
                "Right the car if flipped or stuck on stairs.");
            TurboKey = cfg.Bind("6. Controls", "TurboKey", Key.LeftShift,
                "Hold for Turbo Overdrive boost (higher fuel burn).");
            HandbrakeKey = cfg.Bind("6. Controls", "HandbrakeKey", Key.Space,
                "Hold for handbrake stop or tight indoor drift turn.");
        }
    }
}

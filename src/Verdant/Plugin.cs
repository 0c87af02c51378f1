/*
 * Sets up the mod at load: it binds the config entries, creates the Christmas holiday toggle,
 * loads the scrap bundle, applies all Harmony patches and registers menu hooks if that plugin is
 * present. It also creates a hidden, persistent VerdantRunner whose Update drives the periodic
 * ticks of Net, SkylightHazard, ConservatoryWeight and the holiday. Scene loads whose names start
 * with the prefix start the skylight hazard. IsOnVerdant instead checks the current level's planet
 * and scene names.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Verdant
{
    /// <summary>
    /// Under BepInEx the hard dependency must be loaded for this plugin to load; the soft ones only
    /// affect load order when they are installed.
    /// </summary>
    [BepInPlugin(Guid, "Verdant", "0.2.1")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "zenlebex.lethalcompany.verdant";

        public const string ScenePrefix = "Verdant";
        public const string PlanetMatch = "Verdant";

        internal static ManualLogSource Log;
        internal static string Folder;

        internal static ConfigEntry<bool> SkylightHazards;
        internal static ConfigEntry<float> SkylightShatterChance;
        internal static ConfigEntry<bool> ShatterWarnings;
        internal static ConfigEntry<float> TelegraphSeconds;
        internal static ConfigEntry<int> ShardDamage;
        internal static ConfigEntry<float> ShardRadius;
        internal static ConfigEntry<float> ShatterIntervalSeconds;
        internal static ConfigEntry<float> RainyChanceScale;

        internal static ConfigEntry<int> OrchidRarity;
        internal static ConfigEntry<int> SprayerRarity;
        internal static ConfigEntry<int> CanisterRarity;
        internal static ConfigEntry<int> ConservatoryWeight;

        internal static HolidayShared.Holiday Xmas;

        private void Awake()
        {
            Log = Logger;
            // Folder is the directory of the plugin's own assembly, or an empty string when no
            // directory can be derived.
            Folder = Path.GetDirectoryName(Info.Location) ?? string.Empty;

            SkylightHazards = Config.Bind("Skylights", "SkylightHazards", true,
                "In Stormy or Rainy weather on 33-Verdant, overhead dome panels periodically crack and rain glass shards (host).");
            // Through AcceptableValueRange, BepInEx clamps out-of-range values, so a value of 150
            // in the config file becomes 100.
            SkylightShatterChance = Config.Bind("Skylights", "SkylightShatterChance", 35f,
                new ConfigDescription("Percent chance (0-100) each storm check that an overhead geodesic glass panel cracks and shatters (host).",
                    new AcceptableValueRange<float>(0f, 100f)));
            ShatterWarnings = Config.Bind("Skylights", "ShatterWarnings", true,
                "Show the ground warning ring and HUD alert when an overhead panel begins cracking above you (local).");
            TelegraphSeconds = Config.Bind("Tuning", "TelegraphSeconds", 2.6f,
                new ConfigDescription("Seconds between overhead panel fracture telegraph and glass shards landing (host).",
                    new AcceptableValueRange<float>(0.8f, 8f)));
            ShardDamage = Config.Bind("Tuning", "ShardDamage", 30,
                new ConfigDescription("Damage dealt if caught in falling glass shards without cover; telegraphed hazard, never instant death (host).",
                    new AcceptableValueRange<int>(5, 85)));
            ShardRadius = Config.Bind("Tuning", "ShardRadius", 3.2f,
                new ConfigDescription("Radius in metres of each skylight shard-fall zone (host).",
                    new AcceptableValueRange<float>(1.5f, 8f)));
            ShatterIntervalSeconds = Config.Bind("Tuning", "ShatterIntervalSeconds", 7f,
                new ConfigDescription("Seconds between skylight fracture checks during Stormy/Rainy weather (host).",
                    new AcceptableValueRange<float>(2f, 30f)));
            RainyChanceScale = Config.Bind("Tuning", "RainyChanceScale", 0.6f,
                new ConfigDescription("Multiplier on SkylightShatterChance during Rainy weather compared to Stormy (host).",
                    new AcceptableValueRange<float>(0.1f, 1.5f)));

            OrchidRarity = Config.Bind("Tuning", "OrchidRarity", 42,
                new ConfigDescription("Spawn weight of the Glowing Orchid scrap on 33-Verdant.",
                    new AcceptableValueRange<int>(0, 100)));
            SprayerRarity = Config.Bind("Tuning", "SprayerRarity", 38,
                new ConfigDescription("Spawn weight of the Brass Plant Sprayer scrap on 33-Verdant.",
                    new AcceptableValueRange<int>(0, 100)));
            CanisterRarity = Config.Bind("Tuning", "CanisterRarity", 32,
                new ConfigDescription("Spawn weight of the Seed Canister scrap on 33-Verdant.",
                    new AcceptableValueRange<int>(0, 100)));
            ConservatoryWeight = Config.Bind("Tuning", "ConservatoryWeight", 900,
                new ConfigDescription("How often 33-Verdant rolls its own interior, the Botanical Conservatory, against its vanilla pool (Manor 220 + Facility 130). 900 is about 72%, 0 turns it off (host).",
                    new AcceptableValueRange<int>(0, 5000)));
            // The type name is fully qualified because Plugin has a field with the same name; a
            // runtime edit takes effect at once instead of waiting for a reload.
            ConservatoryWeight.SettingChanged += (_, __) => Verdant.ConservatoryWeight.Reapply();

            Xmas = new HolidayShared.Holiday(Config, Logger, "Verdant", null);
            Xmas.Changed += on => Log.LogInfo(on
                ? "Christmas on: the Conservatory gets dressed"
                : "Christmas off: the Conservatory's decorations come down");

            FloraScrap.TryLoadBundle();

            // Applies every Harmony patch class in this assembly.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            // The menu plugin is only a soft dependency, so its hooks are registered only when it
            // is actually loaded.
            if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid))
            {
                MenuHooks.Register();
            }

            SceneManager.sceneLoaded += OnSceneLoaded;
            // The runner survives scene changes and, through HideAndDontSave, stays out of the
            // hierarchy and is not unloaded with scenes.
            GameObject runner = new GameObject("VerdantRunner");
            Object.DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<VerdantRunner>();
            Log.LogInfo("33-Verdant plugin loaded");
        }

        internal static bool IsVerdantScene(Scene s)
        {
            // This match is case-sensitive, unlike the ignore-case checks in IsOnVerdant.
            if (!s.IsValid() || s.name == null) return false;
            return s.name.StartsWith(ScenePrefix);
        }

        internal static bool IsOnVerdant()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.currentLevel == null)
                return false;
            string planet = sor.currentLevel.PlanetName ?? string.Empty;
            string scene = sor.currentLevel.sceneName ?? string.Empty;
            // Either test is enough: a planet named "33-Verdant" matches by substring whatever its
            // scene name is.
            return planet.IndexOf(PlanetMatch, System.StringComparison.OrdinalIgnoreCase) >= 0
                || scene.StartsWith(ScenePrefix, System.StringComparison.OrdinalIgnoreCase);
        }

        private static void OnSceneLoaded(Scene s, LoadSceneMode mode)
        {
            if (IsVerdantScene(s))
                SkylightHazard.OnVerdantSceneLoaded(s);
        }
    }

    internal sealed class VerdantRunner : MonoBehaviour
    {
        /// <summary>
        /// Both deadlines use unscaled time, so throttling continues while the time scale is zero;
        /// because they start at zero, both ticks run on the first frame.
        /// </summary>
        private float _nextNetTick;
        private float _nextXmasTick;

        private void Update()
        {
            if (Time.unscaledTime >= _nextNetTick)
            {
                _nextNetTick = Time.unscaledTime + 0.5f;
                Net.Tick();
            }
            // SkylightHazard and ConservatoryWeight tick every frame, while the net and holiday
            // ticks run at most every half second.
            SkylightHazard.Tick();
            ConservatoryWeight.Tick();
            if (Time.unscaledTime >= _nextXmasTick)
            {
                _nextXmasTick = Time.unscaledTime + 0.5f;
                // Exceptions from the holiday tick are logged as warnings; since the deadline was
                // advanced first, the next attempt still waits half a second.
                try { Plugin.Xmas.Tick(); } catch (System.Exception e) { Plugin.Log.LogWarning("Verdant Christmas: " + e.Message); }
            }
        }
    }
}

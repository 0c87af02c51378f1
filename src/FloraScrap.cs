/*
 * Builds three extra networked scrap items from an asset bundle and adds a settings and debug tab
 * to Mod Menu. TryLoadBundle fills each ScrapSpec's model and icon. BuildNetworkPrefabs, run by a
 * Harmony postfix on GameNetworkManager.Start, copies a vanilla one-handed PhysicsProp's item
 * data, builds a prefab for each loaded spec, and registers it with the NetworkManager and
 * LethalLib, storing the result in the spec's BuiltItem. MenuHooks walks the same specs to make
 * spawn buttons, which stay blocked while BuiltItem is null, and adds teleport, routing and
 * skylight buttons. Each button has a guard that returns a reason string, or null when the action
 * is allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using ModMenu;
using Unity.Netcode;
using UnityEngine;

namespace Verdant
{
    /// <summary>
    /// Three scrap items for the Conservatory: a Glowing Orchid, a Brass Sprayer and a Seed Canister.
    /// Each is a networked scrap prefab built from the verdant_scrap bundle and registered through
    /// LethalLib like the vanilla scrap types.
    /// </summary>
    internal static class FloraScrap
    {
        /// <summary>
        /// Holds one scrap type's fixed description plus the assets and Item filled in at runtime;
        /// Key feeds the prefab name, the Item name and the network hash, so each spec needs its
        /// own Key.
        /// </summary>
        internal sealed class ScrapSpec
        {
            public string Key;
            public string DisplayName;
            public string ModelAssetName;
            public string IconAssetName;
            public int MinDollars, MaxDollars;        // ship value range
            public float WeightLb;                    // extra carry weight (lb)
            public bool Conductive;
            public Color? GlowColor;                  // BioGlow light colour (null = none)
            public float GlowLumens;
            /// <summary>
            /// Read once per spec when the prefabs are built, so a changed config value only takes
            /// effect the next time the game starts.
            /// </summary>
            public Func<int> GetRarity;               // per-level rarity count

            // runtime
            public GameObject ModelAsset;
            /// <summary>
            /// Optional; when the bundle has no icon the cloned template's icon stays in place.
            /// </summary>
            public Sprite Icon;
            /// <summary>
            /// Stays null when the model failed to load or prefabs were never built; the spawn
            /// buttons in MenuHooks test this to decide whether they are enabled.
            /// </summary>
            public Item BuiltItem;
        }

        /// <summary>
        /// The order here is also the order of the spawn buttons in the menu.
        /// </summary>
        internal static readonly List<ScrapSpec> Specs = new List<ScrapSpec>
        {
            new ScrapSpec
            {
                Key = "GlowingOrchid",
                DisplayName = "Glowing orchid",
                ModelAssetName = "GlowingOrchidModel",
                IconAssetName = "icon_orchid",
                MinDollars = 44, MaxDollars = 76,
                WeightLb = 8f, Conductive = false,
                GlowColor = new Color(0.32f, 0.86f, 0.96f), GlowLumens = 16f,
                GetRarity = () => Plugin.OrchidRarity.Value,
            },
            new ScrapSpec
            {
                Key = "BrassSprayer",
                DisplayName = "Brass plant sprayer",
                ModelAssetName = "BrassSprayerModel",
                IconAssetName = "icon_sprayer",
                MinDollars = 36, MaxDollars = 64,
                WeightLb = 14f, Conductive = true,
                GetRarity = () => Plugin.SprayerRarity.Value,
            },
            new ScrapSpec
            {
                Key = "SeedCanister",
                DisplayName = "Seed canister",
                ModelAssetName = "SeedCanisterModel",
                IconAssetName = "icon_canister",
                MinDollars = 52, MaxDollars = 88,
                WeightLb = 16f, Conductive = true,
                GlowColor = new Color(0.30f, 0.95f, 0.42f), GlowLumens = 14f,
                GetRarity = () => Plugin.CanisterRarity.Value,
            },
        };

        /// <summary>
        /// Gains one entry for each spec that had a model, so it can hold fewer items than Specs.
        /// </summary>
        internal static readonly List<Item> RegisteredItems = new List<Item>();

        /// <summary>
        /// Inactive parent for every built prefab, so the prefabs sit in the scene without their
        /// components running, yet stay usable as templates.
        /// </summary>
        private static GameObject _prefabContainer;
        /// <summary>
        /// Set only after the whole loop finishes; an early return or an exception leaves it false,
        /// so a later call would try again.
        /// </summary>
        private static bool _built;

        /// <summary>
        /// Load the scrap bundle and pull each model + icon.
        /// </summary>
        internal static void TryLoadBundle()
        {
            // The bundle file is expected directly inside the plugin folder, with no extension.
            string path = Path.Combine(Plugin.Folder, "verdant_scrap");
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("Verdant: verdant_scrap bundle not found at " + path);
                return;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Plugin.Log.LogError("Verdant: failed loading verdant_scrap bundle at " + path);
                return;
            }

            int loaded = 0;
            // Assets are looked up by name; a missing asset leaves that field null rather than
            // throwing, and BuildNetworkPrefabs then skips any spec without a model.
            foreach (ScrapSpec spec in Specs)
            {
                spec.ModelAsset = bundle.LoadAsset<GameObject>(spec.ModelAssetName);
                spec.Icon = bundle.LoadAsset<Sprite>(spec.IconAssetName);
                if (spec.ModelAsset != null) loaded++;
            }
            // Reports how many of the specs got a model, for example "2/3" when one model name is
            // absent from the bundle.
            Plugin.Log.LogInfo("Verdant: loaded " + loaded + "/" + Specs.Count + " flora scrap models from verdant_scrap.");
        }

        /// <summary>
        /// At game start (GameNetworkManager.Start): build the networked scrap prefabs cloned from
        /// a vanilla PhysicsProp template, hand them to NetworkManager, and register each as a
        /// LethalLib scrap item. Idempotent — only runs once.
        /// </summary>
        internal static void BuildNetworkPrefabs()
        {
            // Must run after TryLoadBundle, because specs whose ModelAsset is still null are
            // skipped for good once _built is set.
            if (_built) return;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null) return;   // network manager not ready yet

            // gather vanilla PhysicsProp templates (small, non-twoHanded so they pocket-carry like flora)
            List<GrabbableObject> candidates = nm.NetworkConfig.Prefabs.Prefabs
                .Select(p => p.Prefab != null ? p.Prefab.GetComponent<GrabbableObject>() : null)
                .Where(g => g != null && g.itemProperties != null && g is PhysicsProp && !g.itemProperties.twoHanded)
                .ToList();

            // Prefers the Plastic fish, then the Brass bell, then any candidate at all; the
            // template only supplies layer, tag, audio mixer group, scan node and a base Item to
            // copy.
            GrabbableObject template = candidates.FirstOrDefault(g => g.itemProperties.itemName == "Plastic fish");
            if (template == null)
                template = candidates.FirstOrDefault(g => g.itemProperties.itemName == "Brass bell")
                           ?? candidates.FirstOrDefault();
            if (template == null)
            {
                Plugin.Log.LogError("Verdant: could not find vanilla PhysicsProp template to build flora scrap.");
                return;
            }

            // Creating this again on a retry after a failed run is harmless, because the method
            // returns before this point whenever no template is found.
            _prefabContainer = new GameObject("Verdant.FloraScrapPrefabs");
            _prefabContainer.SetActive(false);
            _prefabContainer.hideFlags = HideFlags.HideAndDontSave;
            // Keeps the prefabs alive across scene loads so later Instantiate calls can still find
            // them.
            UnityEngine.Object.DontDestroyOnLoad(_prefabContainer);

            AudioSource templateAudio = template.GetComponent<AudioSource>();
            ScanNodeProperties templateScan = template.GetComponentInChildren<ScanNodeProperties>(true);

            foreach (ScrapSpec spec in Specs)
            {
                // Specs without a model get no prefab, Item or registration, and their BuiltItem
                // stays null.
                if (spec.ModelAsset == null) continue;

                // ---- prefab GameObject + networking ----
                GameObject go = new GameObject("Verdant_" + spec.Key);
                // The prefab stays active itself, so clones made later under an active parent
                // start active even though this container is inactive.
                go.transform.SetParent(_prefabContainer.transform, false);
                go.layer = template.gameObject.layer;
                go.tag = template.gameObject.tag;

                // The hash is written through reflection into NetworkObject's private field so
                // clients and host derive the same id from the same string without a prefab asset.
                NetworkObject netObj = go.AddComponent<NetworkObject>();
                // deterministic GlobalObjectIdHash per spec (must be non-zero and unique per prefab)
                AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(netObj, StableHash(Plugin.Guid + ".Scrap." + spec.Key));

                // sound for pickup/drop (clone vanilla template's audio settings)
                AudioSource src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                // Fully 3D sound that fades linearly to silence at 22 m.
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 2f;
                src.maxDistance = 22f;
                if (templateAudio != null) src.outputAudioMixerGroup = templateAudio.outputAudioMixerGroup;

                // ---- model under "Model" ----
                GameObject model = UnityEngine.Object.Instantiate(spec.ModelAsset, go.transform, false);
                // Every child, the collider fit and the PhysicsProp renderer lookup all hang off
                // this clone, so the spec's ModelAsset itself is never changed.
                model.name = "Model";
                // rebase model render layers onto the template's layer
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = go.layer;

                // collider fit from the model's renderers
                Bounds b = new Bounds(Vector3.up * 0.18f, new Vector3(0.22f, 0.36f, 0.22f));
                // If the model has no MeshRenderer, the default box is used: centred 0.18 m up,
                // 0.22 × 0.36 × 0.22 m.
                MeshRenderer[] rends = model.GetComponentsInChildren<MeshRenderer>();
                if (rends.Length > 0)
                {
                    b = rends[0].bounds;
                    for (int i = 1; i < rends.Length; i++) b.Encapsulate(rends[i].bounds);
                }
                BoxCollider bc = go.AddComponent<BoxCollider>();
                bc.center = b.center - go.transform.position;   // prefab is at world origin, so this is local
                // Each axis has a floor so tiny models stay grabbable; a model measuring 0.10 ×
                // 0.30 × 0.05 m gets a 0.18 × 0.30 × 0.18 m collider.
                bc.size = new Vector3(Mathf.Max(0.18f, b.size.x), Mathf.Max(0.24f, b.size.y), Mathf.Max(0.18f, b.size.z));

                // ---- ScanNode (clone vanilla template scan node, retag) ----
                if (templateScan != null)
                {
                    GameObject scanGo = UnityEngine.Object.Instantiate(templateScan.gameObject, go.transform, false);
                    ScanNodeProperties scan = scanGo.GetComponent<ScanNodeProperties>();
                    // Places the scan node at the collider centre so the scan marker sits over the
                    // visible model.
                    scan.transform.localPosition = bc.center;
                    scan.headerText = spec.DisplayName;
                    scan.subText = "Value: ";
                    scan.scrapValue = 0;
                    // The scan node's value stays 0 here, because the real value is only chosen
                    // when an item is spawned.
                    scan.nodeType = 2;          // 2 = scrap scan node type
                    scan.minRange = 1;
                    scan.maxRange = 13;
                }

                // ---- optional BioGlow point light (HDRP light) ----
                if (spec.GlowColor.HasValue && spec.GlowLumens > 0f)
                {
                    GameObject lightGo = new GameObject("BioGlow");
                    lightGo.transform.SetParent(model.transform, false);
                    lightGo.transform.localPosition = new Vector3(0f, 0.26f, 0f);
                    lightGo.layer = go.layer;
                    Light pl = lightGo.AddComponent<Light>();
                    pl.type = LightType.Point;
                    pl.color = spec.GlowColor.Value;
                    pl.range = 2.8f;
                    pl.shadows = LightShadows.None;
                    // HDRP reads intensity, range, colour and shadows from this component, so the
                    // values are set here as well as on the plain Light.
                    UnityEngine.Rendering.HighDefinition.HDAdditionalLightData hd = lightGo.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
                    hd.SetIntensity(spec.GlowLumens, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
                    hd.SetRange(2.8f);
                    hd.SetColor(spec.GlowColor.Value);
                    hd.EnableShadows(false);
                }

                // ---- Item (per-prefab so each can have its own icon / dims / spawnPrefab) ----
                Item itemProps = UnityEngine.Object.Instantiate(template.itemProperties);
                itemProps.name = spec.Key + "Item";
                itemProps.itemName = spec.DisplayName;
                if (spec.Icon != null) itemProps.itemIcon = spec.Icon;
                itemProps.spawnPrefab = go;            // <-- ties it to the NetworkObject Instantiate path
                itemProps.isScrap = true;
                // Stored values are dollars divided by 0.4; the orchid's 44–76 becomes 110–190,
                // and SpawnScrapAhead multiplies by 0.4 again.
                itemProps.minValue = Mathf.RoundToInt(spec.MinDollars / 0.4f);
                itemProps.maxValue = Mathf.RoundToInt(spec.MaxDollars / 0.4f);
                itemProps.creditsWorth = 0;
                itemProps.twoHanded = false;           // pocket-carryable
                itemProps.requiresBattery = false;
                itemProps.isConductiveMetal = spec.Conductive;
                // Orchid 8 lb gives 1.076, sprayer 14 lb gives about 1.133, canister 16 lb gives
                // about 1.152.
                itemProps.weight = 1f + spec.WeightLb / 105f;   // Item.weight = 1 + weightLb/105
                itemProps.verticalOffset = 0.02f;
                itemProps.restingRotation = Vector3.zero;
                itemProps.positionOffset = new Vector3(0.02f, 0.14f, -0.04f);
                itemProps.rotationOffset = new Vector3(0f, 0f, -90f);
                // Empty arrays mean no mesh or material swaps are taken over from the template.
                itemProps.meshVariants = Array.Empty<Mesh>();
                itemProps.materialVariants = Array.Empty<Material>();

                // ---- PhysicsProp on the prefab ----
                PhysicsProp prop = go.AddComponent<PhysicsProp>();
                prop.itemProperties = itemProps;
                prop.grabbable = true;
                prop.grabbableToEnemies = true;
                prop.isInFactory = true;
                // Null when the model has no MeshRenderer.
                prop.mainObjectRenderer = rends.FirstOrDefault();

                // ---- hand the prefab to NetworkManager + register with LethalLib as scrap ----
                nm.AddNetworkPrefab(go);

                // Negative config values are clamped to 0.
                int rarity = Mathf.Max(0, spec.GetRarity());
                // Integer division, then a floor of 4: rarity 30 gives weight 6 on every modded
                // moon, while rarity 10 or even 0 still gives 4.
                var levelRarities = new Dictionary<Levels.LevelTypes, int> { { Levels.LevelTypes.Modded, Mathf.Max(4, rarity / 5) } };
                // Both name forms of the moon get the full configured weight, so on 33-Verdant a
                // rarity of 0 means the item is absent there.
                var levelOverride = new Dictionary<string, int> { { "33 Verdant", rarity }, { "Verdant", rarity } };
                Items.RegisterScrap(itemProps, levelRarities, levelOverride);

                spec.BuiltItem = itemProps;
                RegisteredItems.Add(itemProps);
            }

            _built = true;
            Plugin.Log.LogInfo("Verdant: built and registered " + RegisteredItems.Count + " networked flora scrap items.");
        }

        /// <summary>
        /// Takes the first four bytes of the string's UTF-8 MD5 digest as an unsigned int, so the
        /// same Guid and Key always yield the same id on every machine.
        /// </summary>
        private static uint StableHash(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] digest = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
                return BitConverter.ToUInt32(digest, 0);
            }
        }
    }

    /// <summary>Builds the flora scrap prefabs when the game's network manager starts.</summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    internal static class FloraScrapNetworkPatch
    {
        /// <summary>
        /// Runs after the vanilla Start, so NetworkManager.Singleton and its prefab list are
        /// normally in place; the catch keeps any build error out of the patched method.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            try { FloraScrap.BuildNetworkPrefabs(); }
            catch (Exception e) { Plugin.Log.LogError("Verdant: failed building flora scrap prefabs: " + e); }
        }
    }

    /// <summary>Optional Mod Menu hooks.</summary>
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
        private const string Tab = "33-Verdant";

        /// <summary>
        /// Re-read on each access, so these are null outside a round instead of holding on to an
        /// old instance.
        /// </summary>
        private static StartOfRound Sor => StartOfRound.Instance;
        private static GameNetcodeStuff.PlayerControllerB Me => Sor != null ? Sor.localPlayerController : null;

        /// <summary>
        /// Not inlined, so the Mod Menu calls stay inside this method's own compiled body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            // Mod Menu >= 0.3.6 builds the settings from the config entries; older versions fall back to legacy toggles.
            try { RegisterConfigSettings(); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Verdant: ModMenu < 0.3.6 fallback (" + ex.GetType().Name + "); using legacy toggles.");
                MenuApi.Toggle(Tab, "Skylight hazards",
                    () => Plugin.SkylightHazards.Value, on => { Plugin.SkylightHazards.Value = on; return "skylight hazards " + (on ? "on" : "off"); },
                    true, false, null, "overhead dome glass cracks and rains shards in Stormy or Rainy weather");
                // The chosen index maps onto the percent array; picking "35%" stores 35f.
                MenuApi.Choice(Tab, "Skylight shatter chance", new[] { "15%", "35%", "60%", "100%" },
                    i => { float[] v = { 15f, 35f, 60f, 100f }; Plugin.SkylightShatterChance.Value = v[i]; return $"shatter chance set to {v[i]:0}%"; },
                    true, false, null, "percent chance per storm check that an overhead skylight fractures");
                MenuApi.Toggle(Tab, "Crack warning ring & HUD alert",
                    () => Plugin.ShatterWarnings.Value, on => { Plugin.ShatterWarnings.Value = on; return "warnings " + (on ? "on" : "off"); },
                    false, false, null, "local player visual warning ring and tip before shards fall");
            }
            HolidayShared.HolidayMenu.Register(Tab, Plugin.Xmas);
            // Each button takes an action returning a status message and a guard returning a
            // blocking reason or null.
            MenuApi.Button(Tab, "Shatter skylight now", ShatterNow, true, true, RequireLandedOnVerdant,
                "triggers an immediate telegraphed glass-shard cascade 5 m ahead of you (any weather)");
            MenuApi.Button(Tab, "Route ship to 33-Verdant", RouteToVerdant, true, true, RouteBlocked,
                "free debug route to 33-Verdant while in orbit");
            MenuApi.Button(Tab, "Teleport: Dome Atrium", () => TeleportLocal(SkylightHazard.DomeWorldCenter + Vector3.up * 0.5f, false, false, "dome atrium"),
                true, true, RequireLandedOnVerdant, "teleports you to the central botanical dome plaza");
            MenuApi.Button(Tab, "Teleport: Main Entrance (outside)", () => TeleportToEntrance(true), true, true, RequireLanded,
                "teleports you outside the Conservatory main entrance");
            MenuApi.Button(Tab, "Teleport: Fire Exit (outside)", () => TeleportToEntrance(false), true, true, RequireLanded,
                "teleports you outside the upper-terrace fire exit");
            MenuApi.Button(Tab, "Teleport: Ship", TeleportToShip, true, true, RequireLanded,
                "teleports you back inside the landed ship");
            // Each loop pass captures its own spec, and BuiltItem is read when the button is
            // pressed or checked, so buttons made before the prefabs exist still work once they
            // are built.
            foreach (FloraScrap.ScrapSpec spec in FloraScrap.Specs)
            {
                MenuApi.Button(Tab, "Spawn " + spec.DisplayName, () => SpawnScrapAhead(spec.BuiltItem), true, true,
                    () =>
                    {
                        string reason = RequireInGame();
                        // The in-game reason wins; the bundle message only shows once a player is
                        // present.
                        if (reason == null && spec.BuiltItem == null) reason = "scrap bundle not loaded";
                        return reason;
                    },
                    "spawns " + spec.DisplayName + " ($" + spec.MinDollars + "-$" + spec.MaxDollars + ") ahead of you");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterConfigSettings()
        {
            MenuApi.Setting(Tab, Plugin.SkylightHazards, "Skylight hazards", true,
                "overhead dome glass cracks and rains shards in Stormy or Rainy weather", null);
            MenuApi.Setting(Tab, Plugin.SkylightShatterChance, "Skylight shatter chance (%)", true,
                "percent chance per storm check that an overhead skylight fractures (0-100)", null);
            MenuApi.Setting(Tab, Plugin.ShatterWarnings, "Crack warning ring & HUD alert", false,
                "local player visual warning ring and tip before shards fall", null);
            // These settings are grouped in Mod Menu's tuning section rather than the main list.
            MenuApi.Tuning(() =>
            {
                MenuApi.Setting(Tab, Plugin.TelegraphSeconds, "Telegraph warning seconds", true,
                    "seconds between fracture flash and shards hitting the ground", null);
                MenuApi.Setting(Tab, Plugin.ShardDamage, "Shard hit damage", true,
                    "HP lost if caught in falling shards without overhead cover", null);
                MenuApi.Setting(Tab, Plugin.ShardRadius, "Shard zone radius (m)", true,
                    "radius of the skylight shatter hazard circle", null);
                MenuApi.Setting(Tab, Plugin.ShatterIntervalSeconds, "Storm check interval (s)", true,
                    "seconds between skylight shatter rolls in Stormy/Rainy weather", null);
                MenuApi.Setting(Tab, Plugin.RainyChanceScale, "Rainy weather chance multiplier", true,
                    "scales SkylightShatterChance when weather is Rainy instead of Stormy", null);
                MenuApi.Setting(Tab, Plugin.OrchidRarity, "Glowing Orchid spawn weight", true,
                    "scrap table weight (applies on game start)", null);
                MenuApi.Setting(Tab, Plugin.SprayerRarity, "Brass Sprayer spawn weight", true,
                    "scrap table weight (applies on game start)", null);
                MenuApi.Setting(Tab, Plugin.CanisterRarity, "Seed Canister spawn weight", true,
                    "scrap table weight (applies on game start)", null);
                MenuApi.Setting(Tab, Plugin.ConservatoryWeight, "Conservatory interior weight", true,
                    "how often the Botanical Conservatory is the interior (vs Manor 220 + Facility 130; 0 = off)", null);
            });
        }

        // ---------------- testing ----------------

        private static string RequireInGame()
        {
            if (Sor == null || Me == null) return "not in a game";
            return null;
        }

        /// <summary>
        /// Checks run in order, so a player in orbit sees "land on a moon first" even when dead.
        /// </summary>
        private static string RequireLanded()
        {
            if (Sor == null || Me == null) return "not in a game";
            if (Sor.inShipPhase || RoundManager.Instance == null) return "land on a moon first";
            if (Me.isPlayerDead) return "you are dead";
            return null;
        }

        private static string RequireLandedOnVerdant()
        {
            string basic = RequireLanded();
            if (basic != null) return basic;
            if (!Plugin.IsOnVerdant()) return "land on 33-Verdant first";
            return null;
        }

        private static SelectableLevel FindVerdantLevel()
        {
            if (Sor == null || Sor.levels == null) return null;
            // Picks the first level whose planet name contains PlanetMatch or whose scene name
            // starts with ScenePrefix, both case-insensitive.
            return Sor.levels.FirstOrDefault(l => l != null &&
                ((l.PlanetName != null && l.PlanetName.IndexOf(Plugin.PlanetMatch, StringComparison.OrdinalIgnoreCase) >= 0) ||
                 (l.sceneName != null && l.sceneName.StartsWith(Plugin.ScenePrefix, StringComparison.OrdinalIgnoreCase))));
        }

        private static string RouteBlocked()
        {
            if (Sor == null || Me == null) return "not in a game";
            SelectableLevel lvl = FindVerdantLevel();
            if (lvl == null) return "33-Verdant moon bundle not loaded";
            // Tested before the orbit check, so being routed there already is reported even while
            // landed.
            if (Sor.currentLevel == lvl) return "already routed to 33-Verdant";
            if (!Sor.inShipPhase) return "in orbit only";
            if (Sor.travellingToNewLevel) return "already travelling";
            return null;
        }

        private static string RouteToVerdant()
        {
            SelectableLevel lvl = FindVerdantLevel();
            Terminal term = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (lvl == null || term == null) return null;
            // Passes the terminal's current credits as the new balance, so the route costs
            // nothing.
            Sor.ChangeLevelServerRpc(lvl.levelID, term.groupCredits);
            return "routed the ship to " + lvl.PlanetName;
        }

        private static string ShatterNow()
        {
            PlayerControllerB me = Me;
            if (me == null) return null;
            Vector3 ahead = me.transform.forward;
            ahead.y = 0f;
            // Looking almost straight up or down leaves no horizontal forward, so world forward is
            // used instead.
            if (ahead.sqrMagnitude < 0.01f) ahead = Vector3.forward;
            Vector3 center = me.transform.position + ahead.normalized * 5f;
            int mask = Sor.collidersAndRoomMaskAndDefault;
            RaycastHit hit;
            // Casts from 20 m above down 50 m, finding ground up to 30 m below the point ahead;
            // with no hit the unadjusted point is used.
            if (Physics.Raycast(center + Vector3.up * 20f, Vector3.down, out hit, 50f, mask, QueryTriggerInteraction.Ignore))
                center = hit.point;
            // SkylightHazard.TriggerAt receives both the ground point and this overhead point 26 m
            // above it.
            Vector3 dome = center + Vector3.up * 26f;     // skylight-height anchor above the ground point
            SkylightHazard.TriggerAt(center, dome);
            return "shattering skylight 5 m ahead";
        }

        private static string TeleportToEntrance(bool main)
        {
            EntranceTeleport[] eps = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            // Entrance id 0 is taken as the main entrance and any other id as a fire exit; only
            // the first match is used.
            EntranceTeleport pick = eps.FirstOrDefault(e => e != null && e.isEntranceToBuilding && (main ? e.entranceId == 0 : e.entranceId != 0));
            if (pick == null) return main ? "no main entrance found" : "no fire exit found";
            Vector3 pos = pick.entrancePoint != null
                ? pick.entrancePoint.position + Vector3.up * 0.25f
                : pick.transform.position - pick.transform.forward * 1.6f + Vector3.up * 0.25f;
            return TeleportLocal(pos, inside: false, label: main ? "main entrance" : "fire exit");
        }

        private static string TeleportToShip()
        {
            if (Sor == null || Sor.middleOfShipNode == null) return null;
            return TeleportLocal(Sor.middleOfShipNode.position, inside: false, inShip: true, label: "the ship");
        }

        private static string TeleportLocal(Vector3 pos, bool inside, bool inShip = false, string label = "dome atrium")
        {
            PlayerControllerB me = Me;
            if (me == null) return null;
            // The flags below are set after the move so the game treats the player as outside,
            // inside or in the ship to match the new spot.
            me.TeleportPlayer(pos, false, 0f, false, true);
            me.isInsideFactory = inside;
            me.isInElevator = inShip;
            me.isInHangarShipRoom = inShip;
            return "teleported to " + label;
        }

        private static string SpawnScrapAhead(Item item)
        {
            if (item == null || item.spawnPrefab == null || Me == null || RoundManager.Instance == null) return null;
            Vector3 pos = Me.transform.position + Me.transform.forward * 2f + Vector3.up * 0.5f;
            // Parented to the round's scrap container; the clone is active even though the
            // prefab's own parent is not.
            GameObject obj = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity, RoundManager.Instance.spawnedScrapContainer);
            GrabbableObject grab = obj.GetComponent<GrabbableObject>();
            // Random.Range with ints excludes the upper bound, hence the +1: for the orchid it
            // picks 110–190, and times 0.4 gives $44–$76.
            int value = Mathf.RoundToInt(UnityEngine.Random.Range(item.minValue, item.maxValue + 1) * 0.4f);
            if (grab != null)
            {
                // A fall time of 0 lets the item drop from where it appears instead of resting in
                // midair.
                grab.fallTime = 0f;
                grab.SetScrapValue(value);
            }
            NetworkObject net = obj.GetComponent<NetworkObject>();
            // The value is set before Spawn, so the networked object starts out with it.
            if (net != null) net.Spawn(false);
            return "spawned " + item.itemName + " ($" + value + ")";
        }
    }
}

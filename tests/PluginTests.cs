/*
 * Checks the plugin from start to finish: the config file it writes with its defaults and ranges,
 * re-reading an edited file with clamping, its Harmony postfix and per-frame runners, the three
 * flora scrap items it builds and registers, and the Conservatory weight it pushes onto
 * LethalLevelLoader flows. The Christmas tests follow the host's decision as it is logged and sent
 * to each client as a one-byte message, and a client that asks and follows the host's word. The
 * Season test calls the date rules directly, without booting.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using HolidayShared;
using LethalLevelLoader;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Verdant.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Start_BindsWritesAndRereadsTheSettings_PatchesAndTicks()
        {
            Lobby.Boot();
            // The config file is named after the plugin GUID and sits in the temporary folder that
            // Boot points BepInEx at.
            string cfg = Path.Combine(BepInEx.Paths.ConfigPath, "zenlebex.lethalcompany.verdant.cfg");
            string text = File.ReadAllText(cfg);
            // The two range lines belong to ShardRadius (0.8 to 8) and ConservatoryWeight (0 to
            // 5000), as the clamping checks below show.
            foreach (string line in new[] { "SkylightHazards = true", "SkylightShatterChance = 35", "ShatterWarnings = true", "TelegraphSeconds = 2.6",
                "ShardDamage = 30", "ShardRadius = 3.2", "ShatterIntervalSeconds = 7", "RainyChanceScale = 0.6", "OrchidRarity = 42",
                "SprayerRarity = 38", "CanisterRarity = 32", "ConservatoryWeight = 900", "Christmas = Auto", "ChristmasTestDate = ",
                "# Acceptable value range: From 0.8 to 8", "# Acceptable value range: From 0 to 5000" })
                Assert.Contains(line, text);
            Assert.Contains("[Info   :Verdant] 33-Verdant plugin loaded", Lobby.Log.ToString());
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(GameNetworkManager), "Start")).Postfixes, p => p.owner == Plugin.Guid);

            // 0.6 s is 6 frames, enough for the runners to make and log their first Christmas
            // decision.
            Lobby.Wait(0.6f);
            Assert.Contains("Verdant: Christmas", Lobby.Log.ToString());   // the runners tick

            File.WriteAllText(cfg, text.Replace("ShardDamage = 30", "ShardDamage = 50").Replace("ShardRadius = 3.2", "ShardRadius = 20"));
            // Booting again into the same folder makes the plugin read the edited file instead of
            // writing fresh defaults, so 50 is kept and 20 is clamped to 8.
            Lobby.Boot(configDir: BepInEx.Paths.ConfigPath);
            Assert.Equal(50, Plugin.ShardDamage.Value);
            Assert.Equal(8f, Plugin.ShardRadius.Value);   // clamped to its range
        }

        [Fact]
        public void FloraScrap_BuildsThreeNetworkedScrapItemsFromThePlasticFish()
        {
            Lobby.Boot();
            Assert.Contains("Verdant: loaded 3/3 flora scrap models", Lobby.Log.ToString());
            Assert.Equal(3, Items.scrapItems.Count);
            // These are the default rarities, and the Modded weight is a fifth of each with a
            // floor of 4: 42/5 = 8, 38/5 = 7, 32/5 = 6 in integer division.
            int[] weights = { 42, 38, 32 };
            for (int i = 0; i < 3; i++)
            {
                FloraScrap.ScrapSpec spec = FloraScrap.Specs[i];
                Items.ScrapItem reg = Items.scrapItems[i];
                Assert.Same(spec.BuiltItem, reg.item);
                Assert.Equal(Math.Max(4, weights[i] / 5), reg.levelRarities[Levels.LevelTypes.Modded]);
                Assert.Equal(weights[i], reg.customLevelRarities["33 Verdant"]);
                Assert.Equal(weights[i], reg.customLevelRarities["Verdant"]);
                // Stored item values are the dollar values divided by 0.4, so a $10 minimum is
                // stored as 25.
                Assert.Equal(Mathf.RoundToInt(spec.MinDollars / 0.4f), reg.item.minValue);
                Assert.Equal(Mathf.RoundToInt(spec.MaxDollars / 0.4f), reg.item.maxValue);
                Assert.Equal(spec.DisplayName, reg.item.itemName);
                NetworkObject net = reg.item.spawnPrefab.GetComponent<NetworkObject>();
                // A zero hash would leave the spawned prefabs indistinguishable on the network, so
                // each built prefab must carry one.
                Assert.NotEqual(0u, (uint)AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").GetValue(net));
                Assert.Contains(Lobby.Net.NetworkConfig.Prefabs.Prefabs, p => p.Prefab == reg.item.spawnPrefab);
            }
        }

        [Fact]
        public void FloraScrap_WithoutTheBundle_WarnsAndBuildsNothing()
        {
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "verdant_scrap");
            File.Move(bundle, bundle + ".away");
            try { Lobby.Boot(); }
            finally { File.Move(bundle + ".away", bundle); }
            // Without the bundle the plugin only warns: nothing reaches LethalLib and FloraScrap
            // keeps no items.
            Assert.Contains("[Warning:Verdant] Verdant: verdant_scrap bundle not found", Lobby.Log.ToString());
            Assert.Empty(Items.scrapItems);
            Assert.Empty(FloraScrap.RegisteredItems);
        }

        [Fact]
        public void ConservatoryWeight_SetsTheConservatoryFlowOnceThereAndAgainOnChange()
        {
            Lobby.Boot();
            ExtendedDungeonFlow conservatory = Game.Conservatory;
            // A second flow at rarity 7 for the same moon shows that only the flow named
            // Conservatory is changed.
            ExtendedDungeonFlow manor = Flow("Manor", "33 Verdant");
            // 2.5 s gives the weight runner 25 frames to find the flows and set them.
            Lobby.Wait(2.5f);
            Assert.All(conservatory.LevelMatchingProperties.planetNames, e => Assert.Equal(900, e.Rarity));
            Assert.Equal(7, manor.LevelMatchingProperties.planetNames[0].Rarity);

            // The change reaches every Conservatory entry at once, clamped to 5000, without
            // waiting for another frame.
            Plugin.ConservatoryWeight.Value = 7000;   // past its range: clamped to 5000
            Assert.All(conservatory.LevelMatchingProperties.planetNames, e => Assert.Equal(5000, e.Rarity));
            Assert.Contains("Conservatory interior weight set to 5000 on 33-Verdant", Lobby.Log.ToString());
        }

        private static ExtendedDungeonFlow Flow(string name, params string[] planets)
        {
            var flow = new ExtendedDungeonFlow { DungeonName = name };
            flow.LevelMatchingProperties.planetNames.AddRange(planets.Select(p => new StringWithRarity(p, 7)));
            return flow;
        }

        [Fact]
        public void Christmas_TheHostDecidesLogsAndTellsEachClient()
        {
            Lobby.Boot();
            // A month-day test date such as "02-01" is read as 1 February, which falls outside the
            // window, so Auto decides off.
            Plugin.Xmas.TestDate.Value = "02-01";
            Lobby.Wait(0.6f);
            Assert.False(Plugin.Xmas.On);
            Assert.Contains("Verdant: Christmas off (Auto, 1 Feb (test date) is outside 1 Dec to 6 Jan", Lobby.Log.ToString());

            // The host sends its answer to each connected client, so a fake client 5 is added to
            // receive it.
            Lobby.Net.ConnectedClientsIds.Add(5);
            Plugin.Xmas.TestDate.Value = "2026-12-24";
            // Setting the test date makes the host decide again immediately; the message carries
            // one byte, 1 for on and 0 for off.
            Assert.True(Plugin.Xmas.On);
            Assert.Contains("Verdant: Christmas on (Auto, 24 Dec (test date) is in 1 Dec to 6 Jan; test date 2026-12-24)", Lobby.Log.ToString());
            Assert.Contains("Christmas on: the Conservatory gets dressed", Lobby.Log.ToString());
            Assert.Equal(("Verdant.Xmas", 5ul), (Lobby.Messages.Sent.Last().Name, Lobby.Messages.Sent.Last().ClientId));
            Assert.Equal(new byte[] { 1 }, Lobby.Messages.Sent.Last().Bytes);

            Plugin.Xmas.Mode.Value = ChristmasMode.Off;
            Assert.False(Plugin.Xmas.On);
            Assert.Equal(new byte[] { 0 }, Lobby.Messages.Sent.Last().Bytes);
            Assert.Contains("Christmas off: the Conservatory's decorations come down", Lobby.Log.ToString());
        }

        [Fact]
        public void Christmas_AClientAsksFollowsTheHostAndStaysOffWithoutAField()
        {
            Lobby.Boot();
            // Mode is set while still the host; once this lobby is a client, it only asks the
            // server and waits for the answer.
            Plugin.Xmas.Mode.Value = ChristmasMode.On;   // the client's own binding never counts
            Lobby.BecomeClient(3);
            Lobby.Wait(0.6f);
            Assert.False(Plugin.Xmas.On);
            Assert.Contains(Lobby.Messages.Sent, m => m.Name == "Verdant.Xmas.Ask" && m.ClientId == NetworkManager.ServerClientId);

            // A payload of 1 from the server turns Christmas on; an empty payload has no field to
            // read, and the client stays off.
            Lobby.Messages.Receive("Verdant.Xmas", NetworkManager.ServerClientId, new byte[] { 1 });
            Assert.True(Plugin.Xmas.On);
            Assert.Contains("Verdant: Christmas on, the host's word.", Lobby.Log.ToString());

            Lobby.Messages.Receive("Verdant.Xmas", NetworkManager.ServerClientId, new byte[0]);
            Assert.False(Plugin.Xmas.On);
            Assert.Contains("Verdant: Christmas off, the host sends no Christmas field.", Lobby.Log.ToString());
        }

        [Fact]
        public void Season_DatesParsingAndTheHostsAnswer()
        {
            // The window includes both ends, 1 December and 6 January, and runs across the turn of
            // the year.
            Assert.True(Season.IsChristmas(new DateTime(2026, 12, 1)));
            Assert.True(Season.IsChristmas(new DateTime(2027, 1, 6)));
            Assert.False(Season.IsChristmas(new DateTime(2027, 1, 7)));
            Assert.False(Season.IsChristmas(new DateTime(2026, 11, 30)));

            DateTime now = new DateTime(2026, 3, 10, 15, 0, 0);
            // A month-day date takes the year of now, 2026, and marks the date as overridden; a
            // full date keeps its own year and surrounding spaces are trimmed.
            Assert.Equal(new DateTime(2026, 12, 24), Season.Today("12-24", now, out bool overridden));
            Assert.True(overridden);
            Assert.Equal(new DateTime(2025, 1, 2), Season.Today(" 2025-01-02 ", now, out _));
            // An impossible date such as month 13 falls back to now's date and is not marked as
            // overridden.
            Assert.Equal(now.Date, Season.Today("13-45", now, out overridden));
            Assert.False(overridden);
            Assert.Equal(now.Date, Season.Today("", now, out overridden));
            Assert.False(overridden);

            Assert.True(Season.Decide(ChristmasMode.On, now));
            Assert.False(Season.Decide(ChristmasMode.Off, new DateTime(2026, 12, 24)));
            // Auto decides by the date alone, and 10 March lies outside the window.
            Assert.False(Season.Decide(ChristmasMode.Auto, now));
        }
    }
}

/*
 * Each test boots a lobby and then presses Mod Menu rows through MenuApi.Press, the way a player
 * would. It checks the text each row answers and what the press changed: the plugin's settings and
 * Christmas decision, the current level, the player's position and flags, and the scrap items
 * spawned on the network. Several tests boot a second time partway through, because Lobby.Boot
 * clears the rows, the registrations and the plugin's static flags before starting over.
 */
using System.IO;
using System.Linq;
using ModMenu;
using UnityEngine;
using Xunit;

namespace Verdant.Tests
{
    public class MenuTests
    {
        [Fact]
        public void SettingsRows_SetTheirSettingClampedAndWhatListensFollows()
        {
            Lobby.Boot();
            // 200 lies past the setting's range, so the stored value is 85; a Setting row answers
            // with what the entry holds after the press, not with what was typed.
            Assert.Equal("Shard hit damage: 85", MenuApi.Press("Shard hit damage", "200"));
            Assert.Equal(85, Plugin.ShardDamage.Value);
            Assert.Equal("Crack warning ring & HUD alert: false", MenuApi.Press("Crack warning ring & HUD alert", "false"));
            Assert.False(Plugin.ShatterWarnings.Value);
            // The Conservatory flow's rarity follows the new weight at once, with no frames waited
            // in between.
            MenuApi.Press("Conservatory interior weight", "300");
            Assert.Equal(300, Game.Conservatory.LevelMatchingProperties.planetNames[0].Rarity);

            // Boot clears MenuApi.Rows before loading, so an empty list shows that Verdant adds no
            // rows when the Mod Menu plugin is not loaded.
            Lobby.Boot(modMenu: false);
            Assert.Empty(MenuApi.Rows);
        }

        [Fact]
        public void ChristmasRows_SetTheHostsAnswerNowAndAClientIsToldTheHostDecides()
        {
            Lobby.Boot();
            // The test-date row answers with the host's Auto decision for that date, not with the
            // stored entry.
            Assert.Equal("test date 1 Feb: off for everyone (Auto, 1 Feb (test date) is outside 1 Dec to 6 Jan)",
                MenuApi.Press("Christmas test date", "1 Feb"));
            Assert.Equal("Christmas On: on for everyone (set to On)", MenuApi.Press("Christmas", "On"));
            Assert.True(Plugin.Xmas.On);
            // Once the lobby is a client, Press refuses the host-only row before it runs, so the
            // Mode set by the host stays On.
            Lobby.BecomeClient(2);
            Assert.Equal("the host decides", MenuApi.Press("Christmas", "Off"));
            Assert.Equal(HolidayShared.ChristmasMode.On, Plugin.Xmas.Mode.Value);
        }

        [Fact]
        public void ShatterNow_OnVerdantOnly_Shatters5mAhead()
        {
            Lobby.Boot();
            // The reason changes with the state: in orbit no moon is loaded; after "land" without
            // routing, the ship sits on 41-Experimentation.
            Assert.Equal("land on a moon first", MenuApi.Press("Shatter skylight now"));
            Game.Step("land");
            Assert.Equal("land on 33-Verdant first", MenuApi.Press("Shatter skylight now"));

            Lobby.LandOnVerdant();
            // A radius of 6 m reaches a player standing at the origin when the shard falls 5 m
            // ahead.
            Plugin.ShardRadius.Value = 6f;
            Assert.Equal("shattering skylight 5 m ahead", MenuApi.Press("Shatter skylight now"));
            Assert.Contains("Verdant: a skylight shatters above (0.0, 0.0, 5.0)", Lobby.Log.ToString());
            Assert.Contains("[HUD] (!) Skylight cracking!", Lobby.Log.ToString());
            // wait=2.7 runs 27 frames of 0.1 s, which is past the default 2.6 s telegraph, so the
            // shard has fallen and hit.
            Lobby.Wait(2.7f);
            Assert.Equal(70, Game.Player.health);
        }

        [Fact]
        public void RouteRow_RoutesFromOrbitOnly()
        {
            Lobby.Boot();
            // Routing works only from orbit; the second press is blocked because currentLevel is
            // already levels[1].
            Assert.Equal("routed the ship to 33 Verdant", MenuApi.Press("Route ship to 33-Verdant"));
            Assert.Same(Game.Round.levels[1], Game.Round.currentLevel);
            Assert.Equal("already routed to 33-Verdant", MenuApi.Press("Route ship to 33-Verdant"));

            Lobby.Boot();
            Game.Round.travellingToNewLevel = true;
            Assert.Equal("already travelling", MenuApi.Press("Route ship to 33-Verdant"));
            // Landing leaves travellingToNewLevel set, yet the reply is "in orbit only", so the
            // landed check answers ahead of the travelling check.
            Game.Step("land");
            Assert.Equal("in orbit only", MenuApi.Press("Route ship to 33-Verdant"));
            Assert.Same(Game.Round.levels[0], Game.Round.currentLevel);
        }

        [Fact]
        public void TeleportRows_MoveThePlayerOnceLanded()
        {
            Lobby.Boot();
            Assert.Equal("land on a moon first", MenuApi.Press("Teleport: Ship"));
            Lobby.LandOnVerdant();
            Assert.Equal("teleported to dome atrium", MenuApi.Press("Teleport: Dome Atrium"));
            Assert.Equal("(60.0, 0.5, 0.0)", Game.Player.transform.position.ToString());
            // The main entrance stands at (30, 0, 40) and its entrance point lies 2 m back along
            // z, so the player arrives at (30, 0.3, 38), raised 0.3 m; the fire exit at (-40, 0,
            // 55) gives (-40, 0.3, 53) the same way.
            Assert.Equal("teleported to main entrance", MenuApi.Press("Teleport: Main Entrance (outside)"));
            Assert.Equal("(30.0, 0.3, 38.0)", Game.Player.transform.position.ToString());
            Assert.Equal("teleported to fire exit", MenuApi.Press("Teleport: Fire Exit (outside)"));
            Assert.Equal("(-40.0, 0.3, 53.0)", Game.Player.transform.position.ToString());
            Assert.False(Game.Player.isInHangarShipRoom);
            Assert.Equal("teleported to the ship", MenuApi.Press("Teleport: Ship"));
            Assert.Equal(Game.Round.middleOfShipNode.position.ToString(), Game.Player.transform.position.ToString());
            Assert.True(Game.Player.isInHangarShipRoom && Game.Player.isInElevator && !Game.Player.isInsideFactory);
        }

        [Fact]
        public void SpawnRows_SpawnANetworkedItemWorthTheRowsDollars()
        {
            Lobby.LandOnVerdant();
            foreach (FloraScrap.ScrapSpec spec in FloraScrap.Specs)
            {
                Assert.StartsWith("spawned " + spec.DisplayName + " ($", MenuApi.Press("Spawn " + spec.DisplayName));
                // Last() is taken to be the item the press just made, since each press adds one
                // more grabbable object.
                GrabbableObject item = Object.FindObjectsOfType<GrabbableObject>().Last();
                Assert.Equal(spec.DisplayName, item.itemProperties.itemName);
                Assert.InRange(item.scrapValue, spec.MinDollars, spec.MaxDollars);
                Assert.True(item.GetComponent<Unity.Netcode.NetworkObject>().IsSpawned);
                Assert.Equal("Value: $" + item.scrapValue, item.GetComponentInChildren<ScanNodeProperties>().subText);
            }

            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "verdant_scrap");
            // The bundle is moved aside only while Boot loads, and the finally block puts it back
            // so later tests still find it; the spawn row stays blocked because the bundle is read
            // only at start.
            File.Move(bundle, bundle + ".away");
            try { Lobby.Boot(); }
            finally { File.Move(bundle + ".away", bundle); }
            Assert.Equal("scrap bundle not loaded", MenuApi.Press("Spawn Seed canister"));
        }
    }
}

/*
 * Tests for the Verdant skylight hazard, run in a simulated lobby. They cover host-rolled storm
 * shatters sent to clients, the local warn-then-damage sequence, a client replaying the host's
 * shatter, and finding the dome's panels on landing. Each test sets lobby state and Plugin config
 * values, advances simulated time with Lobby.Wait, then checks sent messages, log text, player
 * health and the ring lights. Storm clears the sent messages after settling, so each count starts
 * at zero.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Verdant.Tests
{
    public class SkylightTests
    {
        /// <summary>
        /// Message name used to pick shatter messages out of everything the lobby sent.
        /// </summary>
        private const string Shatter = "zenlebex.verdant.shatter";

        // Stormy on 33-Verdant, a shatter every 2 s at 100% (once the last roll's wait is over), one client connected.
        private static void Storm(string weather = "Stormy")
        {
            Lobby.LandOnVerdant(weather);
            Plugin.SkylightShatterChance.Value = 100f;
            Plugin.ShatterIntervalSeconds.Value = 2f;
            Lobby.Net.ConnectedClientsIds.Add(4);
            Lobby.Wait(7f);
            // Shatters sent during the settling wait would otherwise inflate the counts below.
            Lobby.Messages.Sent.Clear();
        }

        [Fact]
        public void StormShatter_TheHostCracksAPanelEveryIntervalAndTellsEachClient()
        {
            Storm();
            Game.Step("Teleport: Dome Atrium");
            // 10.05 s spans five 2 s intervals, and the extra 0.05 s gives the fifth interval a
            // frame to roll in.
            Lobby.Wait(10.05f);
            int shatters = Lobby.SentCount(Shatter);
            Assert.InRange(shatters, 4, 5);   // one a 2 s interval, rolled on the first frame past it
            // Client 4 is the only client Storm connects, so every shatter message must be
            // addressed to it.
            Assert.All(Lobby.Messages.Sent.Where(m => m.Name == Shatter), m => Assert.Equal(4ul, m.ClientId));
            Assert.Contains("[HUD] (!) Skylight cracking!", Lobby.Log.ToString());   // played here too
        }

        [Fact]
        public void StormShatter_NotInClearWeatherInOrbitOffVerdantOrSwitchedOff()
        {
            Storm("None");
            Lobby.Wait(5f);
            Assert.Equal(0, Lobby.SentCount(Shatter));

            Storm();
            Plugin.SkylightHazards.Value = false;
            Lobby.Wait(5f);
            Assert.Equal(0, Lobby.SentCount(Shatter));

            Storm();
            Game.Round.shipHasLanded = false;
            Lobby.Wait(5f);
            Assert.Equal(0, Lobby.SentCount(Shatter));

            Storm();
            // The weather is set back to Stormy so the only difference is that the current level
            // is not Verdant.
            Game.Round.currentLevel = Game.Round.levels[0];
            Game.Round.currentLevel.currentWeather = LevelWeatherType.Stormy;
            Lobby.Wait(5f);
            Assert.Equal(0, Lobby.SentCount(Shatter));
        }

        [Fact]
        public void StormShatter_RainScalesTheChance()
        {
            Storm("Rainy");
            Plugin.RainyChanceScale.Value = 0.1f;
            Lobby.Wait(20.05f);
            // At a 0.1 scale about one of ten rolls should hit; the upper bound of 7 only guards
            // against every roll firing.
            Assert.InRange(Lobby.SentCount(Shatter), 0, 7);   // about 1 in 10 rolls, never all

            Plugin.RainyChanceScale.Value = 1.5f;
            int before = Lobby.SentCount(Shatter);
            Lobby.Wait(10f);
            // A 1.5 scale on a 100% chance gives the same 4 to 5 shatters as a plain storm, so the
            // scaled chance acts as a certain hit.
            Assert.InRange(Lobby.SentCount(Shatter) - before, 4, 5);
        }

        [Fact]
        public void Shatter_WarnsAPlayerInRangeThenTheShardsHitUnlessCovered()
        {
            Lobby.LandOnVerdant();
            PlayerAt(new Vector3(10f, 0f, 10f));
            // The player stands 1 unit from the impact point, so a ring appears and 25 damage
            // lands between 0.8 s and 1.2 s.
            SkylightHazard.SpawnLocalSequence(new Vector3(11f, 0f, 10f), new Vector3(11f, 26f, 10f), 1f, 3f, 25, 7);
            Assert.Single(Rings());
            Assert.Contains("[HUD] (!) Skylight cracking!", Lobby.Log.ToString());
            Lobby.Wait(0.8f);
            Assert.Equal(100, Game.Player.health);
            Lobby.Wait(0.4f);
            Assert.Equal(75, Game.Player.health);
            Assert.Empty(Rings());

            Lobby.LandOnVerdant();
            PlayerAt(new Vector3(10f, 0f, 10f));
            // The collider sits 4 units above the player, between them and the panel, and keeps
            // the shards off.
            BoxCollider awning = new GameObject("Awning").AddComponent<BoxCollider>();
            awning.transform.position = new Vector3(10f, 4f, 10f);
            SkylightHazard.SpawnLocalSequence(new Vector3(11f, 0f, 10f), new Vector3(11f, 26f, 10f), 1f, 3f, 25, 7);
            Lobby.Wait(1.2f);
            Assert.Equal(100, Game.Player.health);

            Lobby.LandOnVerdant();
            PlayerAt(new Vector3(10f, 0f, 10f));
            // An impact point 4 units away gives no ring, no HUD line and no damage.
            SkylightHazard.SpawnLocalSequence(new Vector3(14f, 0f, 10f), new Vector3(14f, 26f, 10f), 1f, 3f, 25, 7);
            Assert.Empty(Rings());
            Lobby.Wait(1.2f);
            Assert.Equal(100, Game.Player.health);
            Assert.DoesNotContain("[HUD]", Lobby.Log.ToString());

            Lobby.LandOnVerdant();
            // With warnings off, the ring is skipped but the shards still hit.
            Plugin.ShatterWarnings.Value = false;
            PlayerAt(new Vector3(10f, 0f, 10f));
            SkylightHazard.SpawnLocalSequence(new Vector3(11f, 0f, 10f), new Vector3(11f, 26f, 10f), 1f, 3f, 25, 7);
            Assert.Empty(Rings());
            Lobby.Wait(1.2f);
            Assert.Equal(75, Game.Player.health);
        }

        [Fact]
        public void AClient_PlaysTheHostsShatterWithTheHostsValues()
        {
            Storm();
            Plugin.ShardDamage.Value = 40;
            Plugin.TelegraphSeconds.Value = 1f;
            PlayerAt(new Vector3(10f, 0f, 10f));
            // The host's message is captured with damage set to 40 and a 1 s telegraph.
            SkylightHazard.TriggerAt(new Vector3(11f, 0f, 10f), new Vector3(11f, 26f, 10f));
            byte[] message = Lobby.Messages.Sent.Single(m => m.Name == Shatter).Bytes;

            Lobby.LandOnVerdant();
            Lobby.BecomeClient(4);
            PlayerAt(new Vector3(10f, 0f, 10f));
            Lobby.Wait(0.6f);   // Net.Tick registers the handler
            Lobby.Messages.Receive(Shatter, 9, message);   // not from the host: dropped
            Lobby.Messages.Receive(Shatter, Unity.Netcode.NetworkManager.ServerClientId, message);
            Assert.Single(Rings());
            Lobby.Wait(1.1f);
            // Health of 60 matches the host's 40 damage, and 1.1 s is past its 1 s telegraph.
            Assert.Equal(60, Game.Player.health);
        }

        [Fact]
        public void TheDome_LoadingVerdantFindsThePanelsAndTheirCentre()
        {
            Lobby.LandOnVerdant();
            // This compares Vector3's formatted string, which keeps one decimal.
            Assert.Equal("(60.0, 0.0, 0.0)", SkylightHazard.DomeWorldCenter.ToString());
            Assert.Contains("Verdant: Verdant has 7 skylight panels", Lobby.Log.ToString());
        }

        private static void PlayerAt(Vector3 at) => Game.Player.transform.position = at;

        /// <summary>
        /// Rings are found as Light components whose objects carry the ring name.
        /// </summary>
        private static GameObject[] Rings() =>
            Object.FindObjectsOfType<Light>().Select(l => l.gameObject).Where(g => g.name == "Verdant.ShatterRing").ToArray();
    }
}

/*
 * Lets the host crack Verdant's skylight panels in bad weather, and plays each crack on this
 * player's game. OnVerdantSceneLoaded gathers the panels, derives DomeWorldCenter and clears what
 * earlier rounds left; until it runs, Tick finds no panel. Tick lands the queued sequences whose
 * time has come. Then, on the host and once per interval, it rolls and hands a panel to TriggerAt,
 * which sends the settings and a seed out through Net.BroadcastShatter. SpawnLocalSequence queues
 * one shatter with an optional warning, and Land scatters the shards and damages the uncovered
 * local player in range.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Verdant
{
    /// <summary>
    /// The skylight storm hazard: in Stormy or Rainy weather the host cracks an overhead dome panel now and then,
    /// and every player plays the same telegraphed shard fall from the host's values.
    /// </summary>
    internal static class SkylightHazard
    {
        private const int ShardCount = 12;

        private sealed class Sequence
        {
            public Vector3 Ground, Roof;
            public float Radius, LandsAt;
            public int Damage, Seed;
            public GameObject Ring;
        }

        private static readonly List<Transform> Panels = new List<Transform>();
        private static readonly List<Sequence> Pending = new List<Sequence>();
        private static GameObject _glass;
        private static float _nextRoll;

        private static PlayerControllerB LocalPlayer => StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;

        /// <summary>The ground point under the centre of the dome's skylight panels.</summary>
        internal static Vector3 DomeWorldCenter { get; private set; }

        internal static void OnVerdantSceneLoaded(Scene s)
        {
            Panels.Clear();
            Vector3 sum = Vector3.zero;
            foreach (Transform t in Object.FindObjectsOfType<Transform>())
            {
                // Matches by name prefix, so any transform named Skylight..., a crown as well as
                // panels, counts. With a crown at (60, 27, 0) and six panels at radius 3 around
                // (60, 26, 0), the mean is (60, 26.1, 0), and GroundBelow drops it to the ground
                // at (60, 0, 0).
                if (t.name.StartsWith("Skylight"))
                {
                    Panels.Add(t);
                    sum += t.position;
                }
            }
            // With no panels, DomeWorldCenter keeps its earlier value.
            if (Panels.Count > 0)
                DomeWorldCenter = GroundBelow(sum / Panels.Count);
            // Sequences queued before the load are dropped without landing.
            foreach (Sequence q in Pending)
                if (q.Ring != null) Object.Destroy(q.Ring);
            Pending.Clear();
            if (_glass != null) Object.Destroy(_glass);   // the last round's fallen glass
            Plugin.Log.LogInfo("Verdant: " + s.name + " has " + Panels.Count + " skylight panels, dome centre " + DomeWorldCenter);
        }

        internal static void Tick()
        {
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                if (Time.time < Pending[i].LandsAt) continue;
                Sequence q = Pending[i];
                Pending.RemoveAt(i);
                Land(q);
            }

            if (Time.time < _nextRoll) return;
            // The next roll is scheduled before the checks, so ticks off the host or in orbit
            // still use up the interval.
            _nextRoll = Time.time + Plugin.ShatterIntervalSeconds.Value;
            StartOfRound sor = StartOfRound.Instance;
            if (!Net.IsHost || !Plugin.SkylightHazards.Value || sor == null || !sor.shipHasLanded || !Plugin.IsOnVerdant())
                return;
            LevelWeatherType weather = sor.currentLevel.currentWeather;
            if (weather != LevelWeatherType.Stormy && weather != LevelWeatherType.Rainy) return;
            // A percentage: a chance of 20 scaled by 0.5 in rain gives 10, so about one roll in
            // ten shatters.
            float chance = Plugin.SkylightShatterChance.Value * (weather == LevelWeatherType.Rainy ? Plugin.RainyChanceScale.Value : 1f);
            // Panels destroyed since the load compare equal to null and are dropped here.
            Panels.RemoveAll(p => p == null);
            if (Panels.Count == 0 || Random.Range(0f, 100f) >= chance) return;
            Transform panel = Panels[Random.Range(0, Panels.Count)];
            TriggerAt(GroundBelow(panel.position), panel.position);
        }

        /// <summary>The host's shatter at that point now, with the settings' values, on every player.</summary>
        internal static void TriggerAt(Vector3 ground, Vector3 roof)
        {
            Plugin.Log.LogInfo("Verdant: a skylight shatters above " + ground);
            // The seed is 1 or more. Each player seeds its own System.Random with it in Land, so
            // all of them scatter the shards alike.
            Net.BroadcastShatter(ground, roof, Plugin.TelegraphSeconds.Value, Plugin.ShardRadius.Value,
                Plugin.ShardDamage.Value, Random.Range(1, int.MaxValue));
        }

        /// <summary>One shatter on this player's own game: the warning now, the shards after the telegraph.</summary>
        internal static void SpawnLocalSequence(Vector3 ground, Vector3 roof, float telegraphSec, float radius, int damage, int seed)
        {
            // LandsAt counts from this player's own Time.time when the sequence arrives.
            Sequence q = new Sequence { Ground = ground, Roof = roof, Radius = radius, Damage = damage, Seed = seed, LandsAt = Time.time + telegraphSec };
            PlayerControllerB me = LocalPlayer;
            // Only a player already within the radius when the sequence arrives gets the ring and
            // the tip; one who walks in later is still hit.
            if (Plugin.ShatterWarnings.Value && me != null && Vector3.Distance(me.transform.position, ground) <= radius)
            {
                q.Ring = new GameObject("Verdant.ShatterRing");
                q.Ring.transform.position = ground;
                Light glow = q.Ring.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.25f, 0.15f);
                glow.range = radius;
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip("Skylight cracking!", "Glass is about to fall here: get clear or under cover.", true);
            }
            Pending.Add(q);
        }

        // The shards land, scattered alike on every player by the seed; the local player in the open below takes the damage.
        private static void Land(Sequence q)
        {
            System.Random rng = new System.Random(q.Seed);
            if (_glass == null) _glass = new GameObject("Verdant.FallenGlass");
            for (int i = 0; i < ShardCount; i++)
            {
                float r = q.Radius * (float)rng.NextDouble(), a = (float)(rng.NextDouble() * 2.0 * System.Math.PI);
                GameObject shard = new GameObject("Verdant.GlassShard");
                shard.transform.SetParent(_glass.transform, false);
                shard.transform.position = q.Ground + new Vector3(r * (float)System.Math.Cos(a), 0.05f, r * (float)System.Math.Sin(a));
            }
            PlayerControllerB me = LocalPlayer;
            if (me != null && !me.isPlayerDead && Vector3.Distance(me.transform.position, q.Ground) <= q.Radius)
            {
                // cover: anything overhead short of the roof panel itself (the ray stops a metre below it)
                Vector3 head = me.transform.position + Vector3.up;
                // With the roof at 26 and the player's feet at 0, the ray reaches from y 1 to y
                // 25; any collider on the mask in that span counts as cover and stops the damage.
                if (!Physics.Raycast(head, Vector3.up, out RaycastHit _, q.Roof.y - head.y - 1f,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    me.DamagePlayer(q.Damage);
            }
            if (q.Ring != null) Object.Destroy(q.Ring);
        }

        private static Vector3 GroundBelow(Vector3 p)
        {
            StartOfRound sor = StartOfRound.Instance;
            int mask = sor != null ? sor.collidersAndRoomMaskAndDefault : ~0;
            // Looks at most 100 m down. On a miss the point itself is kept, so a panel over
            // nothing lands its shards at its own height.
            return Physics.Raycast(p, Vector3.down, out RaycastHit hit, 100f, mask, QueryTriggerInteraction.Ignore) ? hit.point : p;
        }
    }
}

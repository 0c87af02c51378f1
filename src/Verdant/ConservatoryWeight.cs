/*
 * Finds the Conservatory dungeon asset through reflection, with no compile-time reference to
 * LethalLevelLoader, and writes the configured weight into the Rarity of each of its planet
 * entries. Tick polls Apply at most every two seconds until Apply reports done. Reapply runs Apply
 * at once and resets the same flag. _edfType is cached across tries, so the assembly scan stops
 * once the type is found.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace Verdant
{
    // The Conservatory interior's spawn weight, clamped to 0..99999 and set once on
    // LethalLevelLoader's dungeon asset, on every planet entry it matches.
    internal static class ConservatoryWeight
    {
        private const string DungeonName = "Conservatory";
        /// <summary>
        /// Stays null, and the assembly scan repeats, until some loaded assembly supplies the type.
        /// </summary>
        private static Type _edfType;
        /// <summary>
        /// Holds Apply's last result; once true, Tick does nothing more, even after a failure.
        /// </summary>
        private static bool _done;
        private static float _nextTry;

        internal static void Tick()
        {
            if (_done || Time.unscaledTime < _nextTry)
            {
                return;
            }
            // Scheduled before Apply, so a false result waits: a try at unscaledTime 10.3 makes
            // the next one 12.3.
            _nextTry = Time.unscaledTime + 2f;
            _done = Apply();
        }

        // Applies now rather than waiting for the next try.
        internal static void Reapply() { _done = Apply(); }

        // false when the target isn't there yet (LLL loads its assets in the background)
        private static bool Apply()
        {
            try
            {
                if (_edfType == null)
                {
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if ((_edfType = a.GetType("LethalLevelLoader.ExtendedDungeonFlow", false)) != null)
                        {
                            break;
                        }
                    }
                }
                if (_edfType == null)
                {
                    return false;                            // no LLL loaded yet
                }
                // FindObjectsOfTypeAll also returns loaded assets that are not in any scene, so
                // the flow is found before a dungeon is built.
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(_edfType))
                {
                    string name = Member(o, "DungeonName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) as string;
                    if (name != DungeonName)
                    {
                        continue;
                    }
                    // Member returns null for a null owner, so a missing LevelMatchingProperties
                    // gives a null list and moves on to the next asset.
                    IList planets = Member(Member(o, "LevelMatchingProperties",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                        "planetNames", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) as IList;
                    if (planets == null)
                    {
                        continue;
                    }
                    // For example, -5 becomes 0 and 150000 becomes 99999.
                    int w = Mathf.Clamp(Plugin.ConservatoryWeight.Value, 0, 99999);
                    foreach (object entry in planets)              // StringWithRarity { Name; Rarity }
                    {
                        if (entry == null)
                        {
                            continue;
                        }
                        // Looked up on each entry's runtime type; an entry without a Rarity
                        // property keeps its old value.
                        PropertyInfo rarity = entry.GetType().GetProperty("Rarity",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (rarity != null)
                        {
                            rarity.SetValue(entry, w);
                        }
                    }
                    Plugin.Log.LogInfo($"Conservatory interior weight set to {w} on 33-Verdant");
                    // Only the first asset named Conservatory that has a planet list is changed.
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Conservatory weight: " + e.Message);   // logged once, then never retried
                return true;
            }
            // No matching asset with a planet list yet, so Tick tries again later.
            return false;
        }

        // A property, a field, or the compiler's auto-property backing field of that name.
        private static object Member(object o, string name, BindingFlags f)
        {
            if (o == null)
            {
                return null;
            }
            Type t = o.GetType();
            PropertyInfo p = t.GetProperty(name, f);
            if (p != null)
            {
                return p.GetValue(o);
            }
            // For the name "Rarity" this falls back to the field "<Rarity>k__BackingField".
            FieldInfo fi = t.GetField(name, f) ?? t.GetField("<" + name + ">k__BackingField", f);
            return fi == null ? null : fi.GetValue(o);
        }
    }
}

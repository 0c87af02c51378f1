// Stand-in for the Mod Menu plugin (zenlebex.lethalcompany.modmenu): its MenuApi keeps the rows a mod adds and
// presses one by label as a player would. Not the Mod Menu: no UI.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "0.3.6")]
    public class ModMenuPlugin : BaseUnityPlugin { }

    public static class MenuApi
    {
        public sealed class Row
        {
            public string Tab, Label, Tooltip;
            public bool HostOnly, Cheat;
            public Func<string> Blocked;
            public Func<string, string> Press;
        }

        public static List<Row> Rows { get; } = new List<Row>();

        public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool hostOnly, bool cheat, Func<string> blocked, string tooltip) =>
            Add(tab, label, hostOnly, cheat, blocked, tooltip, option => set(option == null ? !get() : bool.Parse(option)));

        public static void Choice(string tab, string label, string[] options, Func<int, string> pick, bool hostOnly, bool cheat, Func<string> blocked, string tooltip) =>
            Add(tab, label, hostOnly, cheat, blocked, tooltip, option =>
                Array.IndexOf(options, option) is int i && i >= 0 ? pick(i) : "pick one of: " + string.Join(", ", options));

        public static void Button(string tab, string label, Func<string> action, bool hostOnly, bool cheat, Func<string> blocked, string tooltip) =>
            Add(tab, label, hostOnly, cheat, blocked, tooltip, _ => action());

        // A row for a config entry: pressed with a value it sets the entry, and answers what the entry holds.
        public static void Setting(string tab, ConfigEntryBase entry, string label, bool hostOnly, string tooltip, Func<string> blocked) =>
            Add(tab, label, hostOnly, false, blocked, tooltip, value =>
            {
                if (value != null) entry.SetSerializedValue(value);
                return label + ": " + entry.GetSerializedValue();
            });

        // The rows the builder adds go under the tab's tuning fold; here every row is shown alike.
        public static void Tuning(Action rows) => rows();

        // The menu's press: a blocked row answers its reason, a host-only row on a client that the host decides.
        public static string Press(string label, string option = null)
        {
            Row row = Rows.Find(r => r.Label == label);
            if (row == null) return "no row named " + label;
            string reason = row.Blocked?.Invoke();
            if (reason != null) return reason;
            NetworkManager nm = NetworkManager.Singleton;
            if (row.HostOnly && nm != null && nm.IsListening && !nm.IsServer) return "the host decides";
            return row.Press(option);
        }

        private static void Add(string tab, string label, bool hostOnly, bool cheat, Func<string> blocked, string tooltip, Func<string, string> press) =>
            Rows.Add(new Row { Tab = tab, Label = label, HostOnly = hostOnly, Cheat = cheat, Blocked = blocked, Tooltip = tooltip, Press = press });
    }
}

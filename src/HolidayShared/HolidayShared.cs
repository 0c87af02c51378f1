using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using ModMenu;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HolidayShared
{
    // Christmas, shared.
    //
    // The host decides and every client follows. The host's answer goes out either on the
    // caller's own frame or on a pair of named messages (an ask and a yes/no answer).

    internal static class Season
    {
        // From 1 December to 6 January.
        internal static bool IsChristmas(DateTime day)
        {
            // Both ends are inclusive: 6 Jan is in and 7 Jan is out, and 30 Nov is out.
            return day.Month == 12 || (day.Month == 1 && day.Day <= 6);
        }

        // The host's answer.
        internal static bool Decide(ChristmasMode mode, DateTime today)
        {
            return mode == ChristmasMode.On || (mode == ChristmasMode.Auto && IsChristmas(today));
        }

        // The date Auto goes by, and whether the test date is what set it.
        internal static DateTime Today(string testDate, DateTime now, out bool overridden)
        {
            DateTime test;
            overridden = TryParse(testDate, now, out test);
            // A blank or unparsable test date falls back to the real date, and overridden stays
            // false.
            return overridden ? test : now.Date;
        }

        // "2026-12-24", or just "12-24" for this year.
        internal static bool TryParse(string testDate, DateTime now, out DateTime day)
        {
            day = default(DateTime);
            string s = (testDate ?? "").Trim();
            if (s.Length == 0)
            {
                return false;
            }
            if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                return true;
            }
            // For example, "12-24" in 2025 becomes 2025-12-24. "02-29" fails in a non-leap year,
            // so the real date is used.
            return DateTime.TryParseExact(now.Year + "-" + s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
        }

        // What Auto decided, for the line the host reads.
        internal static string Why(ChristmasMode mode, DateTime today, bool overridden)
        {
            if (mode == ChristmasMode.On)
            {
                return "set to On";
            }
            if (mode == ChristmasMode.Off)
            {
                return "set to Off";
            }
            // The date is formatted the same way on every machine, for example "24 Dec" or "1 Feb
            // (test date)".
            string date = today.ToString("d MMM", CultureInfo.InvariantCulture) + (overridden ? " (test date)" : "");
            return IsChristmas(today) ? "Auto, " + date + " is in 1 Dec to 6 Jan" : "Auto, " + date + " is outside 1 Dec to 6 Jan";
        }
    }

    internal sealed class Holiday
    {
        internal readonly ConfigEntry<ChristmasMode> Mode;
        internal readonly ConfigEntry<string> TestDate;

        private readonly string _tag;
        private readonly ManualLogSource _log;
        // Sends the field in the caller's own frame (server only); null uses our own messages.
        private readonly Action _broadcast;
        private readonly string _msgAsk;
        private readonly string _msgState;

        private NetworkManager _nm;
        private bool _ownRegistered;
        private bool _decided;
        private bool _hostOn;
        private bool _hostKnown;
        private bool _hostWord;
        private bool _last;
        private float _nextDateCheck;
        private float _nextAsk;
        private int _asks;
        private bool _wasLanded;

        internal event Action<bool> Changed;

        internal Holiday(ConfigFile config, ManualLogSource log, string tag, Action broadcast = null)
        {
            _tag = tag;
            _log = log;
            _broadcast = broadcast;
            _msgAsk = tag + ".Xmas.Ask";
            _msgState = tag + ".Xmas";

            Mode = config.Bind("Holiday", "Christmas", ChristmasMode.Auto,
                "Christmas decorations. Auto: on from 1 December to 6 January by the host's date. " +
                "On or Off: always. The host's setting counts for everyone; a client follows the host, " +
                "and stays off when the host doesn't have it.");
            TestDate = config.Bind("Holiday", "ChristmasTestDate", "",
                "Testing: the date Auto pretends it is, as 2026-12-24 or 12-24 (this year). " +
                "Blank uses the real date.");

            Mode.SettingChanged += (s, e) => Decide("Christmas set to " + Mode.Value);
            TestDate.SettingChanged += (s, e) => Decide("test date " +
                (string.IsNullOrWhiteSpace(TestDate.Value) ? "cleared" : TestDate.Value));

            GameObject go = new GameObject("HolidayRunner." + tag);
            // The runner is kept out of saved scenes and survives scene loads, so ticking never
            // stops.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<HolidayRunner>().Holiday = this;
        }

        // The host decides in a lobby. A client follows: the host's word while they have it here,
        // nothing while they don't (their binding is never written).
        internal bool On
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening)
                {
                    return false;
                }
                if (nm.IsServer)
                {
                    if (!_decided)
                    {
                        // The first call in a lobby can come from another mod before any tick has
                        // run.
                        Decide("lobby opened");   // a mod asked before our first tick
                    }
                    return _hostOn;
                }
                // A client stays off until the host's word arrives, and also when the host sends
                // none.
                return _hostKnown && _hostWord;
            }
        }

        // Why Christmas is on or off: the host's reason, or a client's source of it.
        internal string Why
        {
            get
            {
                if (!IsClient)
                {
                    return _why;
                }
                if (!_hostKnown)
                {
                    return "no word from the host";
                }
                return "the host's word";
            }
        }

        private string _why = "not in a lobby";

        internal bool IsClient
        {
            get { NetworkManager nm = NetworkManager.Singleton; return nm != null && nm.IsListening && !nm.IsServer; }
        }

        internal bool IsHost
        {
            get { NetworkManager nm = NetworkManager.Singleton; return nm != null && nm.IsListening && nm.IsServer; }
        }

        // The frame's Christmas field, for a host writing it.
        internal byte Field
        {
            get { return (byte)(On ? 1 : 0); }
        }

        // The host's answer, written for whoever receives it.
        internal void WriteField(FastBufferWriter w)
        {
            byte field = Field;
            // A single byte, with only bit 0 meaningful to ReadField.
            w.WriteValueSafe(ref field);
        }

        // The host's field, off the frame (absent from a host that doesn't have Christmas).
        internal void ReadField(FastBufferReader r)
        {
            // A host without Christmas writes no field, so a frame that ends here clears the
            // host's word instead of reading past the end. The client then stays off.
            if (r.Position + 1 <= r.Length)
            {
                byte field;
                r.ReadValueSafe(out field);
                FromHost((field & 1) != 0);
            }
            else
            {
                FromHost(null);
            }
        }

        // The host's word: a client follows it, only while connected; null clears it.
        internal void FromHost(bool? on)
        {
            if (!IsClient)
            {
                return;
            }
            // This is worked out before the fields are overwritten, so the log line appears only
            // when the word actually changes. Refresh still runs every time.
            bool said = _hostKnown != on.HasValue || (_hostWord != (on ?? false));
            _hostKnown = on.HasValue;
            _hostWord = on ?? false;
            if (said)
            {
                _log.LogInfo(_tag + ": Christmas " + (on == true ? "on" : "off") + ", " +
                    (on.HasValue ? "the host's word" : "the host sends no Christmas field") + ".");
            }
            Refresh();
        }

        // The host's answer, and what changes it (the setting, the date). Log a change, and tell
        // the lobby.
        internal void Decide(string reason)
        {
            if (!IsHost)
            {
                return;
            }
            DateTime today = Season.Today(TestDate.Value, DateTime.Now, out bool overridden);
            bool now = Season.Decide(Mode.Value, today);
            _why = Season.Why(Mode.Value, today, overridden);
            bool opened = !_decided;
            bool changed = opened || now != _hostOn;
            // _decided and _hostOn are set before Refresh runs below, because Refresh reads On,
            // and On would otherwise call Decide again.
            _decided = true;
            _hostOn = now;
            if (!changed)
            {
                return;
            }
            _log.LogInfo(_tag + ": Christmas " + (now ? "on" : "off") + " (" + _why + "; " + reason + ").");
            Refresh();
            // The first decision in a lobby is not pushed. A client gets it by asking, or from the
            // caller's frame the next time one is sent. Only later changes go out to everyone.
            if (!opened)
            {
                Broadcast();     // the first decision goes out when someone asks for it
            }
        }

        // Tells the lobby the host's answer: through the caller's frame when there is one,
        // otherwise our own message to every client.
        internal void Broadcast()
        {
            if (!IsHost)
            {
                return;
            }
            if (_broadcast != null)
            {
                try { _broadcast(); }
                catch (Exception e) { _log.LogWarning(_tag + ": Christmas broadcast: " + e.Message); }
                return;
            }
            foreach (ulong id in NetworkManager.Singleton.ConnectedClientsIds)
            {
                // The host's own client id is skipped, since the host already holds the answer.
                if (id != NetworkManager.ServerClientId)
                {
                    SendState(id);
                }
            }
        }

        internal void Tick()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                if (_nm != null)
                {
                    EndSession();
                }
                // Outside a lobby On is false, so listeners hear "off" once when a session ends.
                Refresh();
                return;
            }
            // A different manager instance means a new session, so the old registrations and the
            // word it carried are dropped first.
            if (nm != _nm)
            {
                if (_nm != null)
                {
                    EndSession();
                }
                _nm = nm;
            }

            if (_broadcast == null)
            {
                TickOwnMessage(nm);   // our own pair of messages; the caller's frame carries it otherwise
            }

            if (nm.IsServer)
            {
                // The host decides again on landing, and every ten seconds in orbit, where the day can still turn.
                StartOfRound sor = StartOfRound.Instance;
                if (sor != null)
                {
                    bool landed = sor.shipHasLanded;
                    // Landing is caught on its rising edge only, so the host decides once per
                    // landing, not on every tick while it stays landed.
                    if (landed && !_wasLanded)
                    {
                        Decide("landing");
                    }
                    else if (sor.inShipPhase && Time.unscaledTime >= _nextDateCheck)
                    {
                        // The day can turn over in orbit, so it is checked again at most every ten
                        // seconds.
                        _nextDateCheck = Time.unscaledTime + 10f;
                        Decide("in orbit");
                    }
                    _wasLanded = landed;
                }
                else if (!_decided)
                {
                    Decide("lobby opened");
                }
            }
            Refresh();
        }

        // Out of a lobby: the client's word is gone with it, and the host decides again on the next.
        // Our messages die with the manager's handlers; drop the registration that went with it.
        private void EndSession()
        {
            // Handlers are removed only from the manager they were registered on. Failures are
            // swallowed because that manager may already be shutting down.
            if (_ownRegistered && _nm != null && _nm.CustomMessagingManager != null)
            {
                try { _nm.CustomMessagingManager.UnregisterNamedMessageHandler(_msgAsk); } catch { }
                try { _nm.CustomMessagingManager.UnregisterNamedMessageHandler(_msgState); } catch { }
            }
            _nm = null;
            _ownRegistered = false;
            // Clearing this makes the next lobby decide and log afresh as "lobby opened".
            _decided = false;
            _hostOn = false;
            _hostKnown = false;
            _hostWord = false;
            _why = "not in a lobby";
            _nextDateCheck = 0f;
            _nextAsk = 0f;
            _asks = 0;
            _wasLanded = false;
        }

        // Tells the listeners when Christmas turns on or off; one failing handler doesn't stop the rest.
        private void Refresh()
        {
            bool on = On;
            if (on == _last)
            {
                return;
            }
            // _last is stored before any handler runs, so a handler that reads On or sets off
            // another Refresh sees no second change.
            _last = on;
            // A local copy, so a handler that unsubscribes doesn't change the list being walked.
            Action<bool> changed = Changed;
            if (changed == null)
            {
                return;
            }
            foreach (Action<bool> handler in changed.GetInvocationList())
            {
                try { handler(on); }
                catch (Exception e) { _log.LogError(string.Format("{0}: Christmas {1} handler: {2}", _tag, on ? "on" : "off", e)); }
            }
        }

        // Anyone may ask (in a lobby); the host answers. The state message lands on every client.
        private void TickOwnMessage(NetworkManager nm)
        {
            if (!_ownRegistered)
            {
                CustomMessagingManager cmm = nm.CustomMessagingManager;
                if (nm.IsServer)
                {
                    // The server only answers asks, and it answers the asker alone. A client only
                    // listens for the state message.
                    cmm.RegisterNamedMessageHandler(_msgAsk, (sender, r) => SendState(sender));
                }
                else
                {
                    cmm.RegisterNamedMessageHandler(_msgState, (sender, r) => ReadField(r));
                }
                _ownRegistered = true;
            }

            if (!nm.IsServer && nm.IsConnectedClient && !_hostKnown && Time.unscaledTime >= _nextAsk)
            {
                // The client asks every 3 seconds for the first 10 tries (about 30 seconds), then
                // every 15 seconds until the host answers.
                _nextAsk = Time.unscaledTime + (_asks < 10 ? 3f : 15f);
                _asks++;
                Send(_msgAsk, NetworkManager.ServerClientId, null);
            }
        }

        private void SendState(ulong to)
        {
            Send(_msgState, to, WriteField);
        }

        private static void Send(string name, ulong to, Action<FastBufferWriter> write)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null)
            {
                return;
            }
            // The writer starts at 8 bytes and can grow to 64. An ask carries an empty payload.
            using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp, 64))
            {
                if (write != null)
                {
                    write(w);
                }
                nm.CustomMessagingManager.SendNamedMessage(name, to, w);
            }
        }
    }

    internal sealed class HolidayRunner : MonoBehaviour
    {
        internal Holiday Holiday;
        private float _next;

        private void Update()
        {
            if (Holiday == null || Time.unscaledTime < _next)
            {
                return;
            }
            // Ticks run every quarter second on unscaled time, so a changed time scale doesn't
            // slow them down.
            _next = Time.unscaledTime + 0.25f;
            try { Holiday.Tick(); }
            catch (Exception e) { Debug.LogWarning("Holiday tick: " + e.Message); }
        }
    }

    internal static class HolidayMenu
    {
        /// <summary>
        /// Same order as ModeNames; the menu index picks from both.
        /// </summary>
        private static readonly ChristmasMode[] Modes = new ChristmasMode[]
        {
            ChristmasMode.Auto, ChristmasMode.On, ChristmasMode.Off,
        };
        private static readonly string[] ModeNames = new string[] { "Auto", "On", "Off" };
        private static readonly string[] DateNames = new string[] { "real date", "24 Dec", "1 Feb" };
        /// <summary>
        /// Same order as DateNames. "02-01" lies outside the season so Off can be tested.
        /// </summary>
        private static readonly string[] Dates = new string[] { "", "12-24", "02-01" };

        /// <summary>
        /// This keeps the ModMenu calls inside their own method body, so those types are resolved
        /// only when Register actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register(string tab, Holiday holiday)
        {
            ModMenu.MenuApi.Choice(tab, "Christmas", ModeNames,
                i => SetMode(holiday, Modes[i]), true, false, () => NotHosting(holiday),
                "Auto: 1 Dec to 6 Jan by your date. The host's pick counts for everyone and swaps the decorations now");
            ModMenu.MenuApi.Choice(tab, "Christmas test date", DateNames,
                i => SetDate(holiday, i), true, false, () => NotHosting(holiday),
                "testing: the date Auto pretends it is (ChristmasTestDate), for everyone");
        }

        // A client still reads the buttons, and whatever it picks lands at the binding; only the host's pick is
        // the one the lobby follows, so it's the host the row waits on.
        private static string NotHosting(Holiday h) { return h.IsClient ? "the host decides" : null; }

        private static string SetMode(Holiday h, ChristmasMode mode)
        {
            // Assigning the value it already has raises no SettingChanged, so in that case the
            // click decides directly.
            bool same = h.Mode.Value == mode;
            h.Mode.Value = mode;
            if (same)
            {
                h.Decide("F6 row");
            }
            return Said(h, "Christmas " + mode);
        }

        private static string SetDate(Holiday h, int i)
        {
            // Same rule as for the mode; the comparison is on the exact stored string.
            bool same = h.TestDate.Value == Dates[i];
            h.TestDate.Value = Dates[i];
            if (same)
            {
                h.Decide("F6 row");
            }
            return Said(h, i == 0 ? "test date cleared" : "test date " + DateNames[i]);
        }

        // What the click made true, where it can know that: on a host, tonight's Christmas.
        private static string Said(Holiday h, string what)
        {
            if (!h.IsHost)
            {
                return what + ": saved; it counts when you host";
            }
            return what + ": " + (h.On ? "on" : "off") + " for everyone (" + h.Why + ")";
        }
    }
}

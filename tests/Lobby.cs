using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using LethalLib.Modules;
using ModMenu;
using Unity.Netcode;
using UnityEngine;
using Verdant;
using Xunit;

// The plugin and the engine are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Verdant.Tests
{
    // Each test starts as a player would: a fresh engine and config folder, then the example's start
    // (BepInEx loads the plugins, the game builds its world and hosts a lobby in orbit).
    internal static class Lobby
    {
        internal static StringWriter Log;

        internal static NetworkManager Net => NetworkManager.Singleton;
        internal static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

        internal static void Boot(bool modMenu = true, string configDir = null)
        {
            UnityEngine.Engine.Reset();
            Chainloader.PluginInfos.Clear();
            MenuApi.Rows.Clear();
            Items.scrapItems.Clear();
            FloraScrap.RegisteredItems.Clear();
            // Both flags are static and outlive a boot; if they are not cleared, a second boot
            // skips building scrap and setting the weight.
            Reset(typeof(FloraScrap), "_built");
            Reset(typeof(ConservatoryWeight), "_done");
            Paths.ConfigPath = configDir ?? Directory.CreateTempSubdirectory("verdant").FullName;
            // A fresh log for each boot, so Contains checks see only this boot's output.
            Console.SetOut(Log = new StringWriter());
            Game.Start(modMenu);
        }

        // Routed to 33-Verdant and landed there.
        internal static void LandOnVerdant(string weather = "None")
        {
            Boot();
            Game.Step("Route ship to 33-Verdant");
            Game.Step("land");
            Game.Step("weather=" + weather);
        }

        // The lobby as a client with that id, connected to the host.
        internal static void BecomeClient(ulong id)
        {
            // Shutdown drops the host's messaging manager and its handlers, so the client starts
            // with an empty Sent list.
            Net.Shutdown();
            Net.StartClient(id);
        }

        /// <summary>
        /// Invariant formatting, so 2.7 is never written as "2,7" under a culture that uses a
        /// decimal comma.
        /// </summary>
        internal static void Wait(float seconds) => Game.Step(FormattableString.Invariant($"wait={seconds}"));

        internal static int SentCount(string name) => Messages.Sent.Count(m => m.Name == name);

        private static void Reset(Type owner, string flag) =>
            owner.GetField(flag, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }
}

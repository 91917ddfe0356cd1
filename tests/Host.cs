/*
 * The loader's part for the tests, as example/ does it: a fresh BepInEx folder, the plug-in added to
 * a new GameObject with Chainloader.PluginInfos filled, then frames. Each Load takes the previous
 * plug-in away first, as a restart of the game would, and the log lines are kept for reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtraShopItems.Tests
{
    internal static class Host
    {
        internal static ShopItemsPlugin Plugin;
        internal static readonly List<string> Log = new List<string>();

        static Host() { ManualLogSource.LogEvent += (s, e) => Log.Add(e.ToString()); }

        /// <summary>Loads the plug-in with a new config folder; lines are written to its main .cfg first.</summary>
        internal static ShopItemsPlugin Load(params string[] cfg)
        {
            if (GameWorld.InShop) GameWorld.LeaveShop();
            if (Plugin != null) UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
            PhotonNetwork.Disconnect();
            GuiLoop.Reset();
            Paths.SetRoot(Path.Combine(Path.GetTempPath(), "esi-tests", Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Paths.ConfigPath);
            if (cfg.Length > 0) File.WriteAllLines(MainCfg, cfg);
            GameWorld.Boot();
            Log.Clear();
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(ShopItemsPlugin), typeof(BepInPlugin));
            Plugin = new GameObject("BepInEx_Manager").AddComponent<ShopItemsPlugin>();
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo(meta) { Instance = Plugin };
            Frames(1);
            return Plugin;
        }

        internal static string MainCfg => Path.Combine(Paths.ConfigPath, ShopItemsPlugin.Guid + ".cfg");

        internal static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.RunFrame(); }

        internal static string Line(string part) => Log.LastOrDefault(l => l.Contains(part));
    }
}

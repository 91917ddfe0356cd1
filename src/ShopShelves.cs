/*
 * Places up to three extra shelves on the host and rebuilds them on clients from the host's plans.
 * HostPlace picks a count, finds spots through ShopSpots, places each shelf through ShelfYard and
 * sends the token, theme and plans with ShelfSync. On a client, FromHost builds those plans, or
 * only restyles the shelves when the token matches a batch already standing. Token, HostTheme,
 * LastSpots and _client are shared by both paths. Look changes are delayed: LookChanged sets a
 * deadline, and Tick, called repeatedly, restyles once the deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ExtraShopItems
{
    // Host side: places the extra shelves in the empty places and sends them to the clients;
    // client side: builds the shelves the host sent.
    internal static class ShopShelves
    {
        internal const int MaxShelves = 3;
        private const float RestyleDelay = 0.25f;

        /// <summary>
        /// The reason text from Needed when auto shelves are on, otherwise null; it is appended to
        /// the host's log line.
        /// </summary>
        internal static string AutoNote;

        // Which batch of shelves is standing.
        internal static string Token;        // null = no current batch
        private static bool _client;         // sitting as a client: the host's choice wins

        // How many shelves really stand in this shop, host or client alike.
        internal static int Count { get { ShelfYard.Prune(); return ShelfYard.Live.Count; } }

        // The theme on screen: the host's copy when sitting as a client, else this player's choice.
        internal static ShelfTheme ShownTheme
        {
            // _client is set by FromHost and cleared by HostPlace and ForgetClient.
            get { return _client ? HostTheme : Themes.Resolve(ShopItemsPlugin.Options.Theme.Value); }
        }

        // -- host ------------------------------------------------------------

        // The host's choice, sent to every client: the look and where each shelf stands.
        internal static readonly List<string> LastSpots = new List<string>();
        /// <summary>
        /// Stays Classic until HostPlace or FromHost sets it.
        /// </summary>
        internal static ShelfTheme HostTheme = ShelfTheme.Classic;

        /// <summary>
        /// The plans placed in the current batch, kept so that Tick can republish them when the
        /// host's theme changes.
        /// </summary>
        private static readonly List<ShelfPlan> Plans = new List<ShelfPlan>();

        internal static int HostPlace(Settings o, ShopManager shop)
        {
            ShelfYard.Prune();
            // already built this shop: keep what is standing.
            if (ShelfYard.Live.Count > 0) return ShelfYard.Live.Count;

            _client   = false;
            LastSpots.Clear();
            Plans.Clear();
            AutoNote  = null;

            // A ShelfCount of 5 becomes 3, and -1 becomes 0.
            int want = Mathf.Clamp(o.ShelfCount.Value, 0, MaxShelves);
            if (o.AutoShelves.Value && want > 0)
            {
                // The shelves the shop needs are added when they are more than the setting, up
                // to MaxShelves; Needed's note is kept for the log and the panel.
                want = Mathf.Min(Mathf.Max(want, Needed(shop, o, out AutoNote)), MaxShelves);
            }

            var theme = Themes.Resolve(o.Theme.Value);
            HostTheme = theme;
            // Each batch gets a fresh 8-hex-character token, so clients can tell a new layout from
            // a repeat of the one they built.
            Token = Guid.NewGuid().ToString("N").Substring(0, 8);

            if (want > 0)
            {
                var look = o.Look(theme);
                // Find may return fewer plans than wanted, and Plans.Count gives each placed shelf
                // its index.
                foreach (var plan in ShopSpots.Find(want))
                {
                    ShelfYard.Place(plan, look, true, Plans.Count);
                    Plans.Add(plan);
                    // The column count is the layout's columns; "UW@4.0h1.40" gives 2. A Clear of 1
                    // or 2 adds a back-room or fixed-place note.
                    LastSpots.Add(plan.Id + " (" + ShelfFrame.Layout(plan.Layout).Columns.Count + " columns, " + ShelfFrame.WidthOf(plan.Layout).ToString("0.00") + " m" + (plan.Clear == PropRules.Back ? ", back room" : plan.Clear == PropRules.Forced ? ", fixed place" : "") + ")");
                }
            }

            // Publish is called even when no shelf was placed.
            ShelfSync.Publish(Token, theme, Plans);

            ShopItemsPlugin.Log.LogInfo("[SHELF] " + Plans.Count +
                " extra shelf/shelves (" + Themes.Title(theme) + ")" +
                (Plans.Count > 0 ? ": " + string.Join(", ", LastSpots.ToArray())
                                  : (want > 0 ? ": no free spot in this shop" : "")) +
                (AutoNote != null ? " | auto: " + AutoNote : ""));
            return Plans.Count;
        }

        // How many extra shelves the shop asks for, and what it asks them for.
        private static int Needed(ShopManager s, Settings o, out string note)
        {
            note = null;
            // Holds one slot per item volume; demand and free are indexed by the volume's integer
            // value.
            int size  = Enum.GetValues(typeof(SemiFunc.itemVolume)).Length;
            int[] demand = new int[size];
            // With FillEverySpot, every listed item counts. Otherwise only as many as the shop's
            // target amount for that list are counted.
            Tally(s.potentialItems,            demand, o.FillEverySpot.Value ? int.MaxValue : s.itemSpawnTargetAmount);
            Tally(s.potentialItemConsumables,  demand, o.FillEverySpot.Value ? int.MaxValue : s.itemConsumablesAmount);
            Tally(s.potentialItemUpgrades,     demand, o.FillEverySpot.Value ? int.MaxValue : s.itemUpgradesAmount);
            Tally(s.potentialItemHealthPacks,  demand, o.FillEverySpot.Value ? int.MaxValue : s.itemHealthPacksAmount);

            int[] free = new int[size];
            var vols = UnityEngine.Object.FindObjectsByType<ItemVolume>(UnityEngine.FindObjectsSortMode.None);
            foreach (var iv in vols)
            {
                // Secret-shop volumes, and volumes with an ItemAttributes in their parents, are
                // not counted as free.
                if (iv == null || iv.itemSecretShopType != SemiFunc.itemSecretShopType.none) continue;
                if (iv.GetComponentInParent<ItemAttributes>() != null) continue;
                free[(int)iv.itemVolume]++;
            }

            int shelves = 0;
            for (int vol = 0; vol < size; vol++)
            {
                // The number of items of this volume that one shelf with the UWBT layout takes.
                int holds   = ShelfFrame.Holds((SemiFunc.itemVolume)vol, "UWBT");
                int missing = demand[vol] - free[vol];
                if (missing <= 0 || holds <= 0) continue;
                // For example, 7 missing items and a shelf holding 3 give CeilToInt(7/3f) = 3. The
                // largest need across volumes wins, and its note is kept.
                int need = Mathf.CeilToInt((float)missing / holds);
                if (need > shelves)
                {
                    shelves = need;
                    note = missing + " " + (SemiFunc.itemVolume)vol + " item(s) without a spot, one shelf holds " + holds;
                }
            }
            note = shelves > 0 ? note : "the game's own spots are enough";
            return shelves;
        }

        private static void Tally(List<Item> list, int[] demand, int max)
        {
            int done = 0;
            foreach (var item in list)
            {
                if (item == null) continue;
                // Null items are skipped. Counting stops after max items, and int.MaxValue counts
                // them all.
                if (++done > max) break;
                demand[(int)item.itemVolume]++;
            }
        }

        // -- client ----------------------------------------------------------

        // The host's word for this round: how many shelves, where, and which look. A client
        // that already built these shelves keeps them, and is only re-themed in place.
        internal static void FromHost(string token, ShelfTheme theme, List<ShelfPlan> plans)
        {
            long t0 = Stopwatch.GetTimestamp();
            _client   = true;
            HostTheme = theme;
            Settings o = ShopItemsPlugin.Options;

            ShelfYard.Prune();
            // The same token with shelves still standing is a repeated message, so only the look
            // is applied.
            if (token == Token && ShelfYard.Live.Count > 0)
            {
                ShelfYard.RestyleAll(o.Look(theme));
                return;
            }

            // Otherwise the old shelves are cleared and the new batch is built. On a client,
            // LastSpots holds only the plan ids.
            ShelfYard.Clear();
            Token = token;
            LastSpots.Clear();
            var look = o.Look(theme);
            for (int i = 0; i < plans.Count; i++)
            {
                ShelfYard.Place(plans[i], look, false, i);
                LastSpots.Add(plans[i].Id);
            }
            ShopItemsPlugin.Log.LogInfo("[SHELF] built " + plans.Count + " shelf/shelves from the host (" + Themes.Title(theme) + ")");
            // The client's build time goes in the second slot; the pool time, 0 here, goes in the
            // first.
            ShelfPerf.Setup("player", 0, ShopPatch.Ms(Stopwatch.GetTimestamp() - t0), plans.Count);
        }

        // Forget the host's last batch.
        internal static void ForgetClient()
        {
            // Leaves the shelves standing; only the batch record and client mode are reset.
            Token     = null;
            _client   = false;
            LastSpots.Clear();
        }

        // -- the look changed: settings window, or new information from the host ----

        private static float _restyleAt = -1;
        /// <summary>
        /// Each call pushes the deadline 0.25 s later, so a burst of changes leads to a single
        /// restyle.
        /// </summary>
        internal static void LookChanged() { _restyleAt = Time.unscaledTime + RestyleDelay; }

        internal static void Tick()
        {
            // A value of -1 means that nothing is pending.
            if (_restyleAt < 0 || Time.unscaledTime < _restyleAt) return;
            _restyleAt = -1;
            // The deadline is cleared before the shop check, so a change made outside a shop or
            // with no shelves is dropped, not retried.
            if (!SemiFunc.RunIsShop() || Count == 0) return;

            long t0 = Stopwatch.GetTimestamp();
            var o = ShopItemsPlugin.Options;
            // Only the host republishes, and only when its resolved theme differs from the one
            // last sent. Clients restyle to HostTheme.
            if (!_client)
            {
                var theme = Themes.Resolve(o.Theme.Value);
                if (theme != HostTheme) { HostTheme = theme; ShelfSync.Publish(Token, theme, Plans); }
            }
            ShelfYard.RestyleAll(o.Look(ShownTheme));
            ShelfPerf.Build("new look on " + Count + " shelf/shelves", t0);
        }
    }
}

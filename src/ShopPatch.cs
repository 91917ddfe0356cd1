/*
 * Hooks two ShopManager methods with Harmony postfixes so that the mod's item rules and extra
 * shelves run after the game builds its shop. Install patches both methods. If either lookup or
 * patch throws, the error is logged and the shop is left as the game makes it. Both postfixes act
 * only in a shop level on the host or in single player. AfterSpots passes the scene's item volumes
 * to Shuffle.Remember. AfterPool applies the Pool rules and places shelves, timing each step.
 */
using System;
using System.Diagnostics;
using HarmonyLib;

namespace ExtraShopItems
{
    internal static class ShopPatch
    {
        private static Harmony _harmony;

        internal static bool Active
        {
            get
            {
                var o = ShopItemsPlugin.Options;
                // False when the options are not loaded or the mod is switched off. With MakeRoom
                // on, any other shop mod that was found also turns the mod off; with MakeRoom off,
                // the mod stays active beside it.
                return o != null && o.Enabled.Value && (!o.MakeRoom.Value || OtherShopMods.FoundOther == null);
            }
        }

        internal static void Install()
        {
            try
            {
                _harmony = new Harmony("Sytelin.ExtraShopItems");
                _harmony.Patch(
                    AccessTools.Method(typeof(ShopManager), "GetAllItemsFromStatsManager"), null,
                    new HarmonyMethod(typeof(ShopPatch), nameof(AfterPool)));
                _harmony.Patch(
                    AccessTools.Method(typeof(ShopManager), "GetAllItemVolumesInScene"), null,
                    new HarmonyMethod(typeof(ShopPatch), nameof(AfterSpots)));
            }
            catch (Exception e)
            {
                ShopItemsPlugin.Log.LogError("Could not join the shop code, the shop is left as the game makes it: " + e.Message);
            }
        }

        internal static void Uninstall()
        {
            // Does nothing if Install never ran, and any unpatch error is swallowed.
            try { _harmony?.UnpatchSelf(); } catch { }
        }

        // runs right after item-pool growth: retune item counts, then lay out the pieces.
        private static void AfterPool(ShopManager __instance)
        {
            try
            {
                // Clients leave here; their shelves arrive from the host through
                // ShopShelves.FromHost.
                if (!SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer()) return;

                // Check runs before Active is read, so FoundOther is current for this shop.
                OtherShopMods.Check();
                var o = ShopItemsPlugin.Options;

                if (!Active)
                {
                    // our item rules stand down for this shop; the game's own four amounts
                    // are put back.
                    Pool.GameAmounts(__instance);
                    // The message is logged only when the mod is enabled but steps aside for
                    // another mod, not when it is simply switched off.
                    if (o.Enabled.Value && OtherShopMods.FoundOther != null)
                        ShopItemsPlugin.Log.LogInfo("[SHOP] another shop mod fills this shop (" + OtherShopMods.FoundOther + "): left alone.");
                    return;
                }

                long t0 = Stopwatch.GetTimestamp();
                Pool.Apply(__instance, o);
                long t1 = Stopwatch.GetTimestamp();
                int shelves = 0;
                // While Shuffle is busy, no shelves are placed and 0 is reported.
                if (!Shuffle.Busy) shelves = ShopShelves.HostPlace(o, __instance);
                long t2 = Stopwatch.GetTimestamp();
                // Reports the pool time and the shelf time separately, in milliseconds.
                ShelfPerf.Setup("host", Ms(t1 - t0), Ms(t2 - t1), shelves);
            }
            catch (Exception e)
            {
                ShopItemsPlugin.Log.LogWarning("[SHOP] item rules / shelves skipped after an error: " + e);
            }
        }

        private static void AfterSpots(ShopManager __instance)
        {
            try { if (SemiFunc.RunIsShop() && SemiFunc.IsMasterClientOrSingleplayer() && Active) Shuffle.Remember(__instance.itemVolumes); }
            catch (Exception e) { ShopItemsPlugin.Log.LogWarning("[SHOP] could not remember the shop spots: " + e.Message); }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. For example, at a Frequency of 10,000,000,
        /// 25,000 ticks gives 2.5 ms.
        /// </summary>
        internal static double Ms(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }
    }
}

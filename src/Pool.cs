/*
 * Rewrites the shop's candidate lists before the shop is filled. Apply first records the game's
 * spawn amounts once, then either raises them to Plenty or restores them. For each distinct,
 * non-secret item it sets its number of entries in its own list to what Wanted returns, then
 * shuffles all four lists if anything changed. Wanted combines the per-kind rules from Settings,
 * purchase and upgrade stats, and the item's current price against the team's currency. The
 * remembered amounts and the set of game item names are static and kept for the whole session.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ExtraShopItems
{
    /// <summary>
    /// The shop pool, item by item. Each shop list holds an item once per slot it may
    /// fill, so every item's entries are set to the number the rules allow and the lists
    /// are shuffled again afterwards.
    /// </summary>
    internal static class Pool
    {
        // A count higher than the spots in any shop.
        private const int Plenty = 1000;
        /// <summary>
        /// This set is filled on the first IsGameItem call and never refreshed afterwards.
        /// </summary>
        private static HashSet<string> _gameItems;

        // The game's own amounts, remembered the first time so they can be put back.
        private static bool _haveAmounts;
        /// <summary>
        /// These are filled once by Remember, from the first ShopManager it sees.
        /// </summary>
        private static int _items, _upgrades, _health, _crystals;

        /// <summary>Puts back the game's own four amounts.</summary>
        internal static void GameAmounts(ShopManager s)
        {
            // Remember has to run first; otherwise, on the very first call, the fields would still
            // be 0 and the shop would be set to spawn nothing.
            Remember(s);
            s.itemSpawnTargetAmount = _items;
            s.itemUpgradesAmount = _upgrades;
            s.itemHealthPacksAmount = _health;
            s.itemConsumablesAmount = _crystals;
        }

        private static void Remember(ShopManager s)
        {
            // Only the first call records anything. A later call, made after Apply has set Plenty,
            // would otherwise store 1000 as the game's amount.
            if (!_haveAmounts)
            {
                _haveAmounts = true;
                _items = s.itemSpawnTargetAmount;
                _upgrades = s.itemUpgradesAmount;
                _health = s.itemHealthPacksAmount;
                _crystals = s.itemConsumablesAmount;
            }
        }

        internal static void Apply(ShopManager s, Settings o)
        {
            Remember(s);
            if (o.FillEverySpot.Value)
            {
                // More than there are spots, so every spot gets an item.
                s.itemSpawnTargetAmount = Plenty;
                s.itemConsumablesAmount = Plenty;
                s.itemUpgradesAmount = Plenty;
                s.itemHealthPacksAmount = Plenty;
            }
            else
            {
                GameAmounts(s);
            }

            // With no GameDirector the player count is taken as 1, so every item that needs more
            // than one player is skipped.
            int players = GameDirector.instance != null ? GameDirector.instance.PlayerList.Count : 1;
            int changed = 0;
            StringBuilder log = o.Log.Value ? new StringBuilder("[ITEMS] pool after the rules:") : null;
            // Each item is handled once, even if the dictionary holds it more than once.
            HashSet<Item> seen = new HashSet<Item>();

            foreach (Item item in StatsManager.instance.itemDictionary.Values)
            {
                // seen.Add returns false for an item already handled. Items meant for a secret
                // shop are never touched.
                if (item == null || !seen.Add(item)
                    || item.itemSecretShopType != SemiFunc.itemSecretShopType.none)
                {
                    continue;
                }
                // A minPlayerCount of 0 or 1 never blocks an item.
                if (item.minPlayerCount > 1 && players < item.minPlayerCount)
                {
                    continue;     // the game never puts it in the shop itself
                }
                List<Item> list = ListOf(s, item);
                int gameCount = CountIn(list, item);
                int wanted = Wanted(s, o, item, gameCount);
                // The list is rewritten only when the number differs, so changed counts just the
                // items that were actually altered. For example, 2 entries with 5 wanted means
                // both are removed and 5 are appended at the end, which is why the lists are
                // shuffled afterwards.
                if (wanted != gameCount)
                {
                    // Its entries are replaced by the wanted number; the lists are
                    // shuffled afterwards.
                    list.RemoveAll(delegate (Item x) { return x == item; });
                    for (int n = 0; n < wanted; n++)
                    {
                        list.Add(item);
                    }
                    changed++;
                }
                // Only items left with at least one entry appear in the rules log.
                if (log != null && wanted > 0)
                {
                    log.Append(' ').Append(item.name).Append('=').Append(wanted);
                }
            }

            if (changed > 0)
            {
                // All four lists are shuffled, not just the ones that changed.
                ListExtension.Shuffle(s.potentialItems);
                ListExtension.Shuffle(s.potentialItemConsumables);
                ListExtension.Shuffle(s.potentialItemUpgrades);
                ListExtension.Shuffle(s.potentialItemHealthPacks);
            }
            if (log != null)
            {
                ShopItemsPlugin.Log.LogInfo(log.ToString());
            }
            ShopItemsPlugin.Log.LogInfo("[SHOP] pool: " + s.potentialItems.Count + " items, "
                + s.potentialItemUpgrades.Count + " upgrades, "
                + s.potentialItemHealthPacks.Count + " health packs, "
                + s.potentialItemConsumables.Count + " crystals ("
                + changed + " items changed" + (o.FillEverySpot.Value ? ", every spot is filled" : "") + ")");
        }

        /// <summary>
        /// How many entries this item gets in its list, from the rules for its kind, what
        /// was already bought and today's price.
        /// </summary>
        private static int Wanted(ShopManager s, Settings o, Item item, int gameCount)
        {
            // ours needs a rule for the item's kind, and either other mods' items allowed or the
            // item being one of the game's own.
            ItemKind kind = o.KindOf(item.itemType);
            bool ours = kind != null && (o.OtherModsItems.Value || IsGameItem(item));
            bool single = item.maxPurchase;
            // A negative InShop turns the extra count off for the kind. Single-purchase items only
            // get it when SingleUseUpgrades is set.
            bool extra = ours && kind.InShop.Value >= 0 && (!single || o.SingleUseUpgrades.Value);
            bool limited = ours && kind.Limit.Value > 0;
            bool affordable = Price(s, item) <= s.totalCurrency;
            bool show = !affordable && gameCount == 0 && o.ShowUnaffordable.Value;
            // When no rule applies, the game's own count is kept unchanged.
            if (!extra && !limited && !show)
            {
                return gameCount;
            }
            // An item the player cannot afford, and that the game did not already list, gets no
            // entries unless ShowUnaffordable is set. Items the game listed itself keep going on.
            if (!affordable && gameCount == 0 && !o.ShowUnaffordable.Value)
            {
                return 0;
            }
            int purchased = SemiFunc.StatGetItemsPurchased(item.name);
            int upgraded = StatsManager.instance.GetItemsUpgradesPurchasedTotal(item.name);
            // The base is InShop + Extra, or the game's maxAmountInShop, minus what was already
            // bought. For example, InShop 2, Extra 1 and 1 purchased gives 2.
            int n = (extra ? kind.InShop.Value + kind.Extra : item.maxAmountInShop) - purchased;
            if (single)
            {
                // Single-use upgrades keep the game's purchase limit unless the rules
                // allow them more.
                if (!extra || !o.SingleUseUpgrades.Value)
                {
                    // The cap is maxPurchaseAmount minus upgrades already bought. For example, a
                    // limit of 1 with 1 upgrade bought gives 0.
                    n = Mathf.Min(n, item.maxPurchaseAmount - upgraded);
                }
            }
            if (limited)
            {
                // The kind's Limit also caps the count. For example, Limit 3 with 2 upgrades
                // bought leaves at most 1.
                n = Mathf.Min(n, kind.Limit.Value - upgraded);
            }
            // Results below zero, from large purchase counts, are clamped to 0.
            return Mathf.Max(0, n);
        }

        /// <summary>Today's price, as the shop shows it.</summary>
        private static float Price(ShopManager s, Item item)
        {
            // valueMax is divided by 1000 and multiplied by the shop's multiplier: valueMax 4000
            // with multiplier 1.5 gives 6. An item without a value starts at 1.
            float v = item.value != null ? item.value.valueMax / 1000f * s.itemValueMultiplier : 1f;
            switch (item.itemType)
            {
                case SemiFunc.itemType.item_upgrade: v = s.UpgradeValueGet(v, item); break;
                case SemiFunc.itemType.healthPack: v = s.HealthPackValueGet(v); break;
                case SemiFunc.itemType.power_crystal: v = s.CrystalValueGet(v); break;
            }
            // The price is never reported below 1, whatever the type-specific adjustment returns.
            return Mathf.Max(1f, v);
        }

        /// <summary>Its own list in the shop.</summary>
        private static List<Item> ListOf(ShopManager s, Item item)
        {
            // Every type not listed here falls back to the general item list.
            switch (item.itemType)
            {
                case SemiFunc.itemType.item_upgrade: return s.potentialItemUpgrades;
                case SemiFunc.itemType.healthPack: return s.potentialItemHealthPacks;
                case SemiFunc.itemType.power_crystal: return s.potentialItemConsumables;
            }
            return s.potentialItems;
        }

        private static int CountIn(List<Item> list, Item item)
        {
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == item)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>Whether the item is in the game itself.</summary>
        internal static bool IsGameItem(Item item)
        {
            if (_gameItems == null)
            {
                _gameItems = new HashSet<string>();
                // All Item assets under the game's folder path are loaded once. Matching is by
                // name, so a modded item with a game item's name counts as a game item.
                foreach (Item i in Resources.LoadAll<Item>(StatsManager.instance.folderPath))
                {
                    if (i != null)
                    {
                        _gameItems.Add(i.name);
                    }
                }
            }
            return _gameItems.Contains(item.name);
        }
    }
}

/*
 * Finds which Harmony owners have patched a fixed set of shop methods on ShopManager and
 * PunManager, leaving out this mod's own ids. Each owner id is turned into a plugin display name,
 * and the names are de-duplicated, sorted and stored as one string. Check logs the Advice warning
 * only when that string is new and not null. Advice picks its second half from the plugin's
 * MakeRoom setting.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Bootstrap;

namespace ExtraShopItems
{
    /// <summary>
    /// Finds other mods that patch the shop and logs a notice about them, since two shop
    /// mods at once can put items on top of each other or fight over the numbers.
    /// </summary>
    internal static class OtherShopMods
    {
        /// <summary>
        /// This is null after a Check that found no other owner; otherwise it holds the sorted
        /// display names joined with ", ".
        /// </summary>
        internal static string FoundOther { get; private set; }

        /// <summary>What the notice says.</summary>
        internal static string Advice
        {
            get
            {
                // While ShopItemsPlugin.Options is still null, the message takes the branch that
                // says 'Make Room For Other Shop Mods' is off.
                return "Another mod that also fills the shop is active: " + FoundOther + ". "
                    + "Two shop mods at once can put items on top of each other or fight over the "
                    + "numbers. " + (ShopItemsPlugin.Options != null
                        && ShopItemsPlugin.Options.MakeRoom.Value
                        ? "EXTRA SHOP ITEMS leaves the shop alone for now (setting 'Make Room For Other Shop Mods'). "
                          + "Turn one of the two mods off for the best result."
                        : "'Make Room For Other Shop Mods' is off, so both change the shop. "
                          + "Turn one of the two mods off for the best result.");
            }
        }

        /// <summary>Who patched the shop. Logs a notice when the list changes.</summary>
        internal static void Check()
        {
            // A set is used so that an owner patching several of the listed methods is counted
            // once.
            HashSet<string> owners = new HashSet<string>();
            Scan(typeof(ShopManager), owners,
                "ShopInitialize", "GetAllItemsFromStatsManager", "GetAllItemVolumesInScene");
            Scan(typeof(PunManager), owners,
                "ShopPopulateItemVolumes", "SpawnShopItem");
            // Every id starting with this prefix is dropped, case-insensitively, so any Harmony
            // instance of this mod with a longer id is also ignored.
            owners.RemoveWhere(delegate(string o)
            {
                return o.StartsWith("Sytelin.ExtraShopItems", StringComparison.OrdinalIgnoreCase);
            });
            List<string> names = new List<string>();
            foreach (string owner in owners)
            {
                string named = NameOf(owner);
                // Different Harmony ids can map to the same plugin name, so names are
                // de-duplicated after mapping.
                if (!names.Contains(named))
                {
                    names.Add(named);
                }
            }
            // Sorting makes the joined string independent of set order, so the same mods always
            // give the same text for the comparison below.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            string found = names.Count > 0 ? String.Join(", ", names) : null;
            // A warning fires only on a new, non-null list. For example, "A, B" twice in a row
            // logs once; a change to "A" logs again; finding nothing clears FoundOther without
            // logging.
            bool changed = found != null && found != FoundOther;
            FoundOther = found;
            if (changed)
            {
                ShopItemsPlugin.Log.LogWarning(Advice);
            }
        }

        private static void Scan(Type type, HashSet<string> owners, params string[] methods)
        {
            // Methods are matched by name only, so every declared overload with a listed name is
            // checked. Methods with no patches return null from GetPatchInfo and are skipped.
            foreach (System.Reflection.MethodInfo m in AccessTools.GetDeclaredMethods(type))
            {
                if (Array.IndexOf(methods, m.Name) < 0)
                {
                    continue;
                }
                Patches p = Harmony.GetPatchInfo(m);
                if (p == null)
                {
                    continue;
                }
                foreach (string owner in p.Owners)
                {
                    owners.Add(owner);
                }
            }
        }

        /// <summary>The visible name of a plugin. The HarmonyId need not be the GUID.</summary>
        private static string NameOf(string harmonyId)
        {
            try
            {
                foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in
                    Chainloader.PluginInfos)
                {
                    // The first pass wants the id to equal a plugin GUID exactly. The second pass
                    // accepts an id that contains a GUID, for example an id that adds a suffix to
                    // it. In each pass the first match in dictionary order wins.
                    if (String.Equals(kv.Key, harmonyId, StringComparison.OrdinalIgnoreCase)
                        && kv.Value != null && kv.Value.Metadata != null)
                    {
                        return kv.Value.Metadata.Name;
                    }
                }
                foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in
                    Chainloader.PluginInfos)
                {
                    if (kv.Value != null && kv.Value.Metadata != null
                        && harmonyId.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return kv.Value.Metadata.Name;
                    }
                }
            }
            catch
            {
            }
            // If there is no match, or anything throws while reading the plugin list, the raw
            // Harmony id is shown instead.
            return harmonyId;
        }
    }
}

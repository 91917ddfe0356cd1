/*
 * Rerolls the shop for the host. Remember stores the type, position and rotation of each item
 * volume together with an id for the current level. Blocked checks that a run may start, and Run
 * then starts Go as a coroutine on the plugin. Go sorts the shop items into the ones to take and
 * the ones to keep, destroys the taken items a few per frame, and rebuilds the item pools from the
 * run stats. Pick then assigns pool items to the unoccupied spots, and Go spawns them. Busy stops
 * two runs from overlapping, and Last holds the outcome message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShopItems
{
    // Rerolls the shop on the host's request: items that nobody has touched
    // and that still stand on their spot are taken away, and the free spots
    // are filled again from the shop's own item pools.
    internal static class Shuffle
    {
        // Items destroyed or placed before the routine waits a frame.
        private const int PerFrame = 6;
        // How close an item must stand to a remembered spot to count as on it.
        private const float OnSpot = 1.2f;

        /// <summary>
        /// Remember fills this list, and NearSpot and Pick read it. Spots left over from an earlier
        /// level are never used, because Blocked compares _level with the current LevelId.
        /// </summary>
        private static readonly List<Spot> Spots = new List<Spot>();
        /// <summary>
        /// -1 is also what LevelId returns when there is no generator, and Blocked rejects that
        /// case on its own.
        /// </summary>
        private static int _level = -1;

        /// <summary>
        /// This is null while no outcome is known. Remember and the start of Go clear it, and Go
        /// later sets it to the summary or to the error text.
        /// </summary>
        internal static string Last;

        /// <summary>
        /// Go sets this at its start and clears it on every exit, so Blocked refuses a second run
        /// while one is still going.
        /// </summary>
        internal static bool Busy { get; private set; }

        private struct Spot
        {
            public SemiFunc.itemVolume Type;
            public Vector3 Pos;
            public Quaternion Rot;
        }

        // Keeps the shop's item spots of this level for later shuffles.
        internal static void Remember(List<ItemVolume> volumes)
        {
            Spots.Clear();
            Last = null;
            // A new generator object has a different instance id, so the spots saved here are tied
            // to this level only.
            _level = LevelId();
            foreach (ItemVolume v in volumes)
            {
                if (v != null)
                    Spots.Add(new Spot { Type = v.itemVolume, Pos = v.transform.position, Rot = v.transform.rotation });
            }
        }

        private static int LevelId()
        {
            if (LevelGenerator.Instance == null) return -1;
            return LevelGenerator.Instance.GetInstanceID();
        }

        // Why a shuffle cannot run right now, or null when it can.
        internal static string Blocked()
        {
            if (Busy) return "Shuffling...";
            if (GameManager.instance == null || RunManager.instance == null || !SemiFunc.RunIsShop())
                return "Only in the shop.";
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return "Only the host can shuffle the shop.";
            if (!ShopPatch.Active)
                return "The mod is off, or another shop mod fills the shop.";
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || _level != LevelId() || Spots.Count == 0)
                return "Wait until the shop has loaded.";
            return null;
        }

        internal static void Run()
        {
            // Blocked is checked again here, so callers can call Run without checking first. When
            // the plugin instance is missing, nothing happens and Last is left as it was.
            if (Blocked() == null && ShopItemsPlugin.Self != null)
                ShopItemsPlugin.Self.StartCoroutine(Go());
        }

        private static IEnumerator Go()
        {
            Busy = true;
            Last = null;
            ShopManager shop = ShopManager.instance;
            var keep = new List<ItemAttributes>();
            var take = new List<PhysGrabObject>();
            try
            {
                foreach (ItemAttributes item in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
                {
                    if (item == null || !item.shopItem || item.item == null) continue;
                    PhysGrabObject grab = item.GetComponent<PhysGrabObject>();
                    // An item counts as untouched only if it was never grabbed, nobody is holding
                    // it and it is not on the shopping list. Untouched items away from every spot
                    // are kept as well.
                    bool untouched = grab != null && grab.hasNeverBeenGrabbed && grab.playerGrabbing.Count == 0
                                     && !shop.shoppingList.Contains(item);
                    if (untouched && NearSpot(item.transform.position))
                        take.Add(grab);
                    else
                        keep.Add(item);
                }
            }
            catch (Exception e)
            {
                Busy = false;
                Last = "Could not shuffle: " + e.Message;
                yield break;
            }

            for (int i = 0; i < take.Count; i++)
            {
                if (take[i] != null) take[i].DestroyPhysGrabObject();
                // With 14 items to take, the routine waits after the 6th and the 12th destroy.
                if ((i + 1) % PerFrame == 0) yield return null;
            }
            // Pick decides which spots are free by a physics test, so the taken items are given
            // extra frames to leave before that test runs.
            yield return null;
            yield return null;

            var spawns = new List<PunManager.ItemSpawn>();
            try
            {
                shop.totalCurrency = SemiFunc.StatGetRunCurrency();
                // The pools are refilled from the run stats, and then each kept item removes one
                // copy, so an item still in the shop is not offered a second time.
                shop.GetAllItemsFromStatsManager();
                foreach (ItemAttributes item in keep)
                {
                    if (item != null && item.item != null)
                        RemoveOne(shop, item.item);
                }
                Pick(shop, spawns);
            }
            catch (Exception e)
            {
                Busy = false;
                Last = "Could not shuffle: " + e.Message;
                yield break;
            }

            for (int i = 0; i < spawns.Count; i++)
            {
                try
                {
                    // Each spawn is tried on its own, so one failure is logged and the rest are
                    // still placed. The count in Last is the number of planned spawns, not the
                    // number that succeeded.
                    PunManager.instance.ItemSpawnApply(spawns[i]);
                }
                catch (Exception e)
                {
                    ShopItemsPlugin.Log.LogWarning("[SHUFFLE] one item could not be placed: " + e.Message);
                }
                if ((i + 1) % PerFrame == 0) yield return null;
            }

            Busy = false;
            Last = "Shuffled: " + take.Count + " item(s) taken away, " + spawns.Count
                   + " new item(s) placed, " + keep.Count + " kept.";
            ShopItemsPlugin.Log.LogInfo("[SHUFFLE] " + Last);
        }

        private static bool NearSpot(Vector3 p)
        {
            for (int a = 0; a < Spots.Count; a++)
            {
                // Squared distances are compared to avoid a square root, so the limit is 1.2 × 1.2
                // = 1.44.
                if ((Spots[a].Pos - p).sqrMagnitude < OnSpot * OnSpot) return true;
            }
            return false;
        }

        // A kept item is still in the shop, so one copy of it leaves the pools.
        private static void RemoveOne(ShopManager shop, Item item)
        {
            // The pools are searched in this order, and the method returns after the first
            // removal, so a kept item removes at most one entry across all four pools.
            foreach (List<Item> pool in new[] { shop.potentialItems, shop.potentialItemConsumables, shop.potentialItemUpgrades, shop.potentialItemHealthPacks })
            {
                int index = pool.IndexOf(item);
                if (index >= 0)
                {
                    pool.RemoveAt(index);
                    return;
                }
            }
        }

        // Fills the free spots in random order: items first, then consumables,
        // upgrades and health packs, each up to the shop's own amount.
        private static void Pick(ShopManager shop, List<PunManager.ItemSpawn> spawns)
        {
            int mask = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");
            var free = new List<Spot>();
            foreach (Spot spot in Spots)
            {
                // A spot counts as free when no grab-object collider lies within 0.12 of its
                // position. Trigger colliders are ignored.
                if (!Physics.CheckSphere(spot.Pos, 0.12f, mask, QueryTriggerInteraction.Ignore))
                    free.Add(spot);
            }
            ListExtension.Shuffle(free);

            // The counts start at zero, so kept items do not count toward the shop's amounts. Only
            // new spawns are measured against them.
            int items = 0, consumables = 0, upgrades = 0, healthPacks = 0;
            foreach (Spot spot in free)
            {
                // When no item of the right volume type is left in a pool, the same spot falls
                // through to the next pool. A spot stays empty if every pool is used up or has no
                // match.
                if (items < shop.itemSpawnTargetAmount && Take(shop.potentialItems, spot, spawns, ref items)) continue;
                if (consumables < shop.itemConsumablesAmount && Take(shop.potentialItemConsumables, spot, spawns, ref consumables)) continue;
                if (upgrades < shop.itemUpgradesAmount && Take(shop.potentialItemUpgrades, spot, spawns, ref upgrades)) continue;
                if (healthPacks < shop.itemHealthPacksAmount)
                    Take(shop.potentialItemHealthPacks, spot, spawns, ref healthPacks);
            }
        }

        private static bool Take(List<Item> list, Spot spot, List<PunManager.ItemSpawn> spawns, ref int count)
        {
            // The loop walks backwards, so the last matching item is taken and RemoveAt leaves the
            // indices still to be checked unchanged.
            for (int a = list.Count - 1; a >= 0; a--)
            {
                Item item = list[a];
                if (item == null || item.itemVolume != spot.Type) continue;
                // The spawn rotation is the spot's rotation combined with the item's own rotation
                // offset.
                spawns.Add(new PunManager.ItemSpawn { prefab = item.prefab, position = spot.Pos, rotation = spot.Rot * item.spawnRotationOffset });
                list.RemoveAt(a);
                count++;
                return true;
            }
            return false;
        }
    }
}

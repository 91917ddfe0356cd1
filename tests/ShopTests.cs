/*
 * The shop side of the plug-in: loading (the log line, both .cfg files, the two shop postfixes),
 * standing aside for other shop mods, and the item pool's rules. Each job has one test through the
 * loader and the game (Host.Load, GameWorld.StartShop); the rule tests after them call the game's
 * pool fill and Pool.Apply on the shop manager and read the lists back.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ExtraShopItems.Tests
{
    public class ShopTests
    {
        /// <summary>
        /// Binding flags for the private instance fields of Settings that the load test reads.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Config lines for Host.Load that set Extra Shelves to 0, used by the tests that count
        /// spots and spawned items.
        /// </summary>
        private static readonly string[] NoShelves = { "[1. Shop]", "Extra Shelves = 0" };

        /// <summary>
        /// An empty postfix: patching a method with it makes a Harmony id show as an owner without
        /// changing what the method does.
        /// </summary>
        private static void Nothing() { }

        /// <summary>
        /// Attaches Nothing as a postfix to the named method under h's id; AccessTools.Method finds
        /// the method by name.
        /// </summary>
        private static void Patch(Harmony h, Type type, string method) =>
            h.Patch(AccessTools.Method(type, method), postfix: new HarmonyMethod(typeof(ShopTests), nameof(Nothing)));

        // Entries of one item in the shop's four lists.
        private static int In(Item item)
        {
            ShopManager s = ShopManager.instance;
            // An item listed twice counts 2, so the sum is how many copies of it the pool holds
            // across all four lists.
            return new[] { s.potentialItems, s.potentialItemUpgrades, s.potentialItemHealthPacks, s.potentialItemConsumables }
                .Sum(l => l.Count(x => x == item));
        }

        private static int In(string name) => In(GameWorld.ItemNamed(name));

        /// <summary>
        /// Counts the items the shop has spawned of one type, rather than what the pool holds.
        /// </summary>
        private static int Spawned(SemiFunc.itemType type) => GameWorld.ShopItems().Count(a => a.item.itemType == type);

        /// <summary>
        /// Counts the shop's item volumes of one kind, which caps how many of that kind can spawn.
        /// </summary>
        private static int Spots(SemiFunc.itemVolume kind) => ShopManager.instance.itemVolumes.Count(v => v.itemVolume == kind);

        /// <summary>
        /// The order is items, upgrades, health packs, consumables; the expected arrays in the
        /// tests follow it, so the game's {8, 3, 2, 2} means 8 items and 2 crystals.
        /// </summary>
        private static int[] Amounts()
        {
            ShopManager s = ShopManager.instance;
            return new[] { s.itemSpawnTargetAmount, s.itemUpgradesAmount, s.itemHealthPacksAmount, s.itemConsumablesAmount };
        }

        // The game fills its lists as at a shop start, then the mod's rules run on them.
        private static void FillAndApply()
        {
            ShopManager s = ShopManager.instance;
            // The run's currency is set before the fill, which the affordability checks in the
            // tests depend on.
            s.totalCurrency = SemiFunc.StatGetRunCurrency();
            s.GetAllItemsFromStatsManager();
            // Pool.Apply works on the lists the game just filled, so it must come after
            // GetAllItemsFromStatsManager.
            Pool.Apply(s, ShopItemsPlugin.Options);
        }

        [Fact]
        public void LoadLogsItsLineWritesBothConfigFilesAndJoinsBothShopMethods()
        {
            Host.Load();

            // Host.Line returns the log line that contains the text, or null, so the exact version
            // and key text must appear.
            Assert.NotNull(Host.Line("EXTRA SHOP ITEMS 1.0.0 loaded. Panel key: F3."));

            Settings o = ShopItemsPlugin.Options;
            var panel = (ConfigFile)typeof(Settings).GetField("_panelFile", Private).GetValue(o);
            var pieces = (IDictionary)typeof(Settings).GetField("_pieces", Private).GetValue(o);
            // The panel settings go to a separate file in BepInEx's config folder, under the
            // plug-in's id.
            Assert.Equal(Path.Combine(Paths.ConfigPath, "Sytelin.ExtraShopItems.Panel.cfg"), panel.ConfigFilePath);
            Assert.Same(panel, o.PanelKey.ConfigFile);
            // Enabled is bound in the plug-in's own Config, not in the panel file.
            Assert.Same(Host.Plugin.Config, o.Enabled.ConfigFile);

            // Every entry Settings holds is bound in one of the two files, and the files hold no other.
            var held = typeof(Settings).GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)).Select(f => (ConfigEntryBase)f.GetValue(o))
                .Concat(o.Kinds.SelectMany(k => new ConfigEntryBase[] { k.InShop, k.Limit }))
                .Concat(pieces.Values.Cast<ConfigEntryBase>()).ToList();
            // Collects every entry bound in the main file and the panel file.
            var bound = new[] { Host.Plugin.Config, panel }.SelectMany(f => f.Select(kv => kv.Value)).ToList();
            // Matching the count, with every held entry found in bound, means the files hold no
            // entry that Settings doesn't keep.
            Assert.Equal(bound.Count, held.Distinct().Count());
            Assert.All(held, e => Assert.Contains(e, bound));
            // Every panel-file entry is in the "Settings Panel" section.
            Assert.All(panel.Select(kv => kv.Value), e => Assert.Equal("Settings Panel", e.Definition.Section));

            foreach (string method in new[] { "GetAllItemsFromStatsManager", "GetAllItemVolumesInScene" })
            {
                // GetPatchInfo gives null for an unpatched method, which the NotNull check catches
                // first.
                Patches p = Harmony.GetPatchInfo(AccessTools.Method(typeof(ShopManager), method));
                Assert.NotNull(p);
                // A patch's owner is its Harmony id, so this finds the plug-in's own postfix.
                Assert.Contains(p.Postfixes, x => x.owner == "Sytelin.ExtraShopItems");
            }
        }

        [Fact]
        public void AnotherShopModIsAnnouncedAndLeftTheShop()
        {
            var other = new Harmony("Test.OtherShopMod");
            // The finally block removes the test mod's patch and notices even when an assertion
            // fails, so later tests don't see another shop mod.
            try
            {
                // Patching before Host.Load lets the load-time check find the other mod.
                Patch(other, typeof(ShopManager), "ShopInitialize");
                Host.Load(NoShelves);
                Host.Frames(1);

                string warning = Host.Line("Another mod that also fills the shop is active: Test.OtherShopMod.");
                Assert.NotNull(warning);
                // BepInEx puts the log level first, so a warning line starts with "[Warning".
                Assert.StartsWith("[Warning", warning);
                Assert.Contains("leaves the shop alone", warning);
                // The warning also reaches the screen as text that GuiLoop draws, naming the other
                // mod.
                Assert.Contains(GuiLoop.Screen, d => d.Text != null && d.Text.Contains("EXTRA SHOP ITEMS\nAnother mod")
                                                         && d.Text.Contains("Test.OtherShopMod"));

                GameWorld.StartShop();
                Assert.NotNull(Host.Line("[SHOP] another shop mod fills this shop (Test.OtherShopMod): left alone."));
                // No pool line means Pool.Apply did not run for this shop.
                Assert.Null(Host.Line("[SHOP] pool"));
                Assert.Equal(1, In("Item Melee Bat"));           // the game's own number, not the mod's 2
                Assert.Equal(0, In("Item Cart Big"));            // unaffordable, and not shown
                // Only the first three amounts are compared; these are the game's own 8, 3 and 2.
                Assert.Equal(new[] { 8, 3, 2 }, Amounts().Take(3));
            }
            finally
            {
                other.UnpatchSelf();
                // Removes the on-screen notices the warning created, so none are left for later
                // tests.
                foreach (Notice n in UnityEngine.Object.FindObjectsByType<Notice>(FindObjectsSortMode.None))
                    UnityEngine.Object.DestroyImmediate(n.gameObject);
                // Running the check again after unpatching clears what OtherShopMods found.
                OtherShopMods.Check();
            }
        }

        [Fact]
        public void OtherShopModsAreNamedOnceSortedAndOnlyFromTheShopMethods()
        {
            var ids = new[] { "Zed.ShopMod", "ALPHA.SHOP.extra", "alpha.shop", "raw.owner", "Sytelin.ExtraShopItems.Extra", "Test.Unrelated" };
            var harmonies = ids.Select(id => new Harmony(id)).ToArray();
            try
            {
                // Make Room is switched off here, so the mod keeps filling the shop while other
                // shop mods are present.
                Host.Load("[1. Shop]", "Extra Shelves = 0", "Make Room For Other Shop Mods = false");
                // Registering these GUIDs gives them plug-in names, which the found list shows
                // instead of the ids.
                Chainloader.PluginInfos["Zed.ShopMod"] = new PluginInfo(new BepInPlugin("Zed.ShopMod", "Zed Shop", "1.0"));
                Chainloader.PluginInfos["alpha.shop"] = new PluginInfo(new BepInPlugin("alpha.shop", "Alpha Shop", "1.0"));
                Patch(harmonies[0], typeof(PunManager), "SpawnShopItem");               // the GUID itself
                Patch(harmonies[1], typeof(ShopManager), "GetAllItemVolumesInScene");   // holds a GUID
                Patch(harmonies[2], typeof(ShopManager), "ShopInitialize");             // same mod again
                Patch(harmonies[3], typeof(PunManager), "ShopPopulateItemVolumes");     // no plug-in: its id
                Patch(harmonies[4], typeof(ShopManager), "GetAllItemsFromStatsManager"); // this mod's own
                Patch(harmonies[5], typeof(ShopManager), "PriceOf");                    // not a shop-filling method

                OtherShopMods.Check();
                OtherShopMods.Check();
                // Both alpha ids name one plug-in and appear once. Case-insensitive order puts
                // "raw.owner" between the two names; ordinal order would put it last. Neither this
                // mod's own id nor the PriceOf patch appears.
                Assert.Equal("Alpha Shop, raw.owner, Zed Shop", OtherShopMods.FoundOther);
                var warnings = Host.Log.Where(l => l.Contains("Another mod that also fills the shop")).ToList();
                // The second Check finds the same list and logs no second warning.
                Assert.Single(warnings);   // the second Check found the same list
                Assert.Contains("'Make Room For Other Shop Mods' is off, so both change the shop.", warnings[0]);

                // With Make Room off the mod fills the shop beside the other one.
                GameWorld.StartShop();
                Assert.NotNull(Host.Line("[SHOP] pool: "));
                Assert.Null(Host.Line("left alone"));
                Assert.Equal(2, In("Item Melee Bat"));

                // Once every patch is gone, Check finds no other mod and adds no warning, so
                // exactly one is still in the log.
                foreach (Harmony h in harmonies) h.UnpatchSelf();
                OtherShopMods.Check();
                Assert.Null(OtherShopMods.FoundOther);
                Assert.Single(Host.Log, l => l.Contains("Another mod that also fills the shop"));
            }
            finally
            {
                // Repeats the cleanup and removes the added plug-in infos when an assertion fails
                // before it.
                foreach (Harmony h in harmonies) h.UnpatchSelf();
                Chainloader.PluginInfos.Remove("Zed.ShopMod");
                Chainloader.PluginInfos.Remove("alpha.shop");
                OtherShopMods.Check();
            }
        }

        [Fact]
        public void PoolFillsEverySpotAndTheGameComesBackWithTheModOff()
        {
            // NoShelves keeps the room's own spots, so the spot counts below are those of the room
            // alone.
            Host.Load(NoShelves);
            GameWorld.StartShop();

            string line = Host.Line("[SHOP] pool: ");
            Assert.NotNull(line);
            // With Fill Every Spot on, the pool line ends with this note.
            Assert.EndsWith("every spot is filled)", line);
            Assert.Equal(2, In("Item Melee Bat"));     // Melee weapons: 2 of each
            Assert.Equal(1, In("Item Cart Big"));      // costs more than the team has, shown anyway
            // Each amount becomes 1000, far above any room's spots, so the spots set the limit.
            Assert.Equal(new[] { 1000, 1000, 1000, 1000 }, Amounts());
            // As many as the pool and the spots allow (the room has 4 upgrade and 3 crystal spots).
            Assert.Equal(Math.Min(ShopManager.instance.potentialItemUpgrades.Count, Spots(SemiFunc.itemVolume.upgrade)),
                         Spawned(SemiFunc.itemType.item_upgrade));
            // At least four upgrades spawn with the mod on; with it off, the game spawns three.
            Assert.True(Spawned(SemiFunc.itemType.item_upgrade) >= 4);
            Assert.Equal(3, Spawned(SemiFunc.itemType.power_crystal));

            // With Enabled off, the next shop start is left entirely to the game.
            ShopItemsPlugin.Options.Enabled.Value = false;
            GameWorld.StartShop();
            // Still one pool line: the second shop start logged none.
            Assert.Single(Host.Log, l => l.Contains("[SHOP] pool: "));
            Assert.Equal(1, In("Item Melee Bat"));
            Assert.Equal(0, In("Item Cart Big"));
            Assert.Equal(3, Spawned(SemiFunc.itemType.item_upgrade));
            // The game's own amounts are back, and the next line shows 2 crystals spawned in 3
            // crystal spots.
            Assert.Equal(new[] { 8, 3, 2, 2 }, Amounts());
            Assert.Equal(2, Spawned(SemiFunc.itemType.power_crystal));
        }

        [Fact]
        public void PoolGivesEachKindItsNumberLessPurchasesAndSkipsWhatTheShopNeverSells()
        {
            // Item Log turns on the "[ITEMS]" line read below, and the Items In Shop values set
            // how many copies of each kind the pool gets.
            Host.Load("[1. Shop]", "Item Log = true",
                      "[2. Items In Shop]", "Upgrades = 0", "Melee weapons = 3", "Energy crystals = 1", "Tools = 3");
            StatsManager stats = StatsManager.instance;
            try
            {
                // One recorded purchase of the bat is taken off the 3 its kind asks for.
                stats.itemsPurchased["Item Melee Bat"] = 1;
                ShopManager s = ShopManager.instance;
                s.totalCurrency = SemiFunc.StatGetRunCurrency();
                s.GetAllItemsFromStatsManager();
                // The game's counts are kept before Pool.Apply so the number of changed items can
                // be worked out.
                var game = GameWorld.Items.ToDictionary(i => i, i => In(i));
                Pool.Apply(s, ShopItemsPlugin.Options);

                Assert.Equal(2, In("Item Melee Bat"));          // 3 less the one bought
                Assert.Equal(2, In("Item Power Crystal"));      // 1 and the crystals' one extra
                Assert.Equal(0, In("Item Upgrade Strength"));   // 0 takes them out,
                Assert.Equal(1, In("Item Upgrade Map Tracker"));// but one sold once keeps the game's number
                Assert.Equal(3, In("Item Health Pack Small"));  // -1: the game's own number
                Assert.Equal(3, In("Item Tool Flashlight"));
                Assert.Equal(0, In("Item Attic Lamp"));         // a secret shop's item
                Assert.Equal(0, In("Item Drone Team"));         // needs two players
                Assert.Equal(2, In("Item Drone Helper"));

                int changed = GameWorld.Items.Count(i => In(i) != game[i]);
                // The whole line is compared, with the four list sizes and the changed count in
                // this format.
                Assert.Equal("[Info   :EXTRA SHOP ITEMS] [SHOP] pool: " + s.potentialItems.Count + " items, "
                    + s.potentialItemUpgrades.Count + " upgrades, " + s.potentialItemHealthPacks.Count + " health packs, "
                    + s.potentialItemConsumables.Count + " crystals (" + changed + " items changed, every spot is filled)",
                    Host.Line("[SHOP] pool: "));
                string items = Host.Line("[ITEMS] pool after the rules:");
                // Each item shows as " name=count" after the rules.
                Assert.Contains(" Item Melee Bat=2", items);
                // An item taken out of the pool is not listed at all.
                Assert.DoesNotContain("Item Upgrade Strength=", items);

                // Fill Every Spot off: the game's own amounts, all four of them.
                ShopItemsPlugin.Options.FillEverySpot.Value = false;
                // Fills and applies again with Fill Every Spot off.
                FillAndApply();
                // Without Fill Every Spot, the line ends after the changed count, with no spot
                // note.
                Assert.EndsWith(" items changed)", Host.Line("[SHOP] pool: "));
                Assert.Equal(new[] { 8, 3, 2, 2 }, Amounts());
            }
            finally
            {
                // StatsManager.instance is shared between tests, so the added purchase is removed.
                stats.itemsPurchased.Remove("Item Melee Bat");
            }
        }

        [Fact]
        public void PoolHoldsPurchaseLimitsSingleUseUpgradesAndOtherModsItems()
        {
            // Upgrades ask for 4 copies each, but purchase limits cap upgrades at 3 and health
            // packs at 1.
            Host.Load("[2. Items In Shop]", "Upgrades = 4", "[3. Purchase Limits]", "Upgrades = 3", "Health packs = 1");
            StatsManager stats = StatsManager.instance;
            // The game's fill picks up an item made here once it is in the item dictionary, the
            // way another mod's item would be.
            Item modded = ScriptableObject.CreateInstance<Item>();
            modded.name = "Item Orb Of Another Mod";
            modded.itemType = SemiFunc.itemType.orb;
            try
            {
                stats.itemDictionary[modded.name] = modded;
                // Upgrade purchases count against the limit: 2 of Strength leave 1 under a limit
                // of 3.
                stats.itemsUpgradesPurchased["Item Upgrade Strength"] = 2;
                stats.itemsUpgradesPurchased["Item Upgrade Map Tracker"] = 1;
                FillAndApply();
                Assert.Equal(1, In("Item Upgrade Strength"));     // limit 3, 2 used
                Assert.Equal(3, In("Item Upgrade Stamina"));      // 4 wanted, limit 3
                Assert.Equal(0, In("Item Upgrade Map Tracker"));  // sold once, and used
                Assert.Equal(1, In("Item Health Pack Small"));    // the game's 3, limit 1
                Assert.Equal(1, In("Item Health Pack Large"));
                Assert.Equal(1, In(modded));                      // keeps its own mod's number

                // Switching both options on changes what the next fill gives the single-use
                // upgrade and the modded orb.
                ShopItemsPlugin.Options.SingleUseUpgrades.Value = true;
                ShopItemsPlugin.Options.OtherModsItems.Value = true;
                FillAndApply();
                Assert.Equal(2, In("Item Upgrade Map Tracker"));  // 4 wanted, limit 3 less 1 used
                Assert.Equal(2, In(modded));                      // Orbs: 2 of each
            }
            finally
            {
                stats.itemDictionary.Remove(modded.name);
                stats.itemsUpgradesPurchased.Remove("Item Upgrade Strength");
                stats.itemsUpgradesPurchased.Remove("Item Upgrade Map Tracker");
            }
        }

        [Fact]
        public void PoolShowsItemsTheTeamCannotAffordAtTodaysPriceOnlyWhenAsked()
        {
            // Vehicles ask for 2 copies each, so an unaffordable cart that is still shown gets 2.
            Host.Load("[2. Items In Shop]", "Vehicles = 2");
            RunManager run = RunManager.instance;
            // levelsCompleted is saved so the finally block can restore it on the shared
            // RunManager.
            int levels = run.levelsCompleted;
            try
            {
                // 30 levels put a crystal at 3000 / 1000 * 1.5 * (1 + 0.2 * 30) = 31.5, above the team's 30.
                run.levelsCompleted = 30;
                FillAndApply();
                Assert.Equal(2, In("Item Cart Big"));        // 37.5: Vehicles' own number
                Assert.Equal(3, In("Item Power Crystal"));   // the game's number for it

                // With Show Unaffordable off, items priced above the team's money leave the pool.
                ShopItemsPlugin.Options.ShowUnaffordable.Value = false;
                FillAndApply();
                Assert.Equal(0, In("Item Cart Big"));
                Assert.Equal(0, In("Item Power Crystal"));
                // The medium cart costs 18, which the team can afford, so it keeps the game's
                // single entry.
                Assert.Equal(1, In("Item Cart Medium"));     // 18: affordable, the game's one
            }
            finally
            {
                // Restores the level count even when an assertion failed.
                run.levelsCompleted = levels;
            }
        }
    }
}

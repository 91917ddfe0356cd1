/*
 * Holds every BepInEx setting of the mod: shop rules, per-item-type shop numbers and purchase
 * limits, decoration switches, and the panel's own values, which Hidden binds into a second config
 * file. The constructor binds everything in a fixed order and wires the entries that affect
 * appearance to the single LookChanged event. Look turns the decoration values into a ShelfLook
 * and passes PieceOn along, so each piece is checked against its own switch. KindOf finds an item
 * type's row by a linear search.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ExtraShopItems
{
    // One row of the item list: a thing the shop can sell, its own shop number, its own purchase limit,
    // and a count of extra entries.
    internal sealed class ItemKind
    {
        public SemiFunc.itemType Type;
        public string Label;
        /// <summary>
        /// Range -1 to the row's shopMax, where -1 keeps the game's own number.
        /// </summary>
        public ConfigEntry<int> InShop;
        /// <summary>
        /// 0 means no limit; the upper bound is the row's limitMax, which is 20 for every row.
        /// </summary>
        public ConfigEntry<int> Limit;
        /// <summary>
        /// Not a config entry: a fixed number set once by Kind, 1 for energy crystals and 0 for
        /// every other row.
        /// </summary>
        public int Extra;
    }

    internal sealed class Settings
    {
        // The section names decide the order of the settings in the BepInEx manager.
        private const string Shop = "1. Shop";
        private const string InShop = "2. Items In Shop";
        private const string Limits = "3. Purchase Limits";
        private const string Decor = "4. Decorations";

        /// <summary>
        /// Raised for a change to any setting that affects how the shelves look; subscribers are
        /// not told which setting changed.
        /// </summary>
        internal event System.Action LookChanged;

        public ConfigEntry<bool> Enabled;
        public ConfigEntry<ShelfTheme> Theme;
        public ConfigEntry<int> ShelfCount;
        public ConfigEntry<bool> AutoShelves, ShowUnaffordable, FillEverySpot, OtherModsItems, SingleUseUpgrades, ShelfLights, Log, PerfLog, MakeRoom;
        public ConfigEntry<int> DecorAmount, GlowStrength;
        public ConfigEntry<bool> Animate;
        public ConfigEntry<KeyCode> PanelKey;
        public ConfigEntry<float> PanelScale, PanelOpacity, PanelX, PanelY;
        public ConfigEntry<string> PanelTab, CardOrder, CardsFolded;
        public ConfigEntry<bool> WindowLocked, CardsLocked;
        public ConfigEntry<float> PanelW, PanelH;
        /// <summary>
        /// Filled by Kind in the order of the calls in the constructor, which is also the order
        /// KindOf searches.
        /// </summary>
        public readonly List<ItemKind> Kinds = new List<ItemKind>();

        /// <summary>
        /// Decoration switches keyed by Piece.Key, one per catalog piece; a later piece with the
        /// same key replaces the earlier entry here.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<bool>> _pieces = new Dictionary<string, ConfigEntry<bool>>();

        // The panel's own values live in their own file, apart from the mod settings.
        private readonly ConfigFile _file, _panelFile;

        public Settings(ConfigFile file)
        {
            _file = file;
            // The panel file sits beside the main config, and the true argument has it written out
            // as soon as it is created.
            _panelFile = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "Sytelin.ExtraShopItems.Panel.cfg"), true);

            Enabled = file.Bind(Shop, "Enabled", true,
                "Master switch. Off = the shop is left exactly as the game makes it (no extra shelves, no changed numbers).");

            Theme = file.Bind(Shop, "Shelf Theme", ShelfTheme.Auto,
                "Look of the extra shelves. Auto = by today's date: a season from 2 weeks before its holiday up to 3 days after it " +
                "(Halloween 31 Oct, Christmas 25-26 Dec, New Year 31 Dec - 1 Jan, Easter Sunday - Monday, the first day of spring), " +
                "otherwise Classic. New Year, Spring and Easter open once at 00:00 on their date (New Year 1 Dec 2026, Spring 1 Feb 2027, " +
                "Easter 1 Mar 2027) and stay open after that. " +
                "The host's choice is used by everyone.");

            ShelfCount = file.Bind(Shop, "Extra Shelves", 1,
                new ConfigDescription("How many extra shelves are placed in the shop at least (host, at most 3). 0 = none. " +
                    "A shop without free room for them gets fewer.",
                    new AcceptableValueRange<int>(0, ShopShelves.MaxShelves)));

            AutoShelves = file.Bind(Shop, "Auto Extra Shelves", true,
                "Host: when the shop has more items than spots, more shelves are added by themselves where a shop room has room (up to 3). The longest shelf that fits a wall is always chosen.");

            ShowUnaffordable = file.Bind(Shop, "Show Items You Cannot Afford", true,
                "Host: items that cost more than the team has are put on the shelves too (the game leaves most of them out).");

            FillEverySpot = file.Bind(Shop, "Fill Every Spot", true,
                "Host: every free spot gets an item, instead of the game's fixed number of items per visit.");

            OtherModsItems = file.Bind(Shop, "Change Items Of Other Mods", false,
                "Host: the numbers below also change items and upgrades that other mods add. Off = those keep the numbers their own mod gave them.");

            SingleUseUpgrades = file.Bind(Shop, "Change Single-Use Upgrades", false,
                "Host: upgrades that the game sells only once also get the number below.");

            ShelfLights = file.Bind(Shop, "Shelf Lights", true,
                "The lamps of the extra shelves (and their theme glow). Off = no extra lights (a little faster on slow PCs).");

            Log = file.Bind(Shop, "Item Log", false,
                "Writes every item number and every shelf that is placed to the BepInEx log.");

            PerfLog = file.Bind(Shop, "Performance Log", false,
                "Writes to the BepInEx log every 10 seconds how many milliseconds per frame the shelf effects take " +
                "(lamps, bulbs, snow, notes). The time of each shop setup is always written.");

            MakeRoom = file.Bind(Shop, "Make Room For Other Shop Mods", true,
                "When another mod also changes how the shop is filled, this mod leaves the shop alone " +
                "(no double shelves, no fighting over the numbers).");

            DecorAmount = file.Bind(Decor, "Decoration Amount", 2,
                new ConfigDescription("How much is put on and around the shelves. 0 = none (plain shelf), 1 = a few pieces, 2 = normal, 3 = lots.",
                    new AcceptableValueRange<int>(0, 3)));

            GlowStrength = file.Bind(Decor, "Glow Strength", 100,
                new ConfigDescription("Brightness of everything that glows (bulbs, sign, candles, fireworks), in percent. 0 = nothing glows.",
                    new AcceptableValueRange<int>(0, 200)));

            Animate = file.Bind(Decor, "Animate", true,
                "Bulbs twinkle, candles flicker and fireworks pulse. Off = everything glows steadily.");

            // One on/off switch for each decoration piece.
            foreach (Piece p in Themes.Catalog)
                _pieces[p.Key] = file.Bind(Decor, p.ConfigName, true, p.Description);

            // Per item type: the shop number, the purchase limit, and the count of extra entries.
            Kind(SemiFunc.itemType.item_upgrade, "Upgrades", 2, 20, 20, 0);
            Kind(SemiFunc.itemType.healthPack, "Health packs", -1, 20, 20);
            Kind(SemiFunc.itemType.power_crystal, "Energy crystals", -1, 20, 20, 1);
            Kind(SemiFunc.itemType.item_melee, "Melee weapons", 2, 20, 20);
            Kind(SemiFunc.itemType.gun_ammo, "Guns", 2, 20, 20);
            Kind(SemiFunc.itemType.gun_grenade, "Grenades", -1, 20, 20);
            Kind(SemiFunc.itemType.gun_mine, "Mines", -1, 20, 20);
            Kind(SemiFunc.itemType.gun_launcher, "Launchers", 2, 20, 20);
            Kind(SemiFunc.itemType.drone, "Drones", 2, 20, 20);
            Kind(SemiFunc.itemType.orb, "Orbs", 2, 20, 20);
            Kind(SemiFunc.itemType.tracker, "Trackers", -1, 20, 20);
            Kind(SemiFunc.itemType.tool, "Tools", -1, 20, 20);
            Kind(SemiFunc.itemType.cart_small, "Carts", -1, 10, 20);
            Kind(SemiFunc.itemType.cart_medium, "Pocket carts", -1, 10, 20);
            Kind(SemiFunc.itemType.cart_big, "Vehicles", -1, 5, 20);

            // The panel's own values, kept in the panel's file.
            PanelKey = Hidden("Panel Key", KeyCode.F3, "Key that opens / closes the EXTRA SHOP ITEMS panel (main menu, lobby, shop and levels).");
            // The acceptable ranges hold the scale between 0.75 and 2 and the opacity between 0.4
            // and 1; position, size and page values have no range.
            PanelScale = Hidden("Panel Scale", 1f, "Size of the panel (text and controls).", new AcceptableValueRange<float>(0.75f, 2f));
            PanelOpacity = Hidden("Panel Opacity", 0.96f, "Background opacity of the panel.", new AcceptableValueRange<float>(0.4f, 1f));
            PanelX = Hidden("Panel X", 70f, "Last position of the panel (left).");
            PanelY = Hidden("Panel Y", 70f, "Last position of the panel (top).");
            PanelTab = Hidden("Panel Page", "Shop", "Last page shown in the panel.");
            CardOrder = Hidden("Card Order", "", "The order of the cards on each page (drag a card by its title).");
            CardsFolded = Hidden("Folded Cards", "", "Cards that are folded (click a card's title).");
            WindowLocked = Hidden("Lock Window Size", false, "On: the panel keeps its size (it can still be moved). Off: a corner at the bottom right lets you drag the panel to the size you want.");
            CardsLocked = Hidden("Lock Card Order", false, "On: the cards cannot be dragged to another place (a click on a title still folds the card). Off: hold a card's title and drag it up or down.");
            PanelW = Hidden("Panel Width", 980f, "Last width of the panel.");
            PanelH = Hidden("Panel Height", 680f, "Last height of the panel.");

            // One handler is shared by all appearance entries, so every change to any of them
            // raises LookChanged once, and the null check means having no subscriber is harmless.
            System.EventHandler changed = (s, e) => { if (LookChanged != null) LookChanged(); };
            Theme.SettingChanged += changed;
            ShelfLights.SettingChanged += changed;
            DecorAmount.SettingChanged += changed;
            GlowStrength.SettingChanged += changed;
            Animate.SettingChanged += changed;
            foreach (ConfigEntry<bool> piece in _pieces.Values) piece.SettingChanged += changed;
        }

        /// <summary>
        /// Binds two entries per row, both keyed by the label: one in the shop-number section and
        /// one in the limits section. The label is lowercased for the descriptions, so "Health
        /// packs" reads as "health packs".
        /// </summary>
        private void Kind(SemiFunc.itemType type, string label, int shopDefault, int shopMax, int limitMax, int extra = 0)
        {
            Kinds.Add(new ItemKind
            {
                Type = type,
                Label = label,
                Extra = extra,
                InShop = _file.Bind(InShop, label, shopDefault,
                    new ConfigDescription("How many of EACH " + Lower(label) + " item can be in the shop. -1 = the game's own number.",
                        new AcceptableValueRange<int>(-1, shopMax))),
                Limit = _file.Bind(Limits, label, 0,
                    new ConfigDescription("How many " + Lower(label) + " can be bought in total (per item, whole run). 0 = no limit.",
                        new AcceptableValueRange<int>(0, limitMax)))
            });
        }

        private static string Lower(string s)
        {
            return s.ToLowerInvariant();
        }

        /// <summary>
        /// Reads the current values on each call and clamps out-of-range ones first. Example:
        /// DecorAmount 2 picks ShelfLook.Amounts[2]; GlowStrength 100 gives 100 / 100 * 1.6 = 1.6,
        /// 200 gives 3.2 and 0 gives 0.
        /// </summary>
        internal ShelfLook Look(ShelfTheme theme)
        {
            return new ShelfLook
            {
                Theme = theme,
                Amount = ShelfLook.Amounts[Mathf.Clamp(DecorAmount.Value, 0, 3)],
                Glow = Mathf.Clamp(GlowStrength.Value, 0, 200) / 100f * 1.6f,
                Lamps = ShelfLights.Value,
                Animate = Animate.Value,
                Log = Log.Value,
                PieceOn = PieceOn
            };
        }

        /// <summary>
        /// Returns null for a piece whose key was not in the catalog when the constructor ran.
        /// </summary>
        internal ConfigEntry<bool> PieceEntry(Piece p)
        {
            ConfigEntry<bool> e;
            return _pieces.TryGetValue(p.Key, out e) ? e : null;
        }

        /// <summary>
        /// A piece without a switch counts as on, so only an explicit off hides it.
        /// </summary>
        internal bool PieceOn(Piece p)
        {
            ConfigEntry<bool> e = PieceEntry(p);
            return e == null || e.Value;
        }

        /// <summary>
        /// Returns the first row for the type, or null for an itemType that the constructor did not
        /// list.
        /// </summary>
        internal ItemKind KindOf(SemiFunc.itemType type)
        {
            for (int i = 0; i < Kinds.Count; i++)
                if (Kinds[i].Type == type) return Kinds[i];
            return null;
        }

        /// <summary>
        /// All panel values share one section of the panel file; a null range leaves the value
        /// unchecked.
        /// </summary>
        private ConfigEntry<T> Hidden<T>(string key, T defaultValue, string description, AcceptableValueBase range = null)
        {
            return _panelFile.Bind("Settings Panel", key, defaultValue, new ConfigDescription(description, range));
        }
    }
}

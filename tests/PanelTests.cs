/*
 * The settings panel driven as a player drives it: keys, clicks and drags go in through GuiLoop,
 * frames run, and what the panel drew, the plug-in's settings, the .cfg files, the shelves, the
 * room and the log are read back. Click targets are found by the text the panel drew.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ExtraShopItems.Tests
{
    /// <summary>
    /// The tests share static state (Host.Plugin, Host.Log, GuiLoop, the plug-in's Options) and the
    /// assembly turns off test parallelisation, so they run one at a time; each starts with
    /// Host.Load, which discards the previous plug-in and config folder.
    /// </summary>
    public class PanelTests
    {
        /// <summary>
        /// This is static, so each test reads it only after its own Host.Load, and it then gives
        /// the settings of that load.
        /// </summary>
        private static Settings P => ShopItemsPlugin.Options;
        /// <summary>
        /// The panel keeps its own .cfg beside the main one in the current load's config folder;
        /// File.ReadAllText throws if the panel has not yet written that file.
        /// </summary>
        private static string PanelCfg => File.ReadAllText(Path.Combine(Paths.ConfigPath, "Sytelin.ExtraShopItems.Panel.cfg"));
        private static string MainCfg => File.ReadAllText(Host.MainCfg);

        // What the last frame drew with exactly this text (else containing it), or null.
        private static GuiLoop.Drawn Shown(string text) => GuiLoop.Screen.FirstOrDefault(d => d.Text == text) ?? GuiLoop.Find(text);

        /// <summary>
        /// This returns the centre of the drawn rect, which is where clicks and drags aim; on a
        /// miss it fails with a dump of the screen, so the missing text can be seen in the failure.
        /// </summary>
        private static Vector2 At(string text)
        {
            // An exact match wins over a containing one. For example, "F6" finds the key chip
            // itself rather than the "F6 = close" hint.
            GuiLoop.Drawn d = Shown(text);
            Assert.True(d != null, "not on screen: " + text + "\n" + GuiLoop.Dump(true));
            return d.Rect.center;
        }

        // The first thing drawn with this text after the row titled title (a row's value box or chip).
        private static Rect InRow(string title, string text)
        {
            // The screen is taken in draw order; Skip(row) keeps the title itself, and First
            // throws when nothing with that text follows it. For example, InRow("Extra shelves",
            // "1") takes the first "1" after that title, not a "1" drawn in an earlier row.
            var list = GuiLoop.Screen.ToList();
            int row = list.FindIndex(d => d.Text == title);
            Assert.True(row >= 0, "no row " + title);
            return list.Skip(row).First(d => d.Text == text).Rect;
        }

        /// <summary>
        /// One frame runs after each input, so the panel handles the event and redraws before the
        /// next lookup reads the screen.
        /// </summary>
        private static void Key(KeyCode k) { GuiLoop.PressKey(k); Host.Frames(1); }
        private static void Click(Vector2 p) { GuiLoop.Click(p.x, p.y); Host.Frames(1); }
        private static void Click(string text) => Click(At(text));

        /// <summary>
        /// The drag is a press, then steps interpolated moves, then a release, with a frame after
        /// each, so the panel sees a moving mouse rather than a jump.
        /// </summary>
        private static void Drag(Vector2 a, Vector2 b, int steps = 12)
        {
            GuiLoop.MouseDown(a.x, a.y);
            Host.Frames(1);
            // The arithmetic is float, so nothing is truncated. For example, with a = (0,0), b =
            // (100,50) and 12 steps, step 6 lands on (50,25) and step 12 lands on b exactly.
            for (int i = 1; i <= steps; i++) { GuiLoop.MouseDrag(a.x + (b.x - a.x) * i / steps, a.y + (b.y - a.y) * i / steps); Host.Frames(1); }
            GuiLoop.MouseUp(b.x, b.y);
            Host.Frames(1);
        }

        // The wheel over a text of the page; positive lines scroll down.
        private static void Scroll(string over, float lines)
        {
            // The wheel goes to the centre of a visible text, so it lands over the scrolling page
            // and not outside the window.
            Vector2 p = At(over);
            GuiLoop.Wheel(p.x, p.y, lines);
            Host.Frames(1);
        }

        /// <summary>
        /// First throws when no window is drawn, so this is read only while the panel is open.
        /// </summary>
        private static Rect Window => GuiLoop.Screen.First(d => d.Kind == "window").Rect;
        /// <summary>
        /// The panel counts as open exactly when its title text was drawn in the last frame.
        /// </summary>
        private static bool Open => Shown("EXTRA SHOP ITEMS") != null;

        [Fact]
        public void PanelOpensClosesMovesResizesAndClosingWritesItsPlace()
        {
            Host.Load();
            Key(KeyCode.F3);
            Assert.True(Open);
            Click("X");
            Assert.False(Open);
            Key(KeyCode.F3);
            Assert.True(Open);

            Rect w0 = Window;
            // Dragging the title by (100,50) must move the window by the same amount, with its
            // size unchanged.
            Drag(At("EXTRA SHOP ITEMS"), At("EXTRA SHOP ITEMS") + new Vector2(100, 50));
            Rect w1 = Window;
            Assert.Equal(w0.position + new Vector2(100, 50), w1.position);
            // A point 12 px inside the bottom-right corner is used as the resize grip.
            Vector2 grip = w1.max - new Vector2(12, 12);
            Drag(grip, grip + new Vector2(80, 40));
            Assert.Equal(w0.size + new Vector2(80, 40), Window.size);

            Click("This panel");
            Click("Lock window size");
            Assert.True(P.WindowLocked.Value);
            Rect w2 = Window;
            // With the size locked, the same grip drag must leave the whole rect unchanged.
            Drag(w2.max - new Vector2(12, 12), w2.max + new Vector2(60, 30));
            Assert.Equal(w2, Window);

            // Closing the panel writes its place. For example, if w0.x were 40, the file would
            // read "Panel X = 140"; the page saved is the last one shown, "This panel".
            Key(KeyCode.F3);
            Assert.False(Open);
            string cfg = PanelCfg;
            Assert.Contains("Panel X = " + (w0.x + 100), cfg);
            Assert.Contains("Panel Y = " + (w0.y + 50), cfg);
            Assert.Contains("Panel Width = " + (w0.width + 80), cfg);
            Assert.Contains("Panel Height = " + (w0.height + 40), cfg);
            Assert.Contains("Panel Page = Panel", cfg);
            Assert.Contains("Lock Window Size = true", cfg);
        }

        [Fact]
        public void RowsSetTheirValuesAndBothResetsPutChangedEntriesBack()
        {
            Host.Load();
            Key(KeyCode.F3);
            // One click flips the entry, which was on after load.
            Click("Mod enabled");
            Assert.False(P.Enabled.Value);

            // The knob's right end gives the most, the Reset chip the default, a typed 9 the most (0 - 3).
            Rect box = InRow("Extra shelves", "1");
            // Clicking 10 px left of the value box hits the knob's right end, and that gives the
            // most, 3.
            Click(new Vector2(box.x - 10, box.center.y));
            Assert.Equal(3, P.ShelfCount.Value);
            Click(InRow("Extra shelves", "Reset").center);
            Assert.Equal(1, P.ShelfCount.Value);
            Click(InRow("Extra shelves", "1").center);
            // The typed 9 is clamped to 3; two frames let the text arrive and then be committed by
            // the newline.
            GuiLoop.Type("9\n");
            Host.Frames(2);
            Assert.Equal(3, P.ShelfCount.Value);

            Scroll("Mod enabled", 40);
            // The page reset puts back only the entries that changed, Enabled and the shelf count
            // (then 3), hence "2 setting(s) reset.".
            Click("Reset this page");
            Assert.True(P.Enabled.Value);
            Assert.Equal(1, P.ShelfCount.Value);
            Assert.NotNull(Shown("2 setting(s) reset."));

            // Entries of both files, then everything back: armed by the first click, done by the second.
            Scroll("Reset this page", -40);
            Click("Mod enabled");
            Click("This panel");
            Assert.Equal(0.96f, P.PanelOpacity.Value);
            Rect size = InRow("Size", "1.00x");
            // Dragging the size knob from its right end to x = 0 gives 0.75.
            Drag(new Vector2(size.x - 10, size.center.y), new Vector2(0, size.center.y));
            Assert.Equal(0.75f, P.PanelScale.Value, 3);
            Click("Lock window size");
            Click("Lock card order");
            Scroll("Lock card order", 40);
            // The first click only arms the reset, so Enabled is still false after it.
            Click("Reset all settings");
            Assert.False(P.Enabled.Value);
            // The second click resets entries of both files: Enabled from the main .cfg, and the
            // scale, locks and key from the panel's .cfg.
            Click("Click again to confirm");
            Assert.True(P.Enabled.Value);
            Assert.Equal(1f, P.PanelScale.Value, 3);
            Assert.Equal(0.96f, P.PanelOpacity.Value);
            Assert.False(P.WindowLocked.Value);
            Assert.False(P.CardsLocked.Value);
            Assert.Equal(KeyCode.F3, P.PanelKey.Value);
        }

        [Fact]
        public void PanelKeyIsReboundByItsChipAndTheNextKeyEscapeCancels()
        {
            Host.Load();
            Key(KeyCode.F3);
            Click("This panel");
            // Clicking the key chip makes the panel wait for the next key; F6 then becomes the
            // panel key.
            Click("F3");
            Assert.NotNull(Shown("press a key..."));
            Key(KeyCode.F6);
            Assert.Equal(KeyCode.F6, P.PanelKey.Value);
            Assert.NotNull(Shown("F6 = close"));
            // Fifty frames pass the write delay that AChangeReachesTheCfgFile measures between 46
            // and 49 frames.
            Host.Frames(50);
            Assert.Contains("Panel Key = F6", PanelCfg);

            Key(KeyCode.F6);
            Assert.False(Open);
            // The old key F3 no longer opens the panel; only F6 does.
            Key(KeyCode.F3);
            Assert.False(Open);
            Key(KeyCode.F6);
            Assert.True(Open);

            Click("F6");
            // Escape while the panel waits for a key cancels: the key stays F6 and the chip shows
            // F6 again.
            Key(KeyCode.Escape);
            Assert.Equal(KeyCode.F6, P.PanelKey.Value);
            Assert.NotNull(Shown("F6"));
        }

        [Fact]
        public void CardFoldsOnATitleClickMovesByItsTitleUnlessLockedAndBothAreKept()
        {
            Host.Load();
            Key(KeyCode.F3);
            // The title's leading "-" or "+" shows whether the card is folded; a folded card draws
            // none of its rows, so "Theme: " is gone.
            Click("-   NOW");
            Assert.NotNull(Shown("+   NOW"));
            Assert.Null(GuiLoop.Find("Theme: "));

            // Dropping the folded NOW title on a row of SHELVES moves NOW below SHELVES; the 20
            // frames let the order settle.
            Drag(At("+   NOW"), At("Shelf lamps"));
            Host.Frames(20);
            Assert.True(At("-   SHELVES").y < At("+   NOW").y);
            Assert.True(At("+   NOW").y < At("-   SHUFFLE THE SHOP").y);
            Host.Frames(50);
            string cfg = PanelCfg;
            // The fold and the order are written after the save delay as "page/card" and
            // "page:card|card".
            Assert.Contains("Folded Cards = Shop/Now", cfg);
            Assert.Contains("Card Order = Shop:Shelves|Now", cfg);

            Click("This panel");
            Click("Lock card order");
            Click("Shop & shelves");
            // With the order locked the drag moves nothing: NOW stays below SHELVES, and it ends
            // up unfolded ("-   NOW").
            Drag(At("+   NOW"), At("-   SHELVES"));
            Host.Frames(20);
            Assert.True(At("-   SHELVES").y < At("-   NOW").y);
        }

        [Fact]
        public void AChangeReachesTheCfgFileAfterPointEightSecondsOrOnClose()
        {
            Host.Load();
            Key(KeyCode.F3);
            Click("Mod enabled");
            // After 46 frames the old value is still in the file; by 49 frames the delayed write
            // has happened.
            Host.Frames(46);
            Assert.Contains("Enabled = true", MainCfg);
            Host.Frames(3);
            Assert.Contains("Enabled = false", MainCfg);

            Click("Mod enabled");
            Assert.Contains("Enabled = false", MainCfg);
            // Closing the panel writes a pending change at once, without waiting for the delay.
            Key(KeyCode.F3);
            Assert.Contains("Enabled = true", MainCfg);
        }

        [Fact]
        public void PreviewDrawsTheShownThemesShelf()
        {
            Host.Load();
            Key(KeyCode.F3);
            Click("Classic");
            Host.Frames(1);
            // The preview is the only drawn image that is not Unity's white texture; it sits
            // between the NOW title and the theme label.
            GuiLoop.Drawn image = GuiLoop.Screen.Single(d => d.Kind == "image" && d.Texture != Texture2D.whiteTexture);
            Assert.InRange(image.Rect.y, At("-   NOW").y, At("Theme: Classic").y);
            var tex = (Texture2D)image.Texture;
            Color32[] classic = tex.GetPixels32();
            // More than a quarter of the pixels have alpha above zero, so the shelf was actually
            // drawn into the texture.
            Assert.True(classic.Count(c => c.a > 0) > classic.Length / 4);

            Click("Halloween");
            Host.Frames(1);
            Assert.NotNull(Shown("Theme: Halloween"));
            // Switching themes redraws the same Texture2D object rather than drawing a new one;
            // the NotEqual check then shows its pixels changed.
            Assert.Same(tex, GuiLoop.Screen.Single(d => d.Kind == "image" && d.Texture != Texture2D.whiteTexture).Texture);
            Color32[] halloween = tex.GetPixels32();
            Assert.True(halloween.Count(c => c.a > 0) > halloween.Length / 4);
            Assert.NotEqual(classic, halloween);
        }

        [Fact]
        public void ALookChangeRestylesEveryShelfOnceAQuarterSecondLaterAndTheHostSendsIt()
        {
            Host.Load();
            PhotonNetwork.CreateRoom("ESI test");
            GameWorld.StartShop();
            Host.Frames(2);
            Shelf shelf = Assert.Single(ShelfYard.Live);
            Assert.NotEmpty(shelf.GetComponentsInChildren<Light>(true));
            // The test picks a theme that differs from what Auto resolves to, so the change is
            // always a real one.
            string pick = Themes.Resolve(ShelfTheme.Auto) == ShelfTheme.Halloween ? "Classic" : "Halloween";

            Key(KeyCode.F3);
            Scroll("Mod enabled", 10);
            Click(pick);
            Click("Shelf lamps");
            // After 12 frames no restyle has happened yet; by 18 frames exactly one has, so the
            // theme change and the lamp change were applied together as one new look.
            Host.Frames(12);
            Assert.Null(Host.Line("[PERF] new look"));
            Host.Frames(6);
            Assert.Single(Host.Log, l => l.Contains("[PERF] new look on 1 shelf/shelves"));
            Assert.Equal(pick, shelf.Theme.ToString());
            Assert.Empty(shelf.GetComponentsInChildren<Light>(true));
            // The host stores the look in the room property, with the theme name between "|"
            // signs.
            Assert.Contains("|" + pick + "|", (string)PhotonNetwork.CurrentRoom.CustomProperties["ESI.shelves"]);
        }

        [Fact]
        public void ShuffleRerollsTheUntouchedItemsInTheShopAndSaysWhyNotOutside()
        {
            Host.Load();
            Key(KeyCode.F3);
            Click("Items in shop");
            // Outside the shop the shuffle only explains why: it leaves no work running and writes
            // no log line.
            Assert.NotNull(Shown("Only in the shop."));
            Click("Shuffle the shop");
            Host.Frames(5);
            Assert.False(Shuffle.Busy);
            Assert.Null(Host.Line("[SHUFFLE]"));

            GameWorld.StartShop();
            Host.Frames(2);
            Assert.Null(GuiLoop.Find("Only in the shop."));
            var before = GameWorld.ShopItems();
            ItemAttributes held = before[0];
            // The first item is marked as grabbed, which keeps it out of the shuffle.
            held.GetComponent<PhysGrabObject>().hasNeverBeenGrabbed = false;
            Click("Shuffle the shop");
            Host.Frames(15);

            Assert.NotNull(Shown(Shuffle.Last));
            Assert.StartsWith("Shuffled: " + (before.Count - 1) + " item(s) taken away, ", Shuffle.Last);
            // Unity's == reports destroyed objects as null, so held is kept and every other
            // earlier item was destroyed.
            Assert.True(held != null);
            Assert.All(before.Skip(1), i => Assert.True(i == null));
            var after = GameWorld.ShopItems();
            Assert.Contains(held, after);
            // New items were added beside the kept one.
            Assert.True(after.Count > 1);
        }
    }
}

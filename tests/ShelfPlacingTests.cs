/*
 * The extra shelves through the plug-in as the loader and the game drive it: placed on a free wall
 * and logged, the props in their way cleared, item lamps and theme glow at run time, and the
 * performance log; then the rules those rest on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ExtraShopItems.Tests
{
    /// <summary>
    /// These tests build shops through GameWorld or make shelves directly with Shelf.Create far
    /// from the shop, at z 200 to 500; they destroy what they made in finally blocks so later
    /// frames in the same test do not see it.
    /// </summary>
    public class ShelfPlacingTests
    {
        /// <summary>
        /// This file lives under the BepInEx root that Host.Load sets anew, so a test sees only the
        /// places written during its own load.
        /// </summary>
        private static string PlacesFile => Path.Combine(Paths.BepInExRootPath, "EXTRA_SHOP_ITEMS_places.txt");

        /// <summary>
        /// This reads the shelf's private _mats array by reflection and takes entry 3, the material
        /// whose emission the glow tests sample; a renamed field makes this throw.
        /// </summary>
        private static Material Neon(Shelf s) =>
            ((Material[])typeof(Shelf).GetField("_mats", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(s))[3];

        // A box on the Default layer under parent, with a collider and a drawn mesh of its size.
        private static GameObject Box(Transform parent, string name, Vector3 at, Vector3 size)
        {
            // The object keeps layer 0 (Default) because nothing sets another.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.AddComponent<BoxCollider>().size = size;
            // The mesh has no vertices, only bounds of the given size, so the renderer's bounds
            // match the collider without real geometry.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>
        /// The child's name is the only thing that differs between lamps here; the tests use it to
        /// check which lamps the shelf switches.
        /// </summary>
        private static GameObject Lamp(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<Light>();
            return go;
        }

        // A small shop room (a wall of 9 m and one of 7.5 m) beside the others.
        private static ShopOptions SmallRoom(string name, float x) =>
            new ShopOptions { RoomName = "Module - Shop - N - " + name, Position = new Vector3(x, 0f, 0f), Width = 7.5f, Depth = 9f };

        [Fact]
        public void ShopStartPlacesALoggedShelfAgainstAFreeWallWithItemsOnIt()
        {
            // The lines after "[1. Shop]" go into that section of the main .cfg before the plug-in
            // starts.
            Host.Load("[1. Shop]", "Item Log = true", "Shelf Theme = Classic");
            Module room = GameWorld.StartShop();

            Shelf shelf = Assert.Single(ShelfYard.Live);
            Transform t = shelf.transform;
            float half = shelf.Layout.HalfLength;
            var walls = room.GetComponentsInChildren<Collider>().Where(c => c.CompareTag("Wall")).ToList();
            // At both ends (0.1 m in) and in the middle, a point 0.4 m along local +x must lie in
            // a wall and a point 0.31 m along -x must not, so the shelf's back is against a wall
            // along its whole length. For example, with HalfLength 1.5 the points are at -1.4, 0
            // and 1.4.
            foreach (float along in new[] { -half + 0.1f, 0f, half - 0.1f })
            {
                Assert.Contains(walls, w => w.bounds.Contains(t.TransformPoint(new Vector3(0.4f, 1.5f, along))));
                Assert.DoesNotContain(walls, w => w.bounds.Contains(t.TransformPoint(new Vector3(-0.31f, 1.5f, along))));
            }
            var spots = shelf.GetComponentsInChildren<ItemVolume>().Select(v => v.transform.position).ToList();
            Assert.Equal(shelf.Layout.Spots.Count, spots.Count);
            // At least one shop item must stand within 1 cm of a shelf spot.
            Assert.Contains(GameWorld.ShopItems(), i => spots.Any(p => (p - i.transform.position).magnitude < 0.01f));

            string places = File.ReadAllText(PlacesFile);
            Assert.Contains("ROOM Module - Shop - N - 1 |", places);
            Assert.Contains("-> TAKEN", places);

            string line = Host.Line("extra shelf");
            Assert.Contains("[SHELF] 1 extra shelf/shelves (Classic): ", line);
            // The log gives the spot id, the column count and the full length with two decimals.
            // For example, HalfLength 1.5 gives "(… columns, 3.00 m)".
            Assert.Equal(shelf.SpotId + " (" + shelf.Layout.Columns.Count + " columns, " + (half * 2f).ToString("0.00") + " m)",
                         Regex.Match(line, @"\(Classic\): (.*? m\))").Groups[1].Value);
        }

        [Fact]
        public void NoShelfIsPlacedWhenNoneIsAskedForOrNoWallFits()
        {
            Host.Load("[1. Shop]", "Extra Shelves = 0", "Shelf Theme = Classic");
            GameWorld.StartShop();
            Assert.Empty(ShelfYard.Live);
            // With zero shelves asked for, the line ends after the theme and no places line is
            // logged.
            Assert.EndsWith("[SHELF] 0 extra shelf/shelves (Classic)", Host.Line("extra shelf"));
            Assert.Null(Host.Line("[SHELF] places:"));

            ShopItemsPlugin.Options.ShelfCount.Value = 1;
            // The count is set back to 1, and the tiny shop then has no wall where a shelf fits.
            GameWorld.StartShop(ShopOptions.Tiny());
            Assert.Empty(ShelfYard.Live);
            Assert.Contains("[SHELF] 0 extra shelf/shelves (Classic): no free spot in this shop", Host.Line("extra shelf"));
        }

        [Fact]
        public void WithoutAutoShelvesTheCountIsKeptAndWithItTheShelvesTheItemsNeedAreAdded()
        {
            Host.Load("[1. Shop]", "Enabled = false", "Auto Extra Shelves = false", "Shelf Theme = Classic");
            // A second room, built with the mod off and taken out of its level, stands beside the next shops.
            Transform other = GameWorld.StartShop(SmallRoom("A", 40f)).transform;
            // Taking the room out of its parent keeps it standing when the next shop is started.
            other.SetParent(null, true);
            try
            {
                ShopItemsPlugin.Options.Enabled.Value = true;
                GameWorld.StartShop(SmallRoom("B", 0f));
                // With auto shelves off, the configured count of 1 is used as it is, and no places
                // file is written in this load.
                Assert.Single(ShelfYard.Live);
                Assert.DoesNotContain("| auto:", Host.Line("extra shelf"));
                Assert.False(File.Exists(PlacesFile));

                ShopItemsPlugin.Options.AutoShelves.Value = true;
                GameWorld.StartShop(SmallRoom("B", 0f));
                // With auto shelves on, both shop rooms present get a shelf; the room letter is
                // the part of SpotId before the first '-'.
                Assert.Equal(new[] { "A", "B" }, ShelfYard.Live.Select(s => s.SpotId.Split('-')[0]).OrderBy(r => r));
                Assert.Contains("[SHELF] 2 extra shelf/shelves", Host.Line("extra shelf"));

                // Without launchers and with one bat, the items with no spot fit on one shelf.
                ShopItemsPlugin.Options.KindOf(SemiFunc.itemType.gun_launcher).InShop.Value = 0;
                ShopItemsPlugin.Options.KindOf(SemiFunc.itemType.item_melee).InShop.Value = 1;
                GameWorld.StartShop(SmallRoom("B", 0f));
                Assert.Single(ShelfYard.Live);
                // The log gives the reason for the count: 6 items without a spot fit in the 30 one
                // shelf holds, so one shelf is enough.
                Assert.EndsWith("| auto: 6 small item(s) without a spot, one shelf holds 30", Host.Line("extra shelf"));
            }
            finally { Object.DestroyImmediate(other.gameObject); }
        }

        [Fact]
        public void AClientsShelfFromTheHostHidesOnlyTheSmallLoosePropsInItsFootprint()
        {
            Host.Load("[1. Shop]", "Shelf Theme = Classic");
            PhotonNetwork.CreateRoom("ESI room");
            // The room property carries the host's shelf with spot id "north" and theme Classic,
            // which the assertions read back.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "ESI.shelves", "t1|Classic|3,0,5.175,270,north,UBT" } });
            // As a client, this instance builds the host's shelf from the room property instead of
            // placing its own.
            PhotonNetwork.IsMasterClient = false;
            Transform room = GameWorld.StartShop().transform;
            // Only the vase is hidden. The mirror is kept because it has the Wall tag, the cabinet
            // because it is 1.4 m tall, and the radio because it has a PhotonView, even though all
            // of them stand inside the footprint.
            GameObject vase = Box(room, "Vase", new Vector3(1.7f, 0.2f, 5.15f), Vector3.one * 0.4f);
            GameObject mirror = Box(room, "Mirror", new Vector3(2.5f, 1.5f, 5.45f), new Vector3(0.5f, 0.5f, 0.05f));
            mirror.tag = "Wall";
            GameObject cabinet = Box(room, "Cabinet", new Vector3(3.3f, 0.7f, 5.15f), new Vector3(0.4f, 1.4f, 0.4f));
            GameObject radio = Box(room, "Radio", new Vector3(4.1f, 0.2f, 5.15f), Vector3.one * 0.3f);
            radio.AddComponent<PhotonView>();

            Host.Frames(20);
            Assert.Equal("north", Assert.Single(ShelfYard.Live).SpotId);
            Assert.Contains("[SHELF] built 1 shelf/shelves from the host (Classic)", Host.Line("from the host"));
            Assert.False(vase.activeSelf);
            Assert.All(new[] { mirror, cabinet, radio }, p => Assert.True(p.activeSelf, p.name));
        }

        [Fact]
        public void ClearingTakesWholeSmallPropsAndTheModeSetsHowTallAndHowFarOut()
        {
            Host.Load();
            // The module is named as a shop module and placed at z 200, away from any other shop.
            var module = new GameObject("Module - Shop - DE - Test").AddComponent<Module>().transform;
            module.position = new Vector3(0f, 0f, 200f);
            try
            {
                var lamp = new GameObject("Lamp").transform;
                lamp.SetParent(module, false);
                Box(lamp, "Base", new Vector3(0f, 0.15f, -0.6f), Vector3.one * 0.3f);
                Box(lamp, "Shade", new Vector3(0f, 0.45f, -0.6f), Vector3.one * 0.3f);
                GameObject counter = Box(module, "Counter", new Vector3(0f, 0.45f, -2.3f), new Vector3(0.6f, 0.9f, 3f));
                GameObject knob = Box(counter.transform, "Knob", new Vector3(0f, 0.5f, 1.35f), Vector3.one * 0.1f);
                GameObject stand = Box(module, "Coat Stand", new Vector3(0f, 1f, 0f), new Vector3(0.4f, 2f, 0.4f));
                GameObject bench = Box(module, "Bench", new Vector3(0f, 0.25f, 1.05f), new Vector3(0.4f, 0.5f, 0.9f));

                // All three modes use the same box and rotation, so only the mode decides what is
                // hidden.
                void Clear(int mode) => PropRules.Clear(module.position + new Vector3(0f, 1.495f, 0f),
                    new Vector3(0.31f, 1.445f, 1f), Quaternion.identity, mode);

                Clear(PropRules.Shop);
                // In Shop mode the whole lamp (the parent of Base and Shade) is hidden; the Shade
                // keeps its own activeSelf, which hiding a parent does not change.
                Assert.False(lamp.gameObject.activeSelf);
                Assert.True(lamp.Find("Shade").gameObject.activeSelf);
                Assert.All(new[] { knob, counter, stand, bench }, p => Assert.True(p.activeSelf, p.name));

                // Back mode also takes the 2 m coat stand, but still leaves the knob and the
                // bench.
                Clear(PropRules.Back);
                Assert.False(stand.activeSelf);
                Assert.All(new[] { knob, bench }, p => Assert.True(p.activeSelf, p.name));

                // Forced mode takes the knob and the bench too, but the large counter, the knob's
                // parent, stays.
                Clear(PropRules.Forced);
                Assert.False(knob.activeSelf);
                Assert.False(bench.activeSelf);
                Assert.True(counter.activeSelf);
            }
            finally { Object.DestroyImmediate(module.gameObject); }
        }

        [Fact]
        public void AShelfSwitchesOffTheLampOfAnItemOnItAndItsThemeGlowMoves()
        {
            Host.Load("[1. Shop]", "Shelf Theme = Halloween");
            GameWorld.StartShop();
            Shelf shelf = Assert.Single(ShelfYard.Live);
            var spots = shelf.GetComponentsInChildren<ItemVolume>().Select(v => v.transform.position).ToList();
            ItemAttributes item = GameWorld.ShopItems().First(i => spots.Any(p => (p - i.transform.position).magnitude < 0.01f));
            GameObject light = Lamp(item.transform, "Item Light");

            // Twenty frames let the shelf notice the item on a spot and switch off its lamp; once
            // the item is moved off the shelf, the lamp comes back.
            Host.Frames(20);
            Assert.False(light.activeSelf);
            item.transform.position = GameWorld.ShopRoom.transform.TransformPoint(new Vector3(-3f, 0.5f, -3.5f));
            Host.Frames(20);
            Assert.True(light.activeSelf);

            Material neon = Neon(shelf);
            var glow = new HashSet<float>();
            // The red channel of the glow is sampled over 30 frames; at least three distinct
            // values show that the glow moves.
            for (int i = 0; i < 30; i++) { Host.Frames(1); glow.Add(neon.GetColor(Materials.EmissionColor).r); }
            Assert.True(glow.Count >= 3, string.Join(", ", glow));
        }

        [Fact]
        public void GlowHoldsWithoutAnimationAndOnlyTheFlickerThemeDimsTheLamps()
        {
            Host.Load();
            // A shelf made directly with Animate false, away from the shop, is used to watch the
            // glow and the lamps.
            Shelf shelf = Shelf.Create(null, new Vector3(0f, 0f, 300f), Quaternion.identity, "glow", "UBT",
                new ShelfLook { Theme = ShelfTheme.Halloween, Animate = false }, false, 0);
            Assert.NotNull(Neon(shelf));
            try
            {
                (HashSet<float> glow, List<float> lamps) Watch()
                {
                    var g = new HashSet<float>();
                    var l = new List<float>();
                    for (int i = 0; i < 40; i++)
                    {
                        Host.Frames(1);
                        // A missing glow material counts as 0.
                        g.Add(Neon(shelf)?.GetColor(Materials.EmissionColor).r ?? 0f);
                        l.AddRange(shelf.GetComponentsInChildren<Light>().Select(x => x.intensity));
                    }
                    return (g, l);
                }

                var still = Watch();
                Assert.Single(still.glow);
                // Without animation the glow has one value and every lamp stays at 1.15.
                Assert.All(still.lamps, i => Assert.Equal(1.15f, i));

                shelf.Restyle(new ShelfLook { Theme = ShelfTheme.Halloween });
                var flicker = Watch();
                // With the same theme restyled, the lamps flicker between 0.97 and 1.15; the bound
                // of 1.1501 leaves room for float rounding.
                Assert.True(flicker.lamps.Distinct().Count() > 2);
                Assert.All(flicker.lamps, i => Assert.InRange(i, 0.97f, 1.1501f));

                // Christmas is not the flicker theme, so after a frame the lamps are back at a
                // steady 1.15.
                shelf.Restyle(new ShelfLook { Theme = ShelfTheme.Christmas });
                Host.Frames(1);
                Assert.All(Watch().lamps, i => Assert.Equal(1.15f, i));
            }
            finally { Object.DestroyImmediate(shelf.gameObject); }
        }

        [Fact]
        public void EveryNamedLampOfAGrabbableItemGoesAndComesBackEvenWhenAnotherIsBoughtMeanwhile()
        {
            Host.Load();
            Shelf shelf = Shelf.Create(null, new Vector3(0f, 0f, 400f), Quaternion.identity, "guard", "UBT",
                new ShelfLook { Theme = ShelfTheme.Classic }, false, 0);
            GameObject Item(string layer, float z)
            {
                var go = new GameObject("Item " + layer);
                go.layer = LayerMask.NameToLayer(layer);
                // The items stand 1.2 m up at z offsets of -0.8, 0 and 0.8 along the shelf.
                go.transform.position = new Vector3(0f, 1.2f, 400f + z);
                go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
                go.AddComponent<ItemAttributes>();
                return go;
            }
            // Only the layer differs between the items: the cart and the sold item are on
            // grabbable layers, and the prop is on Default.
            GameObject cart = Item("PhysGrabObjectCart", -0.8f), sold = Item("PhysGrabObject", 0f), prop = Item("Default", 0.8f);
            var body = new GameObject("Body").transform;
            body.SetParent(cart.transform, false);
            GameObject[] named = { Lamp(body, "Light - Small Lamp"), Lamp(cart.transform, "Light") };
            GameObject glow = Lamp(cart.transform, "Glow"), propLamp = Lamp(prop.transform, "Item Light");
            Lamp(sold.transform, "Item Light");
            try
            {
                Host.Frames(2);
                // Lamps named "Light - Small Lamp" (even one level down) and "Light" go off;
                // "Glow", and any lamp on the Default-layer prop, stay on.
                Assert.All(named, l => Assert.False(l.activeSelf));
                Assert.True(glow.activeSelf);
                Assert.True(propLamp.activeSelf);

                // The sold item is destroyed and the cart moved 2 m away; both named lamps must
                // still come back.
                Object.DestroyImmediate(sold);
                cart.transform.position += new Vector3(-2f, 0f, 0f);
                Host.Frames(20);
                Assert.All(named, l => Assert.True(l.activeSelf));
            }
            finally { foreach (var o in new[] { shelf.gameObject, cart, prop }) Object.DestroyImmediate(o); }
        }

        [Fact]
        public void WithThePerformanceLogOnShelfEffectsAreReportedAfterTenSeconds()
        {
            Host.Load("[1. Shop]", "Performance Log = true", "Shelf Theme = Classic");
            GameWorld.StartShop();
            // 610 frames are enough for the report that the test name puts after ten seconds; the
            // regex needs at least one frame counted and one shelf.
            Host.Frames(610);
            string line = Host.Line("[PERF] shelf effects");
            Assert.NotNull(line);
            Assert.Matches(@"ms per frame on average, worst frame [0-9.]+ ms \([1-9][0-9]* frames, 1 shelf/shelves\)$", line);
        }

        [Fact]
        public void ThePerformanceLogStaysQuietUntilItIsSwitchedOn()
        {
            Host.Load("[1. Shop]", "Shelf Theme = Classic");
            Shelf shelf = Shelf.Create(null, new Vector3(0f, 0f, 500f), Quaternion.identity, "perf", "UBT",
                new ShelfLook { Theme = ShelfTheme.Christmas }, false, 0);
            try
            {
                // Host.Line searches everything logged since the load, so this covers the first
                // 610 frames with the log off; the second 610 frames, with it on, must produce the
                // report.
                Host.Frames(610);
                Assert.Null(Host.Line("[PERF]"));
                ShopItemsPlugin.Options.PerfLog.Value = true;
                Host.Frames(610);
                Assert.NotNull(Host.Line("[PERF] shelf effects"));
            }
            finally { Object.DestroyImmediate(shelf.gameObject); }
        }
    }
}

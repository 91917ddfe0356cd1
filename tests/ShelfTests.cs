/*
 * A shelf built through the project's own code: Shelf.Create bakes its look through Baker and
 * MeshKit, and Restyle replaces it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ExtraShopItems.Tests
{
    public class ShelfTests
    {
        /// <summary>
        /// Reads a private instance field by name through reflection. If no field has that name,
        /// GetField returns null and the call throws, so a renamed field fails the test instead of
        /// passing quietly.
        /// </summary>
        private static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        [Fact]
        public void ShelfBakesItsLookAndRestyleLeavesNothingOfTheOldOne()
        {
            // Host.Load runs the plug-in's loading first, so Shelf.Create has its settings and
            // helpers in place.
            Host.Load();
            var parent = new GameObject("Level").transform;
            var shelf = Shelf.Create(parent, new Vector3(1f, 0f, 2f), Quaternion.Euler(0f, 90f, 0f), "1-2-3", "UBT",
                new ShelfLook { Theme = ShelfTheme.Christmas }, true, 0);

            // The baked renderers are direct children of the "ESI Look" object, and the test
            // inspects them there.
            Transform look = shelf.transform.Find("ESI Look");
            // _mats is the shelf's per-layer material array, which is read here so the renderers
            // can be matched against it.
            Material[] slots = Field<Material[]>(shelf, "_mats");
            // Cast gives only the direct children, and children without a MeshRenderer are
            // dropped.
            var baked = look.Cast<Transform>().Select(t => t.GetComponent<MeshRenderer>()).Where(r => r != null).ToList();
            Assert.NotEmpty(baked);
            Assert.All(baked, r => Assert.True(r.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0));
            // Checks both directions: at least one renderer uses a slot material, and the next
            // line requires each filled slot to be used by some renderer.
            Assert.Contains(baked, r => slots.Contains(r.sharedMaterial));
            Assert.All(slots.Where(m => m != null), m => Assert.Contains(baked, r => r.sharedMaterial == m));
            // The true argument also searches inactive children, so the lights are found even when
            // switched off.
            LightsFx lights = look.GetComponentInChildren<LightsFx>(true);
            Assert.NotNull(lights);
            Assert.True(lights.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);

            // Copied before Restyle, so a later change to the shelf's own list can't alter what is
            // checked.
            var first = new List<Object>(Field<List<Object>>(shelf, "_owned"));
            // Adds every object in the old look, including the look object itself, since
            // GetComponentsInChildren includes the root.
            first.AddRange(look.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject));
            shelf.Restyle(new ShelfLook { Theme = ShelfTheme.Halloween });
            // Unity's Destroy takes effect at the end of a frame, so one frame passes before the
            // old objects are checked.
            Host.Frames(1);
            // A destroyed Unity object compares equal to null through its == operator, which
            // Assert.Null would not use.
            Assert.All(first, o => Assert.True(o == null));
            Assert.Equal(ShelfTheme.Halloween, shelf.Theme);
            Assert.NotNull(shelf.transform.Find("ESI Look"));
            // Destroying the parent also removes the shelf under it, so the next test starts
            // clean.
            Object.DestroyImmediate(parent.gameObject);
        }
    
        [Fact]
        public void BakedColoursReachTheMaterialThroughTheUvsAndEmptyLayersStayEmpty()
        {
            var b = new Baker();
            var red = new Color(1f, 0f, 0f);
            var blue = new Color(0f, 0.2f, 1f);
            b.Box(Layer.Solid, red, Vector3.zero, new Vector3(1f, 2f, 0.5f));
            b.Cyl(Layer.Solid, blue, new Vector3(0f, 2f, 0f), 0.4f, 1f);
            b.Ball(Layer.Glow, red, new Vector3(1f, 0f, 0f), 0.3f);
            var owned = new List<Object>();
            // Five slots are indexed by layer; Bake fills only the slots of layers that were
            // drawn.
            var mats = new Material[5];
            var look = new GameObject("look").transform;
            b.Bake(look, new ShelfLook(), owned, mats);

            // Shiny had no shape added, so its slot stays null while Solid and Glow get materials.
            Assert.NotNull(mats[(int)Layer.Solid]);
            Assert.NotNull(mats[(int)Layer.Glow]);
            Assert.Null(mats[(int)Layer.Shiny]);
            var sheet = (Texture2D)mats[0].mainTexture;
            // Point filtering keeps each colour cell sharp, so a UV lookup returns exactly the
            // drawn colour.
            Assert.Equal(FilterMode.Point, sheet.filterMode);
            Mesh solid = look.GetComponentsInChildren<MeshRenderer>().Single(r => r.sharedMaterial == mats[0]).GetComponent<MeshFilter>().sharedMesh;
            // Turns each UV into a pixel by scaling by the sheet size and truncating; a UV of 0.5
            // on a 16-wide sheet reads column 8.
            var colours = solid.uv.Select(uv => (Color32)sheet.GetPixel((int)(uv.x * sheet.width), (int)(uv.y * sheet.height))).ToList();
            Assert.Contains((Color32)red, colours);
            Assert.Contains((Color32)blue, colours);
            // Only red and blue appear, because the red ball sits on the Glow layer and is baked
            // into another mesh.
            Assert.Equal(2, colours.Distinct().Count());
            // Finds the index of the highest vertex; the cylinder stands above the box, so it must
            // carry blue.
            int top = solid.vertices.Select((v, i) => (v, i)).OrderByDescending(p => p.v.y).First().i;
            Assert.Equal((Color32)blue, colours[top]);
            Assert.Contains(sheet, owned);
            // One UV per vertex is what lets the colours line up index by index with the vertices.
            Assert.Equal(solid.vertexCount, solid.uv.Length);
            Object.DestroyImmediate(look.gameObject);
        }
    }
}

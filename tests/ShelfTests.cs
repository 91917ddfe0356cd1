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
        private static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        [Fact]
        public void ShelfBakesItsLookAndRestyleLeavesNothingOfTheOldOne()
        {
            Host.Load();
            var parent = new GameObject("Level").transform;
            var shelf = Shelf.Create(parent, new Vector3(1f, 0f, 2f), Quaternion.Euler(0f, 90f, 0f), "1-2-3", "UBT",
                new ShelfLook { Theme = ShelfTheme.Christmas }, true, 0);

            Transform look = shelf.transform.Find("ESI Look");
            Material[] slots = Field<Material[]>(shelf, "_mats");
            var baked = look.Cast<Transform>().Select(t => t.GetComponent<MeshRenderer>()).Where(r => r != null).ToList();
            Assert.NotEmpty(baked);
            Assert.All(baked, r => Assert.True(r.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0));
            Assert.Contains(baked, r => slots.Contains(r.sharedMaterial));
            Assert.All(slots.Where(m => m != null), m => Assert.Contains(baked, r => r.sharedMaterial == m));
            LightsFx lights = look.GetComponentInChildren<LightsFx>(true);
            Assert.NotNull(lights);
            Assert.True(lights.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);

            var first = new List<Object>(Field<List<Object>>(shelf, "_owned"));
            first.AddRange(look.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject));
            shelf.Restyle(new ShelfLook { Theme = ShelfTheme.Halloween });
            Host.Frames(1);
            Assert.All(first, o => Assert.True(o == null));
            Assert.Equal(ShelfTheme.Halloween, shelf.Theme);
            Assert.NotNull(shelf.transform.Find("ESI Look"));
        }
    }
}

/*
 * Collects a shelf's look as plain data while the frame and theme code run, then turns it into
 * meshes. Each part is a stock Shape (MeshKit's, or the cube kept here for Box) with a layer, a
 * colour and a shelf-local position, rotation and scale. Box, Ball, Cyl and Cone take full extents,
 * diameters rather than radii, and centre the shape on the position. Lights, singing birds' note
 * points, snow globes, glass bowls, ember points and a snowfall amount are only recorded here; the
 * effects in ShelfFX, ShelfYard and Plugin build them. Bake makes one child object per layer that
 * holds parts, with one mesh and one material each. Colour reaches the material only through UVs,
 * each pointing at the centre of its colour's texel in a point-filtered sheet that every layer
 * shares. A layer past 65,535 vertices gets 32-bit indices. Triangles hands the same geometry to a
 * callback one triangle at a time, so the settings preview draws it without creating anything.
 * Parts that hover go to Floating, a second Baker the shelf bakes under a root of its own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ExtraShopItems
{
    internal sealed class Baker
    {
        /// <summary>One placed shape: corners land at P + R * Scale(v, K).</summary>
        private struct Part
        {
            public Shape S;
            public Layer L;
            public Color32 C;
            public Vector3 P;
            public Quaternion R;
            public Vector3 K;
        }

        private const int Layers = (int)Layer.Blink2 + 1;
        private const int SheetWidth = 16;   // texels a row; the sheet grows rows as colours come

        /// <summary>A unit cube centred on the origin, a face normal per face: 24 vertices.</summary>
        private static readonly Shape Cube = MakeCube();

        private readonly List<Part> _parts = new List<Part>();
        private Baker _floating;

        internal readonly List<LightDot> Lights = new List<LightDot>();
        /// <summary>Where music notes rise from; w is the singer's phase, 0 to 1.</summary>
        internal readonly List<Vector4> Notes = new List<Vector4>();
        /// <summary>Snow globes and plain glass bowls: a centre, with the diameter in w.</summary>
        internal readonly List<Vector4> Globes = new List<Vector4>(), Glass = new List<Vector4>();
        internal readonly List<Vector3> Embers = new List<Vector3>();
        /// <summary>How much snow falls through the bays; 0 is none.</summary>
        internal float Snowfall;
        /// <summary>Asks for the snowfall over the whole shop. Nothing sets it at present.</summary>
        internal bool ShopSnow = false;

        /// <summary>Parts that hover, baked apart so they can bob. Made on first use.</summary>
        internal Baker Floating => _floating ?? (_floating = new Baker());
        internal bool HasFloating => _floating != null && _floating._parts.Count > 0;
        /// <summary>Parts added here and to Floating; lights and the recorded points are not parts.</summary>
        internal int Pieces => _parts.Count + (_floating != null ? _floating._parts.Count : 0);

        internal void Add(Shape shape, Layer layer, Color c, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            _parts.Add(new Part { S = shape, L = layer, C = c, P = pos, R = rot, K = scale });
        }

        internal void Box(Layer layer, Color c, Vector3 centre, Vector3 size)
        {
            Add(Cube, layer, c, centre, Quaternion.identity, size);
        }

        internal void Box(Layer layer, Color c, Vector3 centre, Vector3 size, Quaternion rot)
        {
            Add(Cube, layer, c, centre, rot, size);
        }

        internal void Ball(Layer layer, Color c, Vector3 at, float diameter)
        {
            Add(MeshKit.Ball, layer, c, at, Quaternion.identity, new Vector3(diameter, diameter, diameter));
        }

        internal void Ball(Layer layer, Color c, Vector3 at, Vector3 size, Quaternion rot)
        {
            Add(MeshKit.Ball, layer, c, at, rot, size);
        }

        internal void Cyl(Layer layer, Color c, Vector3 at, float diameter, float height)
        {
            Cyl(layer, c, at, diameter, height, Quaternion.identity);
        }

        /// <summary>The rotation turns the cylinder's axis, which is y before it.</summary>
        internal void Cyl(Layer layer, Color c, Vector3 at, float diameter, float height, Quaternion rot)
        {
            Add(MeshKit.Cylinder, layer, c, at, rot, new Vector3(diameter, height, diameter));
        }

        internal void Cone(Layer layer, Color c, Vector3 at, float baseDiameter, float height)
        {
            Cone(layer, c, at, baseDiameter, height, Quaternion.identity);
        }

        /// <summary>Centred halfway up, so the base is height / 2 below the position, before rot.</summary>
        internal void Cone(Layer layer, Color c, Vector3 at, float baseDiameter, float height, Quaternion rot)
        {
            Add(MeshKit.Cone, layer, c, at, rot, new Vector3(baseDiameter, height, baseDiameter));
        }

        /// <summary>One bulb for LightsFx. A stretch of 0 or less leaves the bulb its own length.</summary>
        internal void Light(Vector3 pos, float size, Color c, Blinky mode, int index, float phase,
            float stretch, float speed)
        {
            Lights.Add(new LightDot { Pos = pos, Size = size, Color = c, Mode = mode, Index = index,
                Phase = phase, Stretch = stretch, Speed = speed });
        }

        /// <summary>
        /// A firework spark: a Burst bulb that alternates between c and c2 from one burst to the
        /// next. Index orders it along its ray, and delay shifts the whole burst in time.
        /// </summary>
        internal void Spark(Vector3 pos, float size, Color c, Color c2, int index, float delay)
        {
            Lights.Add(new LightDot { Pos = pos, Size = size, Color = c, Color2 = c2, Mode = Blinky.Burst,
                Index = index, Phase = delay, Stretch = 1f });
        }

        /// <summary>
        /// Every triangle of every part here (Floating's not included), placed as Bake places it.
        /// The normal is the face's, of unit length, on the side the triangle faces.
        /// </summary>
        internal void Triangles(Action<Layer, Vector3, Vector3, Vector3, Vector3, Color32> each)
        {
            foreach (var p in _parts)
            {
                var t = p.S.T;
                bool flip = Mirrored(p);
                for (int i = 0; i < t.Length; i += 3)
                {
                    Vector3 a = Place(p, p.S.V[t[i]]);
                    Vector3 b = Place(p, p.S.V[t[flip ? i + 2 : i + 1]]);
                    Vector3 c = Place(p, p.S.V[t[flip ? i + 1 : i + 2]]);
                    // Divided by hand rather than normalized, which gives zero below 1e-5 and
                    // would lose the faces of the tiniest parts (a 4 mm dot has faces that small).
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    float m = n.magnitude;
                    each(p.L, a, b, c, m > 0f ? n / m : Turn(p, p.S.N[t[i]]), p.C);
                }
            }
        }

        /// <summary>
        /// Builds the meshes under parent and fills mats by layer; a layer without parts keeps a
        /// null slot. The sheet, every mesh and every material go into owned. Lights, notes,
        /// globes and the rest are left to the caller, and Floating is not baked here.
        /// </summary>
        internal void Bake(Transform parent, ShelfLook look, List<UnityEngine.Object> owned, Material[] mats)
        {
            if (_parts.Count == 0) return;

            // One texel per distinct colour, alpha ignored, in the order first used.
            var cellOf = new Dictionary<int, int>();
            var colours = new List<Color32>();
            var cells = new int[_parts.Count];
            var verts = new int[Layers];
            var tris = new int[Layers];
            for (int i = 0; i < _parts.Count; i++)
            {
                var p = _parts[i];
                int key = p.C.r | p.C.g << 8 | p.C.b << 16, cell;
                if (!cellOf.TryGetValue(key, out cell))
                {
                    cell = colours.Count;
                    cellOf[key] = cell;
                    colours.Add(new Color32(p.C.r, p.C.g, p.C.b, 255));
                }
                cells[i] = cell;
                verts[(int)p.L] += p.S.V.Length;
                tris[(int)p.L] += p.S.T.Length;
            }
            // Sixteen texels a row and as many rows as it takes: 40 colours make a 16 x 3 sheet.
            int rows = (colours.Count + SheetWidth - 1) / SheetWidth;
            var pix = new Color32[SheetWidth * rows];
            colours.CopyTo(pix);
            var sheet = new Texture2D(SheetWidth, rows, TextureFormat.RGBA32, false);
            // Point filtering and clamping keep a neighbouring texel from ever bleeding in.
            sheet.filterMode = FilterMode.Point; sheet.wrapMode = TextureWrapMode.Clamp;
            sheet.hideFlags = HideFlags.DontSave; sheet.SetPixels32(pix); sheet.Apply(false, true);
            owned.Add(sheet);

            for (int layer = 0; layer < Layers; layer++)
            {
                if (verts[layer] == 0) continue;
                var v = new Vector3[verts[layer]];
                var n = new Vector3[verts[layer]];
                var uv = new Vector2[verts[layer]];
                var t = new int[tris[layer]];
                int nv = 0, nt = 0;
                for (int i = 0; i < _parts.Count; i++)
                {
                    var p = _parts[i];
                    if ((int)p.L != layer) continue;
                    // The centre of the colour's texel: cell 21 is column 5 of row 1, (5.5 / 16,
                    // 1.5 / rows).
                    var u = new Vector2((cells[i] % SheetWidth + 0.5f) / SheetWidth,
                        (cells[i] / SheetWidth + 0.5f) / rows);
                    var s = p.S;
                    for (int k = 0; k < s.V.Length; k++)
                    {
                        v[nv + k] = Place(p, s.V[k]);
                        n[nv + k] = Turn(p, s.N[k]);
                        uv[nv + k] = u;
                    }
                    bool flip = Mirrored(p);
                    for (int k = 0; k < s.T.Length; k += 3)
                    {
                        t[nt + k] = nv + s.T[k];
                        t[nt + k + 1] = nv + s.T[flip ? k + 2 : k + 1];
                        t[nt + k + 2] = nv + s.T[flip ? k + 1 : k + 2];
                    }
                    nv += s.V.Length;
                    nt += s.T.Length;
                }

                string name = "ESI " + (Layer)layer;
                var mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
                // 16-bit indices reach vertex 65,535 only; Easter at the largest amount needs more.
                // The format has to be set before the vertices arrive.
                if (v.Length > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = v; mesh.normals = n; mesh.uv = uv; mesh.triangles = t;
                mesh.RecalculateBounds();
                owned.Add(mesh);

                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mat = Materials.Make(sheet, (Layer)layer, look);
                owned.Add(mat);
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                if (layer < mats.Length) mats[layer] = mat;
            }
        }

        private static Vector3 Place(Part p, Vector3 v)
        {
            return p.P + p.R * Vector3.Scale(v, p.K);
        }

        /// <summary>
        /// A normal goes through the inverse of the scale, so a ball squashed flat keeps normals
        /// square to its surface: (0.7, 0.7, 0) on a 1 x 0.1 x 1 ball leans to about (0.1, 1, 0).
        /// </summary>
        private static Vector3 Turn(Part p, Vector3 n)
        {
            return (p.R * new Vector3(n.x * Inv(p.K.x), n.y * Inv(p.K.y), n.z * Inv(p.K.z))).normalized;
        }

        /// <summary>A zero scale is taken as a very small one, so its axis dominates the normal.</summary>
        private static float Inv(float s)
        {
            return Mathf.Abs(s) > 1e-6f ? 1f / s : 1e6f;
        }

        /// <summary>
        /// An odd number of negative scale axes turns the shape inside out, so its triangles are
        /// wound the other way to keep facing out.
        /// </summary>
        private static bool Mirrored(Part p)
        {
            return p.K.x * p.K.y * p.K.z < 0f;
        }

        private static Shape MakeCube()
        {
            var faces = new[] { Vector3.right, Vector3.up, Vector3.forward, -Vector3.right, -Vector3.up, -Vector3.forward };
            var v = new Vector3[24];
            var n = new Vector3[24];
            var t = new int[36];
            for (int f = 0; f < 6; f++)
            {
                // u and w span the face with Cross(u, w) = its normal, so corners listed -u-w,
                // u-w, u+w, -u+w wind outward as the triangles (0, 1, 2) and (0, 2, 3).
                Vector3 o = faces[f], u = new Vector3(o.y, o.z, o.x), w = Vector3.Cross(o, u);
                for (int c = 0; c < 4; c++)
                {
                    float su = c == 1 || c == 2 ? 1f : -1f, sw = c >= 2 ? 1f : -1f;
                    v[f * 4 + c] = (o + u * su + w * sw) * 0.5f;
                    n[f * 4 + c] = o;
                }
                int[] quad = { 0, 1, 2, 0, 2, 3 };
                for (int k = 0; k < 6; k++) t[f * 6 + k] = f * 4 + quad[k];
            }
            return new Shape { V = v, N = n, T = t };
        }
    }
}

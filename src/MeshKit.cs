/*
 * The stock shapes that shelf decorations are built from, made once in code at unit size and
 * centred on the origin: a sphere, a cheap sphere, a faceted mirror ball, an egg, a bulb, a capped
 * cylinder, a cone, a five-pointed star and a music note. Round shapes are lathed from a profile
 * curve around y and share their vertices, so they shade smoothly; the mirror ball, star and note
 * have a normal per face. Every normal points outward, and every triangle winds so that
 * Cross(b - a, c - a) points outward too, which is the side Unity draws. Nothing here touches the
 * scene: Baker and the effects copy these vertices and place them themselves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShopItems
{
    internal static class MeshKit
    {
        /// <summary>Diameter 1, 16 sides by 10 bands: 146 vertices.</summary>
        internal static readonly Shape Ball = Lathe(16, 10, t => Egg(t, 0f));

        /// <summary>
        /// Diameter 1 at 8 sides by 6 bands, 42 vertices: cheap enough to be stretched into every
        /// petal, wing and straw of a basket.
        /// </summary>
        internal static readonly Shape Dot = Lathe(8, 6, t => Egg(t, 0f));

        /// <summary>
        /// A mirror ball of diameter 1: 12 sides by 8 bands, each triangle with its own three
        /// corners and the face's normal. Each band's two triangles lie in one plane, so the tiles
        /// read as flat quads.
        /// </summary>
        internal static readonly Shape Facets = Flat(Lathe(12, 8, t => Egg(t, 0f)));

        /// <summary>
        /// 1 tall and 1 wide at the waist. The upper half narrows by 1 - 0.22 cos(phi), the same
        /// curve Themes.Shell follows, so bands and dots painted on the egg sit on its surface.
        /// </summary>
        internal static readonly Shape EggShape = Lathe(16, 10, t => Egg(t, 0.22f));

        /// <summary>
        /// A Christmas bulb 1 wide and 1.2 long along +y: round at the bottom, narrowing to a
        /// blunt tip. 8 sides by 7 bands gives 2 + 6 × 8 = 50 vertices, so 1,100 copies still fit
        /// one 16-bit mesh (the limit is 59 a bulb).
        /// </summary>
        internal static readonly Shape Bulb = Lathe(8, 7, t =>
        {
            float phi = t * Mathf.PI, c = Mathf.Cos(phi);
            return new Vector2(0.5f * Mathf.Sin(phi) * (1f - 0.5f * Mathf.Max(0f, c)), 0.6f * c);
        });

        /// <summary>
        /// Diameter 1 and height 1 along y, both ends capped. Scaled flat in y it is also the
        /// project's disc.
        /// </summary>
        internal static readonly Shape Cylinder = MakeCylinder(16);

        /// <summary>Base of diameter 1 at y -0.5, capped, rising to its apex at +0.5.</summary>
        internal static readonly Shape Cone = MakeCone(16);

        /// <summary>
        /// Five points in the xy plane, the top one on +y at radius 0.5 and the notches at 0.2,
        /// 0.1 thick along z. Its front face looks down -z.
        /// </summary>
        internal static readonly Shape Star = MakeStar();

        /// <summary>
        /// An eighth note 1 tall in the yz plane, a slab 0.06 thick facing -x. Seen from the front
        /// of the shelf the head sits bottom left, and the stem rises from its right with the flag
        /// hanging off the top to the right.
        /// </summary>
        internal static readonly Shape Note = MakeNote();

        /// <summary>Opaque colours the notes cycle through: gold, pink, sky blue and mint.</summary>
        internal static readonly Color[] NoteColors =
        {
            new Color(1f, 0.82f, 0.3f), new Color(1f, 0.45f, 0.7f),
            new Color(0.45f, 0.75f, 1f), new Color(0.5f, 0.95f, 0.6f),
        };

        /// <summary>
        /// The profile of a sphere (taper 0) or an egg, as (radius, y) at t from 0 (the top pole)
        /// to 1 (the bottom one). Taper only narrows the upper half.
        /// </summary>
        private static Vector2 Egg(float t, float taper)
        {
            float phi = t * Mathf.PI, c = Mathf.Cos(phi);
            return new Vector2(0.5f * Mathf.Sin(phi) * (1f - taper * Mathf.Max(0f, c)), 0.5f * c);
        }

        /// <summary>
        /// Spins a profile around y: a pole vertex at each end and bands - 1 rings of sides
        /// vertices between them. The profile must start and end on the axis (radius 0).
        /// </summary>
        private static Shape Lathe(int sides, int bands, Func<float, Vector2> profile)
        {
            var k = new Kit();
            k.Vert(new Vector3(0f, profile(0f).y, 0f), Vector3.up);
            for (int i = 1; i < bands; i++)
            {
                float t = i / (float)bands;
                Vector2 p = profile(t);
                // The slope comes from a small step either side, so the normal of a ring is right
                // for any profile, kinks included: there it lands between the two sides.
                Vector2 hi = profile(t - 0.001f), lo = profile(t + 0.001f);
                // Walking down the profile, outward is the step turned a quarter: (-dy, dr).
                float nr = hi.y - lo.y, ny = lo.x - hi.x, len = Mathf.Sqrt(nr * nr + ny * ny);
                nr /= len; ny /= len;
                for (int s = 0; s < sides; s++)
                {
                    float a = s * 2f * Mathf.PI / sides, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                    k.Vert(new Vector3(cos * p.x, p.y, sin * p.x), new Vector3(cos * nr, ny, sin * nr));
                }
            }
            int bottom = k.Vert(new Vector3(0f, profile(1f).y, 0f), Vector3.down);
            // Ring i (1 to bands - 1), side s, wrapping round.
            int R(int i, int s) => 1 + (i - 1) * sides + s % sides;
            for (int s = 0; s < sides; s++)
            {
                k.Smooth(0, R(1, s), R(1, s + 1));
                for (int i = 1; i < bands - 1; i++)
                {
                    k.Smooth(R(i, s), R(i, s + 1), R(i + 1, s + 1));
                    k.Smooth(R(i, s), R(i + 1, s + 1), R(i + 1, s));
                }
                k.Smooth(bottom, R(bands - 1, s), R(bands - 1, s + 1));
            }
            return k.Done();
        }

        /// <summary>Gives every triangle its own corners, with the face's normal.</summary>
        private static Shape Flat(Shape s)
        {
            var k = new Kit();
            for (int i = 0; i < s.T.Length; i += 3)
            {
                Vector3 a = s.V[s.T[i]], b = s.V[s.T[i + 1]], c = s.V[s.T[i + 2]];
                // The lathe already winds outward, so the cross product is the outward normal.
                Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                k.Face(n, k.Vert(a, n), k.Vert(b, n), k.Vert(c, n));
            }
            return k.Done();
        }

        private static Shape MakeCylinder(int sides)
        {
            var k = new Kit();
            for (int s = 0; s < sides; s++)
            {
                var dir = Around(s, sides);
                k.Vert(dir * 0.5f + new Vector3(0f, 0.5f, 0f), dir);
                k.Vert(dir * 0.5f - new Vector3(0f, 0.5f, 0f), dir);
            }
            for (int s = 0; s < sides; s++)
            {
                // Vertex 2s is the top of side s and 2s + 1 its bottom.
                int a = 2 * s, b = 2 * ((s + 1) % sides);
                k.Smooth(a, b, b + 1);
                k.Smooth(a, b + 1, a + 1);
            }
            Cap(k, sides, 0.5f);
            Cap(k, sides, -0.5f);
            return k.Done();
        }

        private static Shape MakeCone(int sides)
        {
            var k = new Kit();
            // The slant runs from radius 0.5 at the base to 0 one unit higher, so its outward
            // normal is (1, 0.5) in the (radius, y) plane, normalised.
            const float up = 0.5f;
            for (int s = 0; s < sides; s++)
            {
                var dir = Around(s, sides);
                k.Vert(dir * 0.5f - new Vector3(0f, 0.5f, 0f), (dir + new Vector3(0f, up, 0f)).normalized);
            }
            for (int s = 0; s < sides; s++)
            {
                // One apex vertex per side, with that side's middle normal, so the tip shades
                // like the slope below it instead of one averaged spike.
                var mid = Around(s + 0.5f, sides);
                int tip = k.Vert(new Vector3(0f, 0.5f, 0f), (mid + new Vector3(0f, up, 0f)).normalized);
                k.Smooth(s, (s + 1) % sides, tip);
            }
            Cap(k, sides, -0.5f);
            return k.Done();
        }

        /// <summary>A flat round end of radius 0.5 at height y, facing up or down with y's sign.</summary>
        private static void Cap(Kit k, int sides, float y)
        {
            var n = y > 0f ? Vector3.up : Vector3.down;
            int c = k.Vert(new Vector3(0f, y, 0f), n);
            for (int s = 0; s < sides; s++) k.Vert(Around(s, sides) * 0.5f + new Vector3(0f, y, 0f), n);
            for (int s = 0; s < sides; s++) k.Face(n, c, c + 1 + s, c + 1 + (s + 1) % sides);
        }

        /// <summary>Unit direction in the xz plane at step s of sides.</summary>
        private static Vector3 Around(float s, int sides)
        {
            float a = s * 2f * Mathf.PI / sides;
            return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        }

        private static Shape MakeStar()
        {
            var outline = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                // Points at 90°, 162° ... and notches halfway between, at 0.4 of the radius.
                float a = (90f + i * 36f) * Mathf.Deg2Rad, r = i % 2 == 0 ? 0.5f : 0.2f;
                outline[i] = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
            var k = new Kit();
            Slab(k, outline, 0.1f, Vector3.right, Vector3.up, new Vector3(0f, 0f, -1f));
            return k.Done();
        }

        private static Shape MakeNote()
        {
            // Drawn as seen from the front of the shelf, looking along +x: u is to the right,
            // which is -z, and v is up. It spans u -0.30 to 0.29 and v -0.49 to 0.5.
            var right = new Vector3(0f, 0f, -1f);
            var front = new Vector3(-1f, 0f, 0f);
            var head = new Vector2[12];
            for (int i = 0; i < 12; i++)
            {
                // An oval 0.38 by 0.26, tilted 20° so it rises to the right.
                float a = i * 2f * Mathf.PI / 12f, x = Mathf.Cos(a) * 0.19f, y = Mathf.Sin(a) * 0.13f;
                float c = Mathf.Cos(20f * Mathf.Deg2Rad), s = Mathf.Sin(20f * Mathf.Deg2Rad);
                head[i] = new Vector2(-0.12f + x * c - y * s, -0.35f + x * s + y * c);
            }
            var stem = new[] { new Vector2(0.01f, -0.36f), new Vector2(0.065f, -0.36f),
                               new Vector2(0.065f, 0.5f), new Vector2(0.01f, 0.5f) };
            var flag = new[] { new Vector2(0.065f, 0.5f), new Vector2(0.27f, 0.25f),
                               new Vector2(0.29f, 0.06f), new Vector2(0.065f, 0.3f) };
            var k = new Kit();
            Slab(k, head, 0.06f, right, Vector3.up, front);
            Slab(k, stem, 0.06f, right, Vector3.up, front);
            Slab(k, flag, 0.06f, right, Vector3.up, front);
            return k.Done();
        }

        /// <summary>
        /// Extrudes an outline drawn in (u, v) = right and up into a slab of the given thickness,
        /// centred on the plane: a front face looking along front, a back face and a wall along
        /// every edge. The faces are fanned from the outline's average point, so the outline must
        /// be convex or a star around that point.
        /// </summary>
        private static void Slab(Kit k, Vector2[] outline, float thick, Vector3 right, Vector3 up, Vector3 front)
        {
            int m = outline.Length;
            var pts = new Vector3[m];
            var mid = new Vector3();
            for (int i = 0; i < m; i++)
            {
                pts[i] = right * outline[i].x + up * outline[i].y;
                mid += pts[i] / m;
            }
            var half = front * (thick * 0.5f);
            for (int side = 1; side >= -1; side -= 2)
            {
                var n = front * side;
                int c = k.Vert(mid + half * side, n);
                for (int i = 0; i < m; i++) k.Vert(pts[i] + half * side, n);
                for (int i = 0; i < m; i++) k.Face(n, c, c + 1 + i, c + 1 + (i + 1) % m);
            }
            for (int i = 0; i < m; i++)
            {
                Vector3 a = pts[i], b = pts[(i + 1) % m];
                // Of the edge's two normals in the plane, outward is the one turned away from the
                // middle: the middle sees every edge from inside.
                var n = Vector3.Cross(b - a, front).normalized;
                if (Vector3.Dot(n, (a + b) * 0.5f - mid) < 0f) n = -n;
                int w = k.Vert(a + half, n);
                k.Vert(b + half, n); k.Vert(b - half, n); k.Vert(a - half, n);
                k.Face(n, w, w + 1, w + 2);
                k.Face(n, w, w + 2, w + 3);
            }
        }

        /// <summary>Growing lists for one shape, and the one place triangles are wound.</summary>
        private sealed class Kit
        {
            private readonly List<Vector3> _v = new List<Vector3>(), _n = new List<Vector3>();
            private readonly List<int> _t = new List<int>();

            internal int Vert(Vector3 p, Vector3 n) { _v.Add(p); _n.Add(n); return _v.Count - 1; }

            /// <summary>
            /// Adds a triangle turned to face out: when Cross(b - a, c - a) points against out, b
            /// and c are swapped. Callers can list corners in either order.
            /// </summary>
            internal void Face(Vector3 outward, int a, int b, int c)
            {
                if (Vector3.Dot(Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]), outward) < 0f) { int s = b; b = c; c = s; }
                _t.Add(a); _t.Add(b); _t.Add(c);
            }

            /// <summary>A triangle of a smooth surface, facing the way its corners' normals do.</summary>
            internal void Smooth(int a, int b, int c) { Face(_n[a] + _n[b] + _n[c], a, b, c); }

            internal Shape Done() { return new Shape { V = _v.ToArray(), N = _n.ToArray(), T = _t.ToArray() }; }
        }
    }
}

/*
 * Builds spring-themed shop props by calling primitive shape methods on a Baker, each at an offset
 * from an anchor point `at` that sits on the floor of the prop. Composite props call smaller ones:
 * EggBasket calls PaintedEgg, LotusPond calls Lotus twice, and Beehive calls Bee. Parts that must
 * hover go to the Baker's Floating member, while singing birds append a Vector4 to the Baker's
 * Notes list. Faces, beaks, eyes and entrances sit on local -x, so that side is the front, and
 * props that take a yaw rotate the whole frame by it. Props that take a System.Random pass it down
 * in a fixed order, so the same sequence of draws always gives the same layout.
 */
using UnityEngine;

namespace ExtraShopItems
{
    internal static partial class Themes
    {
        // A rough cross of stone — burial marker.
        static void CrossStone(Baker b, Vector3 at)
        {
            Color stone = C(0.45f, 0.47f, 0.5f), slab = C(0.22f, 0.23f, 0.25f);
            // Cyl and Box calls take a centre point, so each part's centre sits at half its
            // height: the slab spans 0 to 0.04, and the upright (centre 0.19, height 0.30) spans
            // 0.04 to 0.34.
            b.Box(Layer.Solid, slab, at + new Vector3(0, 0.02f, 0), new Vector3(0.12f, 0.04f, 0.18f));
            b.Box(Layer.Solid, stone, at + new Vector3(0, 0.19f, 0), new Vector3(0.05f, 0.30f, 0.06f));
            // The crossbar is centred at 0.25 and is 0.2 long along z, so it crosses the upright
            // about two thirds of the way up.
            b.Box(Layer.Solid, stone, at + new Vector3(0, 0.25f, 0), new Vector3(0.05f, 0.055f, 0.2f));
            // The small green ellipsoid sits at the foot of the stone, on its front (-x) corner.
            b.Ball(Layer.Solid, C(0.25f, 0.45f, 0.2f), at + new Vector3(-0.02f, 0.05f, -0.05f), new Vector3(0.05f, 0.03f, 0.06f), Quaternion.identity);
        }

        // Jewelled egg on a little golden stand — bigger and fancier than the chocolate ones.
        static void FancyEgg(Baker b, Vector3 at, System.Random r)
        {
            // The stand is built bottom up: a disc at 0 to 0.03, a cone centred at 0.07, and a
            // thin cup disc at 0.11 for the egg to rest on.
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.015f, 0), 0.18f, 0.03f);
            b.Cone(Layer.Shiny, Gold, at + new Vector3(0, 0.07f, 0), 0.1f, 0.08f);
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.11f, 0), 0.12f, 0.015f);

            // Golden bands wrapped around the shell at three heights, with gems
            // and beads riding on the surface between them.
            Vector3 center = at + new Vector3(0, 0.296f, 0);
            Quaternion up = Quaternion.identity;
            b.Add(MeshKit.EggShape, Layer.Solid, C(0.35f, 0.4f, 0.85f), center, up, new Vector3(0.3f, 0.39f, 0.3f));
            foreach (float h in new[] { 0.28f, 0.5f, 0.72f })
            {
                // ShellWidth gives the shell width at height fraction h, and the 1.035 factor
                // makes each band 3.5% wider so it stands proud of the shell.
                float width = ShellWidth(0.3f, h) * 1.035f;
                // Only the y of Shell is used here, to lift each band to the height that matches
                // its fraction h.
                b.Add(MeshKit.Cylinder, Layer.Shiny, Gold, center + new Vector3(0, Shell(0.3f, h, 0, 0).y, 0),
                    up, new Vector3(width, 0.012f, width));
            }
            Color[] gemCols = { C(1f, 0.2f, 0.35f), C(0.3f, 1f, 0.5f), C(0.95f, 0.95f, 1f) };
            for (int i = 0; i < 10; i++)
            {
                // Ten gems are spaced 2π/10 ≈ 0.628 rad apart around the middle band (h 0.5).
                float a = i * Mathf.PI * 2 / 10;
                // Gem colours cycle through the three entries by i % 3, and the phase i * 0.17
                // staggers the twinkle so neighbouring gems don't flash together.
                b.Light(center + Shell(0.3f, 0.5f, a, 0.04f), 0.022f, gemCols[i % gemCols.Length], Blinky.Twinkle, 0, i * 0.17f, 1f, 0f);
                // The 0.31 rad shift is about half the 0.628 rad gem spacing, so the beads at h
                // 0.39 and 0.61 sit midway between the gems, in the gaps above and below.
                b.Ball(Layer.Shiny, Gold, center + Shell(0.3f, 0.39f, a + 0.31f, 0.02f), 0.016f);
                b.Ball(Layer.Shiny, Gold, center + Shell(0.3f, 0.61f, a + 0.31f, 0.02f), 0.016f);
            }
            b.Ball(Layer.Shiny, Gold, center + new Vector3(0, 0.198f, 0), 0.04f); // nib
        }

        // Woven basket heaped with eggs.
        static void EggBasket(Baker b, Vector3 at, System.Random r)
        {
            Color straw = C(0.6f, 0.42f, 0.22f), weave = C(0.48f, 0.32f, 0.16f), grass = C(0.45f, 0.85f, 0.35f);
            // The basket body is centred at 0.065 with height 0.13, so its rim is at 0.13.
            b.Cyl(Layer.Solid, straw, at + new Vector3(0, 0.065f, 0), 0.27f, 0.13f);
            for (int i = 0; i < 4; i++)
                b.Cyl(Layer.Solid, weave, at + new Vector3(0, 0.02f + i * 0.033f, 0), 0.275f, 0.012f);
            // A flattened ellipsoid in grass green caps the open top at rim height, 0.13.
            b.Ball(Layer.Solid, grass, at + new Vector3(0, 0.13f, 0), new Vector3(0.25f, 0.05f, 0.25f), Quaternion.identity);
            for (int i = 0; i <= 10; i++)
            {
                // Eleven dots trace a half circle from a = 0 to π: y runs from 0.13 up to 0.33 and
                // back down, while z swings from +0.125 to -0.125, drawing the arched handle.
                float a = Mathf.PI * i / 10;
                b.Add(MeshKit.Dot, Layer.Solid, straw, at + new Vector3(0, 0.13f + Mathf.Sin(a) * 0.2f, Mathf.Cos(a) * 0.125f), Quaternion.identity, Vector3.one * 0.025f);
            }
            Vector3[] spots = { new Vector3(-0.05f, 0.17f, 0.06f), new Vector3(-0.06f, 0.17f, -0.05f), new Vector3(0.04f, 0.18f, 0.07f), new Vector3(0.05f, 0.18f, -0.06f), new Vector3(0, 0.2f, 0) };
            foreach (Vector3 s in spots)
                PaintedEgg(b, at + s, 0.09f, Quaternion.Euler(Rn(r, -20f, 20f), Rn(r, 0, 180), Rn(r, -20f, 20f)), r);
        }

        // Balloons: round or egg-shaped, string up to where they're tied.
        static void Balloon(Baker b, Vector3 at, Color col, bool egg, float height)
        {
            // `centre` is the centre of the balloon body, set `height` above the anchor.
            Vector3 centre = at + new Vector3(0, height, 0);
            if (egg) b.Add(MeshKit.EggShape, Layer.Shiny, col, centre, Quaternion.identity, new Vector3(0.15f, 0.2f, 0.15f));
            else b.Ball(Layer.Shiny, col, centre, new Vector3(0.17f, 0.2f, 0.17f), Quaternion.identity);
            // The small cone is flipped 180° and placed 0.105 below the centre, so it hangs under
            // the body.
            b.Cone(Layer.Shiny, col, centre + new Vector3(0, -0.105f, 0), 0.03f, 0.025f, Quaternion.Euler(180, 0, 0));
            // The string is height - 0.12 long and centred at half that length, so it runs from
            // the anchor up to 0.12 below the balloon centre. For example, height 0.6 gives a 0.48
            // string centred at 0.24.
            b.Cyl(Layer.Solid, C(0.9f, 0.9f, 0.9f), at + new Vector3(0, (height - 0.12f) * 0.5f, 0), 0.004f, height - 0.12f);
            // A small glowing ellipsoid high on the front-left of the balloon.
            b.Ball(Layer.Glow, White, centre + new Vector3(-0.06f, 0.04f, 0.03f), new Vector3(0.012f, 0.04f, 0.025f), Quaternion.Euler(-20, 0, 0));
        }

        /// <summary>
        /// Draws a tulip whose stem is `height` tall, with petals and blossom scaled by k.
        /// </summary>
        static void Tulip(Baker b, Vector3 at, float height, Color petal, float k = 1f)
        {
            // Stem width grows with the square root of k while the petals grow linearly, so at k =
            // 4 the petals are four times larger but the stem is only twice as wide.
            b.Cyl(Layer.Solid, Leaf, at + new Vector3(0, height * 0.5f, 0), 0.012f * Mathf.Sqrt(k), height);
            b.Ball(Layer.Solid, C(0.3f, 0.65f, 0.28f), at + new Vector3(0, height * 0.3f, 0.02f * k), new Vector3(0.025f, 0.12f, 0.035f) * k, Quaternion.Euler(18, 0, 0));
            Vector3 blossom = at + new Vector3(0, height + 0.03f * k, 0);
            for (int i = 0; i < 3; i++)
            {
                // The 10° tilt about z is applied in the petal's own frame before the yaw, so each
                // of the three petals leans outward along its own direction, 120° apart.
                Quaternion q = Quaternion.Euler(0, i * 120, 0) * Quaternion.Euler(0, 0, 10);
                b.Ball(Layer.Solid, petal, blossom + q * new Vector3(0.012f * k, 0, 0), new Vector3(0.035f, 0.07f, 0.03f) * k, q);
            }
            // A central blossom ball in a colour made from the petal colour fills the middle of
            // the three petals.
            b.Ball(Layer.Solid, ShelfFrame.Darker(petal, 0.85f), blossom, new Vector3(0.04f, 0.06f, 0.04f) * k, Quaternion.identity);
        }

        // Sunflower: the stem bows forward under the flower's weight and the
        // big head half-faces the shop floor, like in the real one.
        static void Sunflower(Baker b, Vector3 at, float height, float d)
        {
            Color stem = C(0.3f, 0.6f, 0.22f), disc = C(0.36f, 0.2f, 0.08f);
            Color yellow = C(1f, 0.8f, 0.1f), orange = C(1f, 0.68f, 0.05f);
            b.Cyl(Layer.Solid, stem, at + new Vector3(0, height * 0.5f, 0), 0.02f, height);
            for (int s = -1; s <= 1; s += 2)
                b.Ball(Layer.Solid, Leaf, at + new Vector3(-0.01f, height * (s > 0 ? 0.38f : 0.58f), s * 0.05f), new Vector3(0.06f, 0.012f, 0.1f), Quaternion.Euler(s * -25f, 0, 0));

            // Every part of the head is placed in the frame of this 70° rotation about z, so the
            // disc, its backing and the petals all tilt together.
            Quaternion lean = Quaternion.Euler(0, 0, 70); // bow forward, fairly flat
            Vector3 face = at + new Vector3(0, height, 0);
            // r0 and span scale with the diameter d. For d = 0.5, r0 = 0.11 and span = 0.14.
            float r0 = d * 0.22f, span = d * 0.28f;
            // A slightly wider green disc (2.2·r0) is pushed 0.012 down along the leaned axis so
            // it sits behind the brown disc.
            b.Add(MeshKit.Cylinder, Layer.Solid, stem, face + lean * new Vector3(0, -0.012f, 0), lean, new Vector3(r0 * 2.2f, 0.012f, r0 * 2.2f));
            b.Add(MeshKit.Cylinder, Layer.Solid, disc, face, lean, new Vector3(r0 * 2f, 0.03f, r0 * 2f));
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2 / 16;
                // Each petal turns to its angle a within the leaned plane, and even and odd petals
                // get different twists (+8° or -4°), so the two petal colours also differ in
                // angle.
                Quaternion q = lean * Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0) * Quaternion.Euler(0, 0, i % 2 == 0 ? 8 : -4);
                Vector3 outward = lean * new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Petal centres sit at r0 + 0.45·span from the face. With d = 0.5 that is 0.11 +
                // 0.063 = 0.173, for a petal 0.14 long.
                b.Add(MeshKit.Dot, Layer.Solid, i % 2 == 0 ? yellow : orange, face + outward * (r0 + span * 0.45f), q, new Vector3(span, 0.012f, d * 0.12f));
            }
        }

        // Single tall flower: a ring of petals around a round heart, tipped forward.
        static void BigFlower(Baker b, Vector3 at, float height, float d, Color petal, Color heart)
        {
            b.Cyl(Layer.Solid, Leaf, at + new Vector3(0, height * 0.5f, 0), 0.013f, height);
            b.Ball(Layer.Solid, C(0.3f, 0.65f, 0.28f), at + new Vector3(-0.005f, height * 0.42f, 0.035f), new Vector3(0.03f, 0.012f, 0.07f), Quaternion.Euler(-20f, 0f, 0f));

            // The head tips 60° about z, a little less than the sunflower's 70°.
            Quaternion lean = Quaternion.Euler(0, 0, 60);
            Vector3 face = at + new Vector3(0, height, 0);
            // For d = 0.4, r0 = 0.064 and span = 0.136, so the ten petal centres sit 0.064 + 0.057
            // = 0.121 from the face centre.
            float r0 = d * 0.16f, span = d * 0.34f;
            b.Add(MeshKit.Ball, Layer.Solid, heart, face + lean * new Vector3(0, 0.006f, 0), lean, new Vector3(r0 * 2, 0.03f, r0 * 2));
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2 / 10;
                Quaternion q = lean * Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0);
                Vector3 outward = lean * new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                b.Add(MeshKit.Dot, Layer.Solid, petal, face + outward * (r0 + span * 0.42f), q, new Vector3(span, 0.01f, d * 0.15f));
            }
        }

        // A water lily: an optional pad, a wide ring of pale petals and a cup of
        // steeper ones around a yellow boss. Reads as pink on green.
        static void Lotus(Baker b, Vector3 at, Color petal, float k, bool pad = true)
        {
            // The pad is optional. LotusPond passes false for the flower on the stalk, which
            // stands above the water with no pad under it.
            if (pad) b.Cyl(Layer.Solid, C(0.25f, 0.6f, 0.3f), at + new Vector3(0, 0.003f, 0), 0.18f * k, 0.006f);
            // The outer ring uses the petal colour blended 45% toward white, so it is paler than
            // the inner cup.
            Color ring = Color.Lerp(petal, White, 0.45f);
            for (int i = 0; i < 8; i++)
            {
                // There are eight outer petals, 45° apart, each leaning 30° from flat and 0.02k
                // above the anchor.
                Quaternion q = Yaw(i * 45f) * Quaternion.Euler(0, 0, 30);
                b.Ball(Layer.Solid, ring, at + q * new Vector3(0.04f * k, 0, 0) + new Vector3(0, 0.02f * k, 0), new Vector3(0.075f, 0.014f, 0.04f) * k, q);
            }
            for (int i = 0; i < 6; i++)
            {
                // The six inner petals are offset 30° in yaw, so they fall between the outer ones.
                // They lean 62°, which makes a steeper cup, and sit higher at 0.045k.
                Quaternion q = Yaw(i * 60 + 30) * Quaternion.Euler(0, 0, 62);
                b.Ball(Layer.Solid, petal, at + q * new Vector3(0.025f * k, 0, 0) + new Vector3(0, 0.045f * k, 0), new Vector3(0.06f, 0.012f, 0.034f) * k, q);
            }
            // The yellow boss is centred at 0.05k, inside the inner cup.
            b.Cyl(Layer.Solid, C(1f, 0.82f, 0.25f), at + new Vector3(0, 0.05f * k, 0), 0.032f * k, 0.02f * k);
        }

        // A small pond: an oval of water in a stone lip, floating pads, a stalk
        // of lotus up in the middle, two buds off to the side and a frog.
        static void LotusPond(Baker b, Vector3 at, System.Random r)
        {
            Color stone = C(0.66f, 0.64f, 0.6f), water = C(0.32f, 0.62f, 0.9f), pad = C(0.25f, 0.6f, 0.3f);
            Color stem = C(0.3f, 0.6f, 0.25f), rose = C(1f, 0.45f, 0.7f), frogG = C(0.35f, 0.75f, 0.25f), frogBelly = C(0.85f, 0.95f, 0.6f);
            Quaternion up = Quaternion.identity;
            // The basin is stacked up from the floor: a stone body from 0 to 0.09, a wider, darker
            // lip at 0.09, and a thin water disc at 0.1. The water is narrower than the lip so a
            // stone rim shows around it.
            b.Add(MeshKit.Cylinder, Layer.Solid, stone, at + new Vector3(0, 0.045f, 0), up, new Vector3(0.3f, 0.09f, 0.62f));
            b.Add(MeshKit.Cylinder, Layer.Solid, ShelfFrame.Darker(stone, 0.9f), at + new Vector3(0, 0.09f, 0), up, new Vector3(0.32f, 0.02f, 0.66f));
            b.Add(MeshKit.Cylinder, Layer.Shiny, water, at + new Vector3(0, 0.1f, 0), up, new Vector3(0.26f, 0.006f, 0.56f));
            // The water disc is centred at 0.1 and 0.006 thick, so its top is at 0.103. At 0.104,
            // pads and other parts placed at w sit just above the water rather than inside it.
            float w = 0.104f; // water surface height

            // Small pads float on the water.
            foreach (Vector3 rp in new[] { new Vector3(0.04f, 0f, 0.12f), new Vector3(-0.05f, 0f, -0.1f), new Vector3(0.05f, 0f, -0.2f), new Vector3(-0.03f, 0f, 0.2f) })
                b.Cyl(Layer.Solid, pad, at + rp + new Vector3(0, w, 0), Rn(r, 0.08f, 0.1f), 0.005f);

            // Rose lotus: stalk, petals, yellow cup middle.
            Vector3 rose0 = at + new Vector3(0, w, -0.04f);
            // The stalk runs from the water up to 0.16 above it, and the lotus is placed at 0.13,
            // so the top of the stalk ends inside the flower.
            b.Cyl(Layer.Solid, stem, rose0 + new Vector3(0, 0.08f, 0), 0.012f, 0.16f);
            Lotus(b, rose0 + new Vector3(0, 0.13f, 0), rose, 1.1f, false);

            // Two closed buds on stalks off to the sides.
            foreach (float[] p in new[] { new float[] { 0.04f, 0.1f, 0.26f }, new float[] { 0.03f, -0.17f, 0.2f } })
            {
                // Each array holds x, z and the stalk height. The bud's centre sits 0.035 above
                // its stalk top.
                Vector3 wp = at + new Vector3(p[0], w, p[1]);
                b.Cyl(Layer.Solid, stem, wp + new Vector3(0, p[2] * 0.5f, 0), 0.01f, p[2]);
                b.Add(MeshKit.EggShape, Layer.Solid, rose, wp + new Vector3(0, p[2] + 0.035f, 0), up, new Vector3(0.05f, 0.07f, 0.05f));
            }

            // Large pad behind, and a frog sitting on the near pad.
            Lotus(b, at + new Vector3(-0.04f, w, 0.15f), C(0.97f, 0.88f, 1f), 0.7f);
            Vector3 frog = at + new Vector3(-0.08f, w + 0.005f, 0.02f);
            // The frog's own pad is centred 0.003 below the frog's base point, so the frog body
            // rests on it.
            b.Cyl(Layer.Solid, pad, frog + new Vector3(0.01f, -0.003f, 0), 0.09f, 0.005f);
            b.Ball(Layer.Solid, frogG, frog + new Vector3(0, 0.025f, 0), new Vector3(0.07f, 0.045f, 0.065f), Quaternion.identity);
            b.Ball(Layer.Solid, frogBelly, frog + new Vector3(-0.022f, 0.02f, 0), new Vector3(0.035f, 0.03f, 0.05f), Quaternion.identity);
            for (int s = -1; s <= 1; s += 2)
            {
                b.Ball(Layer.Solid, frogG, frog + new Vector3(-0.012f, 0.052f, s * 0.018f), 0.025f);
                // The pupils sit further toward -x than the eyeballs, so the frog faces -x like
                // the other props.
                b.Ball(Layer.Solid, Black, frog + new Vector3(-0.024f, 0.056f, s * 0.018f), 0.011f);
                b.Ball(Layer.Solid, frogG, frog + new Vector3(0.01f, 0.008f, s * 0.035f), new Vector3(0.05f, 0.015f, 0.02f), Quaternion.identity);
            }

            // Bullrushes standing tall.
            float[] zs = { -0.26f, -0.2f, 0.21f, 0.27f };
            for (int i = 0; i < zs.Length; i++)
            {
                // Stalk heights alternate 0.3 and 0.4 by index parity, plus the Rn term, so
                // neighbouring rushes differ.
                float h = 0.3f + (i % 2) * 0.1f + Rn(r, 0, 0.05f);
                // The rushes stand at 0.09, the top of the stone body, in a row at x 0.09.
                Vector3 base_ = at + new Vector3(0.09f, 0.09f, zs[i]);
                b.Cyl(Layer.Solid, Leaf, base_ + new Vector3(0, h * 0.5f, 0), 0.01f, h);
                // The brown head is centred 0.03 below the stalk top and is 0.07 long, so it
                // reaches 0.005 past the top of the stalk.
                b.Cyl(Layer.Solid, C(0.45f, 0.28f, 0.12f), base_ + new Vector3(0, h - 0.03f, 0), 0.024f, 0.07f);
            }
            for (int i = 0; i < 6; i++)
            {
                float a = Rn(r, 0, 6.283f), d = Rn(r, 0.3f, 0.9f);
                // Sparkles scatter over an ellipse: x is scaled by 0.1 and z by 0.24, which
                // follows the basin's long z axis (0.26 by 0.56). d, from 0.3 to 0.9, keeps them
                // away from both the centre and the edge.
                b.Light(at + new Vector3(Mathf.Cos(a) * d * 0.1f, w + 0.004f, Mathf.Sin(a) * d * 0.24f), 0.016f, White, Blinky.Twinkle, 0, i * 0.17f, 1f, 0f);
            }
        }

        // Plump little songbird facing yaw.
        static void Bird(Baker b, Vector3 at, Color body, Color belly, float yaw, float sing)
        {
            Quaternion q = Yaw(yaw);
            // Wings and the tail block use a shade made from the body colour.
            Color wing = ShelfFrame.Darker(body, 0.78f);
            // The body tips -12° about z before the yaw is applied, and the head and beak sit on
            // local -x, so yaw 0 faces -x.
            b.Ball(Layer.Solid, body, at + q * new Vector3(0.01f, 0.045f, 0), new Vector3(0.11f, 0.075f, 0.07f), q * Quaternion.Euler(0f, 0f, -12f));
            b.Ball(Layer.Solid, belly, at + q * new Vector3(-0.025f, 0.036f, 0), new Vector3(0.06f, 0.055f, 0.056f), q);
            Vector3 head = at + q * new Vector3(-0.04f, 0.095f, 0);
            b.Ball(Layer.Solid, body, head, 0.06f);
            b.Cone(Layer.Solid, C(1f, 0.7f, 0.2f), head + q * new Vector3(-0.038f, -0.004f, 0), 0.018f, 0.03f, q * Quaternion.Euler(0f, 0f, 90f));
            b.Box(Layer.Solid, wing, at + q * new Vector3(0.07f, 0.065f, 0), new Vector3(0.06f, 0.012f, 0.04f), q * Quaternion.Euler(0f, 0f, 25f));
            for (int s = -1; s <= 1; s += 2)
            {
                b.Ball(Layer.Solid, Black, head + q * new Vector3(-0.022f, 0.012f, s * 0.022f), 0.012f);
                b.Ball(Layer.Solid, wing, at + q * new Vector3(0.015f, 0.05f, s * 0.033f), new Vector3(0.07f, 0.04f, 0.012f), q);
                b.Cyl(Layer.Solid, C(0.9f, 0.6f, 0.2f), at + q * new Vector3(-0.005f, 0.006f, s * 0.014f), 0.006f, 0.014f);
            }
            // A negative sing means a silent bird. Otherwise the note's position is set just in
            // front of and above the head, and sing is stored as the fourth component.
            if (sing >= 0f)
            {
                Vector3 mouth = head + q * new Vector3(-0.06f, 0.02f, 0);
                b.Notes.Add(new Vector4(mouth.x, mouth.y, mouth.z, sing));
            }
        }

        // Bird in flight on the floating layer: wings raised on both sides, tail out behind.
        static void FlyingBird(Baker main, Vector3 at, Color body, Color belly, float yaw, float sing)
        {
            // All geometry goes to the floating Baker, but the note is added to main.Notes, so
            // every note lands on the same list whether the bird sits or flies.
            Baker b = main.Floating;
            Quaternion q = Yaw(yaw);
            Color wing = ShelfFrame.Darker(body, 0.8f);
            b.Ball(Layer.Solid, body, at, new Vector3(0.11f, 0.055f, 0.06f), q);
            b.Ball(Layer.Solid, belly, at + q * new Vector3(-0.015f, -0.012f, 0), new Vector3(0.07f, 0.035f, 0.05f), q);
            Vector3 head = at + q * new Vector3(-0.055f, 0.02f, 0);
            b.Ball(Layer.Solid, body, head, 0.05f);
            b.Cone(Layer.Solid, C(1f, 0.7f, 0.2f), head + q * new Vector3(-0.032f, -0.003f, 0), 0.015f, 0.026f, q * Quaternion.Euler(0f, 0f, 90f));
            b.Box(Layer.Solid, wing, at + q * new Vector3(0.065f, 0.005f, 0), new Vector3(0.05f, 0.01f, 0.04f), q * Quaternion.Euler(0f, 0f, 10f));
            for (int s = -1; s <= 1; s += 2)
            {
                // Each wing is rolled ±28° about local x, and its offset is also rotated by w, so
                // both wings rise outward and upward from the back.
                Quaternion w = q * Quaternion.Euler(-s * 28f, 0f, 0f);
                b.Ball(Layer.Solid, wing, at + q * new Vector3(0.005f, 0.012f, 0) + w * new Vector3(0, 0, s * 0.06f), new Vector3(0.06f, 0.01f, 0.1f), w);
                b.Ball(Layer.Solid, Black, head + q * new Vector3(-0.018f, 0.01f, s * 0.018f), 0.01f);
            }
            if (sing >= 0f)
            {
                Vector3 mouth = head + q * new Vector3(-0.05f, 0.02f, 0);
                main.Notes.Add(new Vector4(mouth.x, mouth.y, mouth.z, sing));
            }
        }

        // Fluffy cumulus of three overlapping puffs.
        static void Cloud(Baker b, Vector3 at, float w)
        {
            Color fluff = C(0.98f, 0.98f, 1f), shade = C(0.82f, 0.86f, 0.94f);
            // Every offset and size is multiplied by w, so w scales the whole cloud. The puffs run
            // along z and stay thin in x, making a flat cloud that faces ±x.
            b.Ball(Layer.Solid, shade, at + new Vector3(0, -0.02f * w, 0), new Vector3(0.08f, 0.06f, 0.3f) * w, Quaternion.identity);
            b.Ball(Layer.Solid, fluff, at + new Vector3(0, 0.01f * w, 0.09f * w), new Vector3(0.09f, 0.09f, 0.12f) * w, Quaternion.identity);
            b.Ball(Layer.Solid, fluff, at + new Vector3(-0.005f, 0.035f * w, 0), new Vector3(0.1f, 0.13f, 0.14f) * w, Quaternion.identity);
            b.Ball(Layer.Solid, fluff, at + new Vector3(0, 0.015f * w, -0.09f * w), new Vector3(0.09f, 0.1f, 0.12f) * w, Quaternion.identity);
        }

        // Sunshine: a disk with cone rays around its rim and a smiling face.
        static void Sun(Baker b, Vector3 c, float d)
        {
            Color gold = C(1f, 0.82f, 0.2f);
            // Rolling the disc 90° about z points its face along x, and the rays, features and
            // lights are all laid out in the y-z plane to match.
            b.Add(MeshKit.Cylinder, Layer.Glow, gold, c, Quaternion.Euler(0, 0, 90), new Vector3(d, 0.02f, d));
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2 / 10;
                Vector3 dir = new Vector3(0, Mathf.Sin(a), Mathf.Cos(a));
                // Each ray cone is turned so its up axis points along dir, away from the centre,
                // and sits at 0.68·d, near the rim of the disc.
                b.Add(MeshKit.Cone, Layer.Glow, C(1f, 0.65f, 0.15f), c + dir * (d * 0.68f), Quaternion.FromToRotation(Vector3.up, dir), new Vector3(d * 0.2f, d * 0.26f, 0.02f));
            }
            for (int s = -1; s <= 1; s += 2)
            {
                // The eyes (upper pair) and cheeks (lower pair) sit 0.012 toward -x, on the front
                // of the disc.
                b.Ball(Layer.Solid, C(0.35f, 0.2f, 0.05f), c + new Vector3(-0.012f, d * 0.1f, s * d * 0.16f), d * 0.09f);
                b.Ball(Layer.Solid, C(1f, 0.55f, 0.45f), c + new Vector3(-0.011f, -d * 0.06f, s * d * 0.26f), new Vector3(0.006f, d * 0.08f, d * 0.12f), Quaternion.identity);
            }
            for (int i = 0; i <= 6; i++)
            {
                // The negative sin puts angles between 0 and π below the centre, so the seven dots
                // curve down into a smile of radius 0.22·d, raised by 0.02·d.
                float a = Mathf.PI * (0.2f + 0.6f * i / 6);
                b.Ball(Layer.Solid, C(0.35f, 0.2f, 0.05f), c + new Vector3(-0.012f, -Mathf.Sin(a) * d * 0.22f + d * 0.02f, Mathf.Cos(a) * d * 0.22f), d * 0.05f);
            }
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2 / 16;
                // Sixteen rim bulbs at 0.95·d use the Chase mode. Each passes its index i, where
                // the other light calls in this document pass 0.
                b.Light(c + new Vector3(-0.012f, Mathf.Sin(a) * d * 0.95f, Mathf.Cos(a) * d * 0.95f), 0.018f, C(1f, 0.95f, 0.6f), Blinky.Chase, i, 0f, 1f, 4f);
            }
        }

        // Watering can: round body, angled spout with a rose, arched handle.
        static void WateringCan(Baker b, Vector3 at, Color col, float yaw)
        {
            Quaternion q = Yaw(yaw);
            Color dim = ShelfFrame.Darker(col, 0.8f);
            b.Cyl(Layer.Shiny, col, at + new Vector3(0, 0.075f, 0), 0.15f, 0.15f);
            b.Cyl(Layer.Shiny, dim, at + new Vector3(0, 0.152f, 0), 0.11f, 0.01f);
            // The spout direction (0, 0.75, 1) rises about 37° above horizontal (atan 0.75),
            // toward local +z, and is rotated by the yaw.
            Vector3 spoutDir = (q * new Vector3(0, 0.75f, 1)).normalized;
            Vector3 base_ = at + q * new Vector3(0, 0.04f, 0.06f);
            // The spout is 0.17 long and centred at 0.085 along the direction, so it starts at
            // base_. The rose cone at 0.18 is turned to face -spoutDir, so it is flipped end for
            // end against the spout.
            b.Add(MeshKit.Cylinder, Layer.Shiny, col, base_ + spoutDir * 0.085f, Quaternion.FromToRotation(Vector3.up, spoutDir), new Vector3(0.022f, 0.17f, 0.022f));
            b.Add(MeshKit.Cone, Layer.Shiny, dim, base_ + spoutDir * 0.18f, Quaternion.FromToRotation(Vector3.up, -spoutDir), new Vector3(0.05f, 0.035f, 0.05f));
            for (int i = 0; i <= 8; i++)
            {
                // Nine dots arc from z = 0.03 over a peak at y 0.21 to z = -0.07, in the can's
                // yawed frame.
                float a = Mathf.PI * i / 8;
                b.Add(MeshKit.Dot, Layer.Shiny, dim, at + q * new Vector3(0, 0.15f + Mathf.Sin(a) * 0.06f, -0.02f + Mathf.Cos(a) * 0.05f), Quaternion.identity, Vector3.one * 0.018f);
            }
        }

        // Log hive with four hovering bees.
        static void Beehive(Baker b, Vector3 at, System.Random r)
        {
            Color log = C(0.88f, 0.68f, 0.3f), logD = C(0.78f, 0.56f, 0.22f);
            b.Box(Layer.Solid, Wood, at + new Vector3(0, 0.015f, 0), new Vector3(0.26f, 0.03f, 0.26f));
            float[] logR = { 0.26f, 0.25f, 0.22f, 0.18f, 0.12f };
            for (int i = 0; i < logR.Length; i++)
                b.Cyl(Layer.Solid, (i % 2 == 0) ? log : logD, at + new Vector3(0, 0.03f + i * 0.05f + 0.027f, 0), logR[i], 0.055f);
            b.Ball(Layer.Solid, log, at + new Vector3(0, 0.28f, 0), new Vector3(0.1f, 0.07f, 0.1f), Quaternion.identity);
            // A dark patch sits on the -x face near the bottom, with a shiny amber drop just above
            // it.
            b.Ball(Layer.Solid, C(0.12f, 0.08f, 0.04f), at + new Vector3(-0.125f, 0.065f, 0), new Vector3(0.02f, 0.045f, 0.06f), Quaternion.identity);
            b.Ball(Layer.Shiny, C(1f, 0.7f, 0.1f), at + new Vector3(-0.115f, 0.12f, 0.06f), new Vector3(0.02f, 0.05f, 0.025f), Quaternion.identity);
            for (int i = 0; i < 4; i++)
            {
                float a = i * 1.7f + 0.4f; // spread them around the hive
                // Subtracting |cos a| keeps every bee on the -x side of the hive. Heights climb
                // 0.07 per bee, from 0.16 to 0.37. For i = 0, a = 0.4, so x = -0.1 - 0.921·0.08 ≈
                // -0.174 and z = 0.389·0.2 ≈ 0.078.
                Bee(b.Floating, at + new Vector3(-0.1f - Mathf.Abs(Mathf.Cos(a)) * 0.08f, 0.16f + i * 0.07f, Mathf.Sin(a) * 0.2f), Rn(r, -60f, 60f));
            }
        }

        /// <summary>
        /// Builds a small bee that faces -x before the yaw is applied. Beehive passes its Floating
        /// Baker so the bees hover.
        /// </summary>
        static void Bee(Baker b, Vector3 at, float yaw)
        {
            Quaternion q = Yaw(yaw);
            b.Ball(Layer.Solid, C(1f, 0.82f, 0.1f), at, new Vector3(0.045f, 0.03f, 0.03f), q);
            // Rolling the black cylinder 90° about z lines its axis up with the body's long x
            // axis, so it reads as a stripe band.
            b.Add(MeshKit.Cylinder, Layer.Solid, Black, at, q * Quaternion.Euler(0, 0, 90), new Vector3(0.031f, 0.009f, 0.031f));
            b.Add(MeshKit.Dot, Layer.Solid, Black, at + q * new Vector3(-0.024f, 0.002f, 0), q, Vector3.one * 0.022f);
            for (int s = -1; s <= 1; s += 2)
                b.Add(MeshKit.Dot, Layer.Solid, C(0.92f, 0.96f, 1f), at + q * new Vector3(0.004f, 0.016f, s * 0.014f), q * Quaternion.Euler(-s * 35f, 0, 0), new Vector3(0.026f, 0.004f, 0.03f));
        }
    }
}

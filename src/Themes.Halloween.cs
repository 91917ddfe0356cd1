/*
 * Dresses the showcase shelf for Halloween. Halloween asks the ShelfLook which decoration groups
 * are switched on, how many pieces each gets and which Variant to use, then places each piece by
 * calling the small builders below. The builders only add balls, boxes, cones, cylinders, lights
 * and ember points to the Baker they are given. Variant 0 picks the ghost, witch hats, floating
 * ghosts, and a gravestone with a skull; any other Variant picks a cauldron, stacked pumpkins,
 * black cats, and a cross stone with a second gravestone. One System.Random is passed down to the
 * builders that vary sizes, angles and sweets, and Web draws its strands through Strand.
 */
using UnityEngine;
using static ExtraShopItems.ShelfFrame;

namespace ExtraShopItems
{
    // Halloween dressing for the showcase shelf, built out of simple shapes and lights.
    internal static partial class Themes
    {
        // ── Halloween ─────────────────────────────────────────────────────────────────────
        private static void Halloween(Baker b, ShelfLook look, System.Random r)
        {
            // These three colours feed every Pumpkin call below, as its body, stem and face
            // colours in that order.
            var orange = C(0.95f, 0.45f, 0.05f);
            var vine = C(0.25f, 0.35f, 0.10f);
            var faceGlow = C(1f, 0.75f, 0.2f);

            // Each group is gated separately by look.On, so any subset of decorations can appear
            // and the rest of the method does not depend on which ones were skipped.
            if (look.On(ShelfTheme.Halloween, "Lights"))
            {
                LedString(b, new[] { C(1f, 0.5f, 0.05f), C(0.7f, 0.25f, 1f), C(0.4f, 1f, 0.2f) }, look, true);
            }

            // A ghost or a cauldron in the middle of the shelf.
            if (look.On(ShelfTheme.Halloween, "Ghost") && Fit(0f, 0.20f))
            {
                // The ghost goes to b.Floating rather than b, while the cauldron is built on b
                // itself at shelf height 3.
                if (look.Variant == 0) Ghost(b.Floating, new Vector3(X, 3.06f, 0f));
                else Cauldron(b, new Vector3(X, Stage, 0f));
            }

            // Pumpkins down the shelf; the first two are the big ones.
            if (look.On(ShelfTheme.Halloween, "Pumpkins"))
            {
                // Offsets come in mirrored pairs, so pumpkins fill both halves of the shelf evenly
                // as the count grows; the first pair is the big one.
                float[] zs = { 1.7f, -1.7f, 2.85f, -2.85f, 0.95f, -0.95f, 2.3f, -2.3f };
                // The count is capped at the eight listed positions, whatever look.Count returns.
                int n = Mathf.Min(zs.Length, look.Count(4));
                for (int i = 0; i < n; i++)
                {
                    // Only the first two pumpkins get the fixed 0.36 size; the rest are sized by
                    // Rn within 0.22 to 0.30.
                    float d = i < 2 ? 0.36f : Rn(r, 0.22f, 0.30f);
                    float yaw = Rn(r, -25f, 25f);
                    // For the big pair the sign of the offset is kept and its size is floored at
                    // 0.45. For example, -1.7 becomes -max(Z(1.7), 0.45), so neither big pumpkin
                    // can land closer than 0.45 to the middle.
                    float z = i < 2 ? Mathf.Sign(zs[i]) * Mathf.Max(Z(Mathf.Abs(zs[i])), 0.45f) : Z(zs[i]);
                    // A pumpkin that fails Fit is skipped together with its hat or topper, because
                    // of the continue.
                    if (!Fit(z, d * 0.42f)) continue;
                    Pumpkin(b, new Vector3(X, Stage, z), d, orange, vine, faceGlow, yaw);

                    // The big ones wear a witch's hat, or carry a smaller, darker pumpkin on top.
                    if (i < 2 && look.Variant == 0)
                    {
                        // The hat sits at d * 0.74 above the shelf, near the top of the body. For
                        // d = 0.36 that is y = 3.2664, and the brim scales with d.
                        WitchHat(b, new Vector3(X, Stage + d * 0.74f, z), d);
                    }
                    else if (i < 2)
                    {
                        // The topper is half size and slightly darker. Its yaw is mirrored so it
                        // does not face the same way as the pumpkin under it. For d = 0.36 it has
                        // size 0.18 and sits at y = 3.2592.
                        Pumpkin(b, new Vector3(X, Stage + d * 0.72f, z), d * 0.5f,
                            Darker(orange, 0.92f), vine, faceGlow, -yaw);
                    }
                }
            }

            // Candles with flickering flames and embers.
            if (look.On(ShelfTheme.Halloween, "Candles"))
            {
                // Six slots in mirrored pairs, closer to the middle than the pumpkin slots.
                float[] zs = { 0.45f, -0.45f, 1.25f, -1.25f, 2.05f, -2.05f };
                int n = Mathf.Min(zs.Length, look.Count(4));
                for (int i = 0; i < n; i++)
                {
                    // h is the wax height; every later offset in the loop is a fraction or an
                    // extension of it, so flame and drip follow the candle's size.
                    float h = Rn(r, 0.10f, 0.18f);
                    float z = Z(zs[i]);
                    if (!Fit(z, 0.035f)) continue;
                    var baseAt = new Vector3(X - 0.05f, Stage, z);
                    // The wax cylinder is centred at h/2, so it stands on the shelf and reaches up
                    // to height h.
                    b.Cyl(Layer.Solid, C(0.92f, 0.88f, 0.75f), baseAt + new Vector3(0f, h * 0.5f, 0f),
                        0.05f, h);
                    // A stretched ball at 70% of the height, slightly off-centre, drawn as a wax
                    // drip on the side.
                    b.Ball(Layer.Solid, C(0.9f, 0.86f, 0.72f),
                        baseAt + new Vector3(-0.02f, h * 0.70f, 0.01f),
                        new Vector3(0.015f, 0.05f, 0.015f), Quaternion.identity);
                    // The flame light sits 0.035 above the top of the wax. Each candle gets its
                    // own value from Rn(r, 0, 1) in this argument.
                    b.Light(baseAt + new Vector3(0f, h + 0.035f, 0f), 0.032f,
                        C(1f, 0.68f, 0.15f), Blinky.Flame, 0, Rn(r, 0f, 1f), 1.9f, 0f);
                    // Ember points are collected on the Baker, just above the flame, one per
                    // candle.
                    b.Embers.Add(baseAt + new Vector3(0f, h + 0.06f, 0f));
                }
            }

            // Friendly ghosts floating, or black cats sitting, to either side.
            if (look.On(ShelfTheme.Halloween, "Friends"))
            {
                // Both sides use the same Fit radius of 0.12. The ghosts differ slightly in
                // height, scale and yaw so the pair is not an exact mirror.
                if (look.Variant == 0)
                {
                    if (Fit(Z(0.92f), 0.12f)) FriendlyGhost(b.Floating,
                        new Vector3(X, 3.14f, Z(0.92f)), 0.55f, 20f);
                    if (Fit(Z(-0.9f), 0.12f)) FriendlyGhost(b.Floating,
                        new Vector3(X, 3.2f, Z(-0.9f)), 0.50f, -20f);
                }
                else
                {
                    if (Fit(Z(0.92f), 0.12f)) BlackCat(b, new Vector3(X, Stage, Z(0.92f)), 25f);
                    if (Fit(Z(-0.9f), 0.12f)) BlackCat(b, new Vector3(X, Stage, Z(-0.9f)), -25f);
                }
            }

            if (look.On(ShelfTheme.Halloween, "Candy"))
            {
                // Each bucket passes r on, so the two buckets get different sweets.
                if (Fit(Z(2.32f), 0.13f)) CandyBucket(b, new Vector3(X, Stage, Z(2.32f)), r);
                if (Fit(Z(-2.32f), 0.13f)) CandyBucket(b, new Vector3(X, Stage, Z(-2.32f)), r);
            }

            // A gravestone with a skull opposite, or a cross stone with a second gravestone.
            if (look.On(ShelfTheme.Halloween, "Grave"))
            {
                // gz is placed on one end and -gz on the other, so the two props always face each
                // other across the shelf middle.
                float gz = Z(3.2f);
                if (look.Variant == 0)
                {
                    if (Fit(gz, 0.14f)) Gravestone(b, new Vector3(X + 0.02f, Stage, gz));
                    if (Fit(-gz, 0.10f)) Skull(b, new Vector3(X - 0.02f, Stage, -gz));
                }
                else
                {
                    if (Fit(gz, 0.14f)) CrossStone(b, new Vector3(X + 0.02f, Stage, gz));
                    if (Fit(-gz, 0.14f)) Gravestone(b, new Vector3(X + 0.02f, Stage, -gz));
                }
            }

            if (look.On(ShelfTheme.Halloween, "Mask"))
            {
                // The mask is placed at a fixed x and height, 0.03 inside the +z end of the shelf
                // (HalfLength).
                Mask(b, new Vector3(-0.345f, H(1.9f), HalfLength - 0.03f));
            }

            if (look.On(ShelfTheme.Halloween, "Sign"))
                Words(b, "HAPPY", "HALLOWEEN",
                    new[] { C(1f, 0.5f, 0.05f), C(0.75f, 0.3f, 1f) }, C(0.04f, 0.02f, 0.06f));

            // Bats hung on thin filament, spread along the shelf.
            if (look.On(ShelfTheme.Halloween, "Bats"))
            {
                // Bats are spread evenly between -usable and +usable, 0.30 in from each end, and
                // each position is then jittered.
                int bats = look.Count(6);
                for (int i = 0; i < bats; i++)
                {
                    float usable = HalfLength - 0.30f;
                    // The bats == 1 case avoids dividing by zero and puts a lone bat at the
                    // middle. With three bats the steps are 0, 0.5 and 1.
                    float z = Mathf.Lerp(-usable, usable, bats == 1 ? 0.5f : (float)i / (bats - 1))
                              + Rn(r, -0.1f, 0.1f);
                    float h = Rn(r, 0.08f, 0.18f);
                    // The hook point, where the bat hangs, is h below y = 2.96.
                    var hook = new Vector3(X - 0.12f, 2.96f - h, z);
                    // The filament is centred h/2 above the hook with length h, so it spans
                    // exactly from the bat up to y = 2.96.
                    b.Cyl(Layer.Solid, C(0.35f, 0.35f, 0.35f), hook + new Vector3(0f, h * 0.5f, 0f),
                        0.004f, h);
                    Bat(b, hook, Rn(r, -30f, 30f));
                }
            }

            // Corner webs at the shelf ends, and beside the dividers on a fuller shelf.
            if (look.On(ShelfTheme.Halloween, "Webs"))
            {
                var silk = C(0.78f, 0.78f, 0.80f);
                // dir points from the web's corner back into the shelf. The web at +Inner opens
                // toward -z and the one at -Inner toward +z.
                Web(b, Inner, -1f, silk);
                Web(b, -Inner, 1f, silk);
                // Webs beside the first and last divider are added only when Amount is above 1 and
                // the layout has dividers. They sit 0.025 outside the divider and open away from it.
                if (look.Amount > 1f && Dividers.Length > 0)
                {
                    Web(b, Dividers[0] - 0.025f, -1f, silk);
                    Web(b, Dividers[Dividers.Length - 1] + 0.025f, 1f, silk);
                }
            }
        }

        // A ribbed pumpkin with a glowing carved face.
        private static void Pumpkin(Baker b, Vector3 at, float d, Color orange, Color stem,
            Color face, float yaw)
        {
            // Every part is turned by the same yaw q, so the ribs and body rotate as one piece.
            var q = Yaw(yaw);
            var c = at + new Vector3(0f, d * 0.38f, 0f);
            b.Ball(Layer.Solid, orange, c, new Vector3(d * 0.75f, d * 0.72f, d * 0.75f), q);

            // Six ribs around the body.
            for (int i = 0; i < 6; i++)
            {
                // Six ribs at 60° steps, each offset d * 0.20 from the centre along its own angle
                // and stretched taller than it is wide.
                float ang = i * 60f;
                var ribOffset = q * (Quaternion.Euler(0f, ang, 0f) * new Vector3(d * 0.20f, 0f, 0f));
                // Odd-numbered ribs are darkened to 0.85, so light and dark ribs alternate around
                // the body.
                b.Ball(Layer.Solid, Darker(orange, i % 2 == 0 ? 1f : 0.85f),
                    c + ribOffset, new Vector3(d * 0.5f, d * 0.74f, d * 0.5f),
                    q * Quaternion.Euler(0f, ang, 0f));
            }
            // The stem is tilted 12° about z so it does not stand perfectly upright.
            b.Cyl(Layer.Solid, stem, c + new Vector3(0f, d * 0.40f, 0f), d * 0.09f, d * 0.18f,
                Quaternion.Euler(0f, 0f, 12f));
            // fx puts the face on the -x side of the body. The face boxes are not turned by q, so
            // the face always looks toward -x while the body and ribs turn with yaw.
            float fx = c.x - d * 0.465f;
            b.Box(Layer.Blink, face, new Vector3(fx, c.y + d * 0.10f, c.z + d * 0.14f),
                new Vector3(0.01f, d * 0.12f, d * 0.12f), Quaternion.Euler(45f, 0f, 0f));
            b.Box(Layer.Blink, face, new Vector3(fx, c.y + d * 0.10f, c.z - d * 0.14f),
                new Vector3(0.01f, d * 0.12f, d * 0.12f), Quaternion.Euler(45f, 0f, 0f));
            b.Box(Layer.Blink, face, new Vector3(fx, c.y - d * 0.12f, c.z),
                new Vector3(0.01f, d * 0.08f, d * 0.34f));
            // A small orange box placed 0.002 in front of the mouth covers its middle, leaving a
            // tooth-shaped gap in the glow.
            b.Box(Layer.Solid, orange, new Vector3(fx - 0.002f, c.y - d * 0.10f, c.z),
                new Vector3(0.012f, d * 0.03f, d * 0.06f));
        }

        // A white sheet ghost with arms and a dark face.
        private static void Ghost(Baker b, Vector3 at)
        {
            var w = C(0.93f, 0.95f, 1f);
            // A cone for the sheet and a ball for the head, both centred on at, with a ring of six
            // balls forming the hem.
            b.Cone(Layer.Solid, w, at + new Vector3(0f, 0.22f, 0f), 0.34f, 0.44f);
            b.Ball(Layer.Solid, w, at + new Vector3(0f, 0.44f, 0f), 0.26f);
            // Six hem balls at 60° steps on a radius of 0.15, just above at.
            for (int i = 0; i < 6; i++)
            {
                float ang = i * 60f * Mathf.Deg2Rad;
                b.Ball(Layer.Solid, w, at + new Vector3(Mathf.Cos(ang) * 0.15f, 0.02f, Mathf.Sin(ang) * 0.15f), 0.09f);
            }
            b.Ball(Layer.Solid, w, at + new Vector3(-0.02f, 0.30f, 0.17f), new Vector3(0.07f, 0.07f, 0.14f), Quaternion.Euler(30f, 0f, 0f));
            b.Ball(Layer.Solid, w, at + new Vector3(-0.02f, 0.30f, -0.17f), new Vector3(0.07f, 0.07f, 0.14f), Quaternion.Euler(-30f, 0f, 0f));
            // The eyes and mouth are pushed to about -0.115 in x, so the face looks toward -x.
            b.Ball(Layer.Solid, Black, at + new Vector3(-0.115f, 0.47f, 0.05f), new Vector3(0.02f, 0.05f, 0.035f), Quaternion.identity);
            b.Ball(Layer.Solid, Black, at + new Vector3(-0.115f, 0.47f, -0.05f), new Vector3(0.02f, 0.05f, 0.035f), Quaternion.identity);
            b.Ball(Layer.Solid, Black, at + new Vector3(-0.12f, 0.39f, 0f), new Vector3(0.02f, 0.04f, 0.04f), Quaternion.identity);
        }

        // A hanging bat with spread wings and glowing eyes.
        private static void Bat(Baker b, Vector3 at, float yaw)
        {
            // The body, feet, wings and eyes all take offsets rotated by q, so the whole bat turns
            // as one piece about the hook.
            var q = Yaw(yaw);
            var c = C(0.06f, 0.05f, 0.07f);
            var m = C(0.12f, 0.08f, 0.14f);
            b.Ball(Layer.Solid, c, at, new Vector3(0.05f, 0.07f, 0.05f), q);
            b.Ball(Layer.Solid, c, at + new Vector3(0f, -0.045f, 0f), 0.04f);
            // The two cones are flipped 180° and placed 0.075 below the hook, pointing down.
            b.Cone(Layer.Solid, c, at + q * new Vector3(0f, -0.075f, 0.012f), 0.014f, 0.025f, q * Quaternion.Euler(180f, 0f, 0f));
            b.Cone(Layer.Solid, c, at + q * new Vector3(0f, -0.075f, -0.012f), 0.014f, 0.025f, q * Quaternion.Euler(180f, 0f, 0f));
            // side takes only -1 and +1, mirroring each wing. The inner panel is tilted 25° and
            // the outer one 50° to spread the wing.
            for (int side = -1; side <= 1; side += 2)
            {
                var wing = q * Quaternion.Euler(side * 25f, 0f, 0f);
                b.Box(Layer.Solid, m, at + q * new Vector3(0f, 0.005f, side * 0.07f), new Vector3(0.008f, 0.06f, 0.10f), wing);
                b.Box(Layer.Solid, m, at + q * new Vector3(0f, -0.005f, side * 0.12f), new Vector3(0.008f, 0.04f, 0.05f), q * Quaternion.Euler(side * 50f, 0f, 0f));
            }
            // The eyes are on the Glow layer and sit on the -x face of the head.
            b.Ball(Layer.Glow, C(1f, 0.2f, 0.1f), at + q * new Vector3(-0.026f, -0.050f, 0.010f), 0.008f);
            b.Ball(Layer.Glow, C(1f, 0.2f, 0.1f), at + q * new Vector3(-0.026f, -0.050f, -0.010f), 0.008f);
        }

        // A small smiling ghost with raised arms, rosy cheeks and shining eyes, scaled by k.
        private static void FriendlyGhost(Baker b, Vector3 at, float k, float yaw)
        {
            var g = C(0.95f, 0.97f, 1f);
            var pink = C(1f, 0.70f, 0.75f);
            var q = Yaw(yaw);
            // Every size and offset is multiplied by k, so the ghost scales as a whole. Only the
            // arms and face use q, so the yaw turns the face and arms but not the body and hem.
            b.Cone(Layer.Solid, g, at + new Vector3(0f, 0.22f * k, 0f), 0.34f * k, 0.44f * k);
            b.Ball(Layer.Solid, g, at + new Vector3(0f, 0.44f * k, 0f), 0.27f * k);
            for (int i = 0; i < 6; i++)
            {
                float ang = i * 60f * Mathf.Deg2Rad;
                b.Ball(Layer.Solid, g,
                    at + new Vector3(Mathf.Cos(ang) * 0.15f * k, 0.02f * k, Mathf.Sin(ang) * 0.15f * k), 0.09f * k);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                // The arms are tilted by side * -40°, so they are raised outward on both sides.
                b.Ball(Layer.Solid, g, at + q * new Vector3(-0.02f * k, 0.32f * k, side * 0.18f * k),
                    new Vector3(0.07f, 0.06f, 0.14f) * k, q * Quaternion.Euler(side * -40f, 0f, 0f));
                b.Ball(Layer.Solid, Black, at + q * new Vector3(-0.122f * k, 0.48f * k, side * 0.045f * k),
                    0.045f * k);
                b.Ball(Layer.Glow, White, at + q * new Vector3(-0.14f * k, 0.495f * k, side * 0.040f * k),
                    0.014f * k);
                b.Ball(Layer.Solid, pink, at + q * new Vector3(-0.115f * k, 0.42f * k, side * 0.075f * k),
                    new Vector3(0.01f, 0.030f, 0.04f) * k, q);
            }
            // Five mouth dots with the middle one lowest. With k = 0.55 the centre dot sits at
            // (0.41 - 0.024) * 0.55 = 0.2123 and the end dots at 0.2255, which makes the smile
            // curve.
            for (int i = -2; i <= 2; i++)
            {
                b.Ball(Layer.Solid, Black,
                    at + q * new Vector3(-0.13f * k, (0.41f - 0.012f * (2 - Mathf.Abs(i))) * k, i * 0.018f * k),
                    0.016f * k);
            }
        }

        // A pumpkin-faced candy bucket with a handle, filled with wrapped sweets.
        private static void CandyBucket(Baker b, Vector3 at, System.Random r)
        {
            var o = C(1f, 0.5f, 0.06f);
            var dark = C(0.05f, 0.04f, 0.06f);
            // The body is a cylinder, a flattened ball rounding off its bottom, and a wider,
            // darker ring at the rim height of 0.161.
            b.Cyl(Layer.Solid, o, at + new Vector3(0f, 0.08f, 0f), 0.19f, 0.16f);
            b.Ball(Layer.Solid, o, at + new Vector3(0f, 0.03f, 0f), new Vector3(0.19f, 0.07f, 0.19f), Quaternion.identity);
            b.Cyl(Layer.Solid, Darker(o, 0.8f), at + new Vector3(0f, 0.161f, 0f), 0.195f, 0.012f);

            // The same face as the pumpkins.
            float fx = at.x - 0.48f * 0.20f;
            // The face is drawn in plain dark on the Solid layer. Unlike the pumpkin's face, it
            // does not glow.
            b.Box(Layer.Solid, dark, new Vector3(fx, at.y + 0.10f, at.z + 0.035f),
                new Vector3(0.006f, 0.03f, 0.03f), Quaternion.Euler(45f, 0f, 0f));
            b.Box(Layer.Solid, dark, new Vector3(fx, at.y + 0.10f, at.z - 0.035f),
                new Vector3(0.006f, 0.03f, 0.03f), Quaternion.Euler(45f, 0f, 0f));
            b.Box(Layer.Solid, dark, new Vector3(fx, at.y + 0.06f, at.z),
                new Vector3(0.006f, 0.02f, 0.09f));
            // The handle is nine balls along a half circle. Angle 0 gives z = +0.09 at rim height,
            // π/2 gives the top at y = 0.265, and π gives z = -0.09.
            for (int i = 0; i <= 8; i++)
            {
                float ang = Mathf.PI * i / 8f;
                b.Ball(Layer.Solid, dark, at + new Vector3(0.02f, 0.165f + Mathf.Sin(ang) * 0.10f, Mathf.Cos(ang) * 0.09f), 0.014f);
            }

            var sweets = new[]
            {
                C(1f, 0.25f, 0.3f), C(0.3f, 0.8f, 1f), C(1f, 0.85f, 0.2f), C(0.6f, 1f, 0.35f),
                C(0.85f, 0.4f, 1f), White,
            };
            for (int i = 0; i < 14; i++)
            {
                // Each sweet lands at a random angle and a random distance up to 0.07 from the
                // bucket's axis, at a height from 0.17 to 0.21, so it sits on the fill.
                float ang = (float)r.NextDouble() * 6.283f;
                float dist = (float)r.NextDouble() * 0.07f;
                var sweetAt = at + new Vector3(Mathf.Cos(ang) * dist, 0.17f + (float)r.NextDouble() * 0.04f,
                    Mathf.Sin(ang) * dist);
                var c = sweets[r.Next(sweets.Length)];
                // One rotation t per sweet, shared by the wrapper and both twisted ends so they
                // stay attached.
                var t = Quaternion.Euler(Rn(r, 0f, 180f), Rn(r, 0f, 180f), 0f);
                b.Ball(Layer.Solid, c, sweetAt, new Vector3(0.035f, 0.022f, 0.022f), t);
                // The two cones sit at ±0.026 along the sweet's own x axis, turned ∓90° about z,
                // so each points away from the body like a twisted wrapper end.
                b.Cone(Layer.Solid, c, sweetAt + t * new Vector3(0.026f, 0f, 0f), 0.020f, 0.016f, t * Quaternion.Euler(0f, 0f, -90f));
                b.Cone(Layer.Solid, c, sweetAt + t * new Vector3(-0.026f, 0f, 0f), 0.020f, 0.016f, t * Quaternion.Euler(0f, 0f, 90f));
            }
        }

        private static void Gravestone(Baker b, Vector3 at)
        {
            var stone = C(0.5f, 0.52f, 0.55f);
            var dark = C(0.22f, 0.23f, 0.25f);
            var moss = C(0.25f, 0.45f, 0.2f);
            // A dark plinth, a slab, and a cylinder laid on its side (90° about z) that rounds off
            // the top of the slab.
            b.Box(Layer.Solid, dark, at + new Vector3(0f, 0.015f, 0f), new Vector3(0.12f, 0.03f, 0.24f));
            b.Box(Layer.Solid, stone, at + new Vector3(0f, 0.15f, 0f), new Vector3(0.06f, 0.24f, 0.20f));
            b.Cyl(Layer.Solid, stone, at + new Vector3(0f, 0.27f, 0f), 0.2f, 0.06f, Quaternion.Euler(0f, 0f, 90f));
            // The two thin dark boxes on the -x face form an engraved cross. One is tall and
            // narrow; the other is short and wide, set a little higher.
            b.Box(Layer.Solid, dark, at + new Vector3(-0.032f, 0.22f, 0f), new Vector3(0.006f, 0.12f, 0.025f));
            b.Box(Layer.Solid, dark, at + new Vector3(-0.032f, 0.24f, 0f), new Vector3(0.006f, 0.025f, 0.08f));
            b.Ball(Layer.Solid, moss, at + new Vector3(-0.02f, 0.035f, 0.06f), new Vector3(0.05f, 0.03f, 0.07f), Quaternion.identity);
        }

        // A skull with glowing green eye sockets and a row of teeth.
        private static void Skull(Baker b, Vector3 at)
        {
            var bone = C(0.9f, 0.87f, 0.78f);
            var cavity = C(0.08f, 0.06f, 0.06f);

            // The cranium is a ball, and a box below it, shifted toward -x, forms the jaw, so the
            // skull faces -x.
            b.Ball(Layer.Solid, bone, at + new Vector3(0f, 0.11f, 0f),
                new Vector3(0.15f, 0.14f, 0.13f), Quaternion.identity);
            b.Box(Layer.Solid, bone, at + new Vector3(-0.04f, 0.035f, 0f),
                new Vector3(0.07f, 0.05f, 0.08f));

            // A twinkling light in each eye socket.
            for (int s = -1; s <= 1; s += 2)
            {
                // A dark socket ball, with a light set 0.01 further out toward -x, in each socket.
                b.Ball(Layer.Solid, cavity, at + new Vector3(-0.062f, 0.115f, s * 0.03f),
                    new Vector3(0.03f, 0.04f, 0.04f), Quaternion.identity);
                // The two eyes pass different values (0.2 and 0.7) in this argument.
                b.Light(at + new Vector3(-0.072f, 0.115f, s * 0.03f), 0.016f, C(0.35f, 1f, 0.3f),
                    Blinky.Twinkle, 0, s > 0 ? 0.2f : 0.7f, 1f, 0f);
            }
            b.Ball(Layer.Solid, cavity, at + new Vector3(-0.07f, 0.08f, 0f),
                new Vector3(0.02f, 0.025f, 0.02f), Quaternion.identity);
            // Five white teeth at 0.012 spacing across the jaw face.
            for (int i = -2; i <= 2; i++)
            {
                b.Box(Layer.Solid, White, at + new Vector3(-0.076f, 0.045f, i * 0.012f),
                    new Vector3(0.006f, 0.014f, 0.009f));
            }
        }

        // A pale mask hung from a hook, with two straps, eye holes and breathing holes.
        private static void Mask(Baker b, Vector3 at)
        {
            var mask = C(0.92f, 0.9f, 0.85f);
            var hole = C(0.06f, 0.05f, 0.05f);

            // A shiny peg laid on its side (90° about z) at the top of the mask, 0.17 up.
            b.Cyl(Layer.Shiny, C(0.6f, 0.6f, 0.62f), at + new Vector3(0.01f, 0.17f, 0f), 0.012f, 0.03f, Quaternion.Euler(0f, 0f, 90f));

            // The two straps run from near the peg down to the mask, tilted ±28° so they splay
            // apart.
            b.Box(Layer.Solid, C(0.3f, 0.25f, 0.2f), at + new Vector3(-0.005f, 0.13f, 0.035f), new Vector3(0.004f, 0.09f, 0.004f), Quaternion.Euler(-28f, 0f, 0f));
            b.Box(Layer.Solid, C(0.3f, 0.25f, 0.2f), at + new Vector3(-0.005f, 0.13f, -0.035f), new Vector3(0.004f, 0.09f, 0.004f), Quaternion.Euler(28f, 0f, 0f));

            // The face is a flattened ball, thin in x and taller than it is wide, centred on at.
            b.Ball(Layer.Solid, mask, at, new Vector3(0.04f, 0.22f, 0.16f), Quaternion.identity);

            for (int s = -1; s <= 1; s += 2)
            {
                b.Ball(Layer.Solid, hole, at + new Vector3(-0.018f, 0.03f, s * 0.035f),
                    new Vector3(0.010f, 0.035f, 0.045f), Quaternion.identity);
            }

            // Each pair is (y offset, z offset) on the mask face. Five holes sit below the eyes
            // and three above them.
            var holes = new[]
            {
                new float[] { -0.03f, 0f }, new float[] { -0.03f, 0.03f },
                new float[] { -0.03f, -0.03f }, new float[] { -0.06f, 0.015f },
                new float[] { -0.06f, -0.015f }, new float[] { 0.075f, 0f },
                new float[] { 0.06f, 0.025f }, new float[] { 0.06f, -0.025f },
            };
            // All holes share the same x offset of -0.02, on the front face of the mask.
            foreach (var hd in holes)
                b.Ball(Layer.Solid, hole, at + new Vector3(-0.02f, hd[0], hd[1]), 0.012f);
        }

        // A little witch's hat with a glowing band and buckle.
        private static void WitchHat(Baker b, Vector3 at, float d)
        {
            var hat = C(0.08f, 0.05f, 0.1f);
            // The brim is a flat cylinder, d * 0.72 in radius and a fixed 0.018 thick, so only its
            // width scales with d.
            b.Cyl(Layer.Solid, hat, at + new Vector3(0f, 0.01f, 0f), d * 0.72f, 0.018f);
            // The crown cone is tilted 14° about z, so the hat leans rather than standing
            // straight.
            b.Cone(Layer.Solid, hat, at + new Vector3(0f, d * 0.32f, 0f), d * 0.42f, d * 0.62f,
                Quaternion.Euler(0f, 0f, 14f));
            b.Cyl(Layer.Glow, C(0.65f, 0.25f, 1f), at + new Vector3(0f, d * 0.10f, 0f),
                d * 0.40f, d * 0.07f);
            // The buckle is set on the -x side of the band, facing the same way as the pumpkin
            // faces.
            b.Box(Layer.Glow, C(1f, 0.75f, 0.2f), at + new Vector3(-d * 0.2f, d * 0.1f, 0f),
                new Vector3(0.006f, d * 0.08f, d * 0.08f));
        }

        // A corner web: a fan of ribs out of the corner and three rings of strands across them.
        private static void Web(Baker b, float z, float dir, Color silk)
        {
            // The corner sits at x = -0.32 and height 2.93; z and dir choose which end of the
            // shelf and which way the web opens.
            float cx = -0.32f;
            const float centreH = 2.93f, radius = 0.38f;

            // Five ribs at 0°, 22.5°, 45°, 67.5° and 90°. unit is (cos, -sin), so the ribs fan
            // from running along the shelf in dir to hanging straight down.
            for (int i = 0; i <= 4; i++)
            {
                float ang = Mathf.PI / 2f * i / 4f;
                var unit = new Vector2(Mathf.Cos(ang), -Mathf.Sin(ang));
                // Each rib box is centred halfway along its length from the corner, so one of its
                // ends touches the corner.
                var c = new Vector3(cx, centreH + unit.y * radius * 0.5f, z + dir * unit.x * radius * 0.5f);
                // tilt turns the box's long z axis onto the rib direction. For example, at 90°
                // unit is (0, -1), tilt is -90, and Euler(90, 0, 0) turns local z to point
                // straight down.
                float tilt = Mathf.Atan2(unit.y, unit.x * dir) * Mathf.Rad2Deg;
                b.Box(Layer.Solid, silk, c, new Vector3(0.004f, 0.004f, radius),
                    Quaternion.Euler(-tilt, 0f, 0f));
            }

            // The three rings are at radius 0.38 * ring / 3.4, so 0.112, 0.224 and 0.335, all
            // inside the 0.38 ribs.
            for (int ring = 1; ring <= 3; ring++)
            {
                // Each ring joins the five rib angles with four straight strands, giving a
                // segmented arc rather than a true curve.
                float dist = radius * ring / 3.4f;
                for (int i = 0; i < 4; i++)
                {
                    // a0 and a1 are the same angles used for the ribs, so each strand's ends land
                    // on two neighbouring ribs.
                    float a0 = Mathf.PI / 2f * i / 4f;
                    float a1 = Mathf.PI / 2f * (i + 1) / 4f;
                    var p0 = new Vector3(cx, centreH - Mathf.Sin(a0) * dist,
                        z + dir * Mathf.Cos(a0) * dist);
                    var p1 = new Vector3(cx, centreH - Mathf.Sin(a1) * dist,
                        z + dir * Mathf.Cos(a1) * dist);
                    Strand(b, silk, p0, p1);
                }
            }
        }

        /// <summary>
        /// Draws a thin 0.004 box from p0 to p1, centred between them, with its length along the
        /// box's z axis.
        /// </summary>
        private static void Strand(Baker b, Color c, Vector3 p0, Vector3 p1)
        {
            var d = p1 - p0;
            // Points closer than 0.001 apart are skipped, since Quaternion.LookRotation has no
            // direction to use for a zero vector.
            if (d.sqrMagnitude < 1e-6f) return;
            b.Box(Layer.Solid, c, (p0 + p1) * 0.5f, new Vector3(0.004f, 0.004f, d.magnitude),
                Quaternion.LookRotation(d));
        }
    }
}

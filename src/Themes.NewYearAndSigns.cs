/*
 * Builds themed shelf decorations out of shape calls on a Baker (balls, boxes, cones, cylinders,
 * mesh parts and blinking lights), each placed at a hand-tuned offset from an anchor point.
 * NewYear checks each ShelfLook part flag in turn and calls the helpers for the year readout,
 * fireworks, disco balls or a champagne tower, bottles or balloons, and confetti. Text is drawn
 * two ways: Segments turns characters into seven-segment bars through Mask and Seg, and Words
 * scales two dot-matrix words to fit before handing them to SignBoard and DotText. Lit signs sit
 * in a plane near x = -0.32 to -0.345, and text advances toward negative z. A System.Random passed
 * in from the caller drives the random placement, so the number and order of its draws decide
 * every layout after them.
 */
using UnityEngine;

namespace ExtraShopItems
{
    // Everything a theme item can be built from.
    internal static partial class Themes
    {
        // Mascot chick, scaled by k, with black eyes and an orange beak.
        private static void Chick(Baker b, Vector3 at, float yaw, float k)
        {
            // Every offset except the body's is rotated by q so the chick turns as one piece; the
            // body offset is purely vertical, so a yaw about y would leave it unchanged anyway.
            // The beak sits at negative local x, which makes that the facing direction.
            Quaternion q = Yaw(yaw);
            Color feather = C(1f, 0.88f, 0.25f);
            b.Ball(Layer.Solid, feather, at + new Vector3(0f, 0.05f * k, 0f), 0.1f * k);                   // body
            b.Ball(Layer.Solid, feather, at + q * new Vector3(-0.015f * k, 0.12f * k, 0f), 0.07f * k);     // head
            b.Cone(Layer.Solid, C(1f, 0.55f, 0.1f), at + q * new Vector3(-0.055f * k, 0.12f * k, 0f), 0.02f * k, 0.03f * k, q * Quaternion.Euler(0, 0, 90)); // beak
            // The two eyes mirror each other across the local x-y plane at z = ±0.017k, just ahead
            // of and above the head centre.
            b.Ball(Layer.Solid, Black, at + q * new Vector3(-0.04f * k, 0.135f * k, 0.017f * k), 0.012f * k);
            b.Ball(Layer.Solid, Black, at + q * new Vector3(-0.04f * k, 0.135f * k, -0.017f * k), 0.012f * k);
            b.Ball(Layer.Solid, C(0.95f, 0.78f, 0.2f), at + q * new Vector3(0.005f, 0.055f * k, 0.045f * k), new Vector3(0.05f, 0.03f, 0.02f) * k, q);   // feet
            b.Ball(Layer.Solid, C(0.95f, 0.78f, 0.2f), at + q * new Vector3(0.005f, 0.055f * k, -0.045f * k), new Vector3(0.05f, 0.03f, 0.02f) * k, q);
            b.Ball(Layer.Solid, feather, at + q * new Vector3(-0.005f, 0.165f * k, 0f), new Vector3(0.01f, 0.03f, 0.01f) * k, q);  // crest
        }

        // --- NEW YEAR ---
        private static void NewYear(Baker b, ShelfLook look, System.Random r)
        {
            // Four colours shared by the fireworks, which index them cyclically, and by the
            // confetti palette below.
            Color[] confetti =
                { Gold, C(1f, .3f, .75f), C(.3f, .9f, 1f), C(.6f, 1f, .35f) };

            if (look.On(ShelfTheme.NewYear, "Year"))
            {
                // The number is turned into a string for Segments, which draws only characters
                // that Mask maps, so any character it doesn't know leaves a blank slot.
                int year = NewYearNumber(System.DateTime.Now);
                Segments(b, Layer.Glow, Gold, year.ToString(), 0f, Y(3.445f), 0.36f);
            }

            if (look.On(ShelfTheme.NewYear, "Fireworks"))
            {
                // one burst per zone, kept clear of the year sign and of the shelf ends
                float[] fz = look.Variant == 0 ? new[] { 1.05f, -1.05f, 2.45f, -2.45f }
                    : new[] { 1.3f, -1.3f, 2.25f, -2.25f };
                float[] phase = { 0f, 2.6f, 1.3f, 3.9f };
                // Never more bursts than the four zones listed, whatever look.Count returns.
                int fw = Mathf.Min(fz.Length, look.Count(4));
                // When the year readout is shown, bursts must stay at least 0.66 + 0.24 = 0.9 from
                // the shelf centre; without it the floor drops to 0.24.
                float signClear = look.On(ShelfTheme.NewYear, "Year") ? 0.66f : 0f;
                // Starts at -9 so nothing can match before the inner pair (i = 0, 1) has recorded
                // its distance; both inner bursts share the same |p|, so taken ends up as that
                // value.
                float taken = -9f;
                for (int i = 0; i < fw; i++)
                {
                    // The zone position is pushed outward to the sign-clearance floor while
                    // keeping its side. For example, with the year shown, any zone whose Z value
                    // falls below 0.9 is placed at ±0.9.
                    float p = Mathf.Sign(fz[i]) * Mathf.Max(Z(Mathf.Abs(fz[i])), signClear + 0.24f);
                    // The 0.24 margin is the room kept for a burst; a burst that would reach past
                    // the shelf end is dropped, not squeezed.
                    if (Mathf.Abs(p) + 0.24f > ShelfFrame.HalfLength) continue;
                    // nearly identical positions must collapse to one burst rather than stack
                    // on top of each other
                    if (Mathf.Abs(Mathf.Abs(p) - taken) < 0.45f && i >= 2) continue;
                    if (i < 2) taken = Mathf.Abs(p);
                    // The second colour is always two palette steps after the first, so a burst's
                    // two colours never match. The phase table plus 0.65 per variant staggers the
                    // bursts so they don't flash together.
                    FireworkLights(b, new Vector3(-0.325f, Y(3.45f), p),
                        confetti[(i + look.Variant) % confetti.Length],
                        confetti[(i + 2 + look.Variant) % confetti.Length],
                        phase[i] + look.Variant * 0.65f);
                }
            }

            if (look.On(ShelfTheme.NewYear, "Disco"))
                for (int side = -1; side <= 1; side += 2)
                {
                    // The pair of disco pieces mirrors across the centre. It is kept at least 0.84
                    // from centre when the year readout is shown, or 0.3 otherwise.
                    float z = side * Mathf.Max(Z(1.75f), look.On(ShelfTheme.NewYear, "Year") ? 0.84f : 0.3f);
                    // A side is skipped entirely when Fit rejects it; the other side is still
                    // drawn.
                    if (!Fit(z, 0.16f)) continue;
                    Vector3 at = new Vector3(X, Stage, z);
                    // Variant 1 swaps the disco ball for a champagne tower; every other variant
                    // value gets the ball.
                    if (look.Variant == 1) ChampagneTower(b, at);
                    else
                    {
                        // Stand under the ball: a gold cone base and a short cylinder neck, with
                        // the ball centred 0.27 above the anchor.
                        b.Cone(Layer.Shiny, Gold, at + new Vector3(0, 0.04f, 0), 0.14f, 0.08f);
                        b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.1f, 0), 0.03f, 0.06f);
                        // The ±20° yaw turns the two balls in opposite directions so they mirror
                        // each other.
                        b.Add(MeshKit.Facets, Layer.Shiny, C(0.85f, 0.87f, 0.92f),
                            at + new Vector3(0, 0.27f, 0), Quaternion.Euler(0, side * 20, 0), Vector3.one * 0.3f);
                        // MirrorSparkles takes the shared Random, so its draws shift every later
                        // random value, including all the confetti.
                        MirrorSparkles(b, at + new Vector3(0, 0.27f, 0), 0.15f, r);       // and the light
                    }                                                                    // dances on it
                }
            // two champagne bottles, or balloons, near the footprint's own sides
            if (look.On(ShelfTheme.NewYear, "Champagne"))
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    if (look.Variant == 0)
                    {
                        // Variant 0 places one bottle per side. The Fit check is shifted 0.08
                        // toward the centre, where Champagne puts its two glasses.
                        float bz = side * Z(3f);
                        if (Fit(bz - side * 0.08f, 0.17f)) Champagne(b, new Vector3(X, Stage, bz), side);
                    }
                    else
                    {
                        // The inner balloon picks index (side+1)/2: gold on side -1 and silver on
                        // side +1. The outer one picks 2-(side+1)/2: index 2 on side -1 and index
                        // 1 on side +1.
                        Color[] colours = { Gold, C(.82f, .84f, .9f), C(.1f, .1f, .12f) };
                        if (Fit(side * Z(3.05f), 0.1f))
                            Balloon(b.Floating, new Vector3(X - 0.04f, Stage, side * Z(3.05f)),
                                colours[(side + 1) / 2], false, 0.52f);
                        if (Fit(side * Z(2.72f), 0.1f))
                            Balloon(b.Floating, new Vector3(-0.46f, Stage, side * Z(2.72f)),
                                colours[2 - (side + 1) / 2], false, 0.44f);
                    }
                }
            }
            // confetti scattered over the header and the ledge
            if (look.On(ShelfTheme.NewYear, "Confetti"))
            {
                // The shared four New Year colours plus white and a red.
                Color[] palette = { Gold, confetti[1], confetti[2], confetti[3], White,
                    C(1f, .35f, .3f) };
                // The piece count scales with the shelf's half-length relative to DesignHalf and
                // never drops below 10. For example, with look.Count(70) returning 70 on a shelf
                // half as long as DesignHalf, 35 pieces are made.
                int pieces = Mathf.Max(10, Mathf.RoundToInt(look.Count(70) * ShelfFrame.HalfLength / DesignHalf));
                // Pieces stay 0.05 inside each shelf end.
                float confettiZ = ShelfFrame.HalfLength - 0.05f;
                for (int i = 0; i < pieces; i++)
                {
                    // Even indices land on top of the header, and odd ones on the ledge at
                    // y = 3.003, so the two surfaces split the count evenly.
                    bool onHeader = i % 2 == 0;
                    Vector3 p = onHeader
                        ? new Vector3(Rn(r, -0.26f, 0.26f), ShelfFrame.Top + 0.003f, Rn(r, -confettiZ, confettiZ))
                        : new Vector3(X + Rn(r, -0.15f, 0.14f), Stage + 0.003f, Rn(r, -confettiZ, confettiZ));
                    // Each piece makes four draws from r (x, z, colour, yaw). A yaw range of 0 to
                    // 180 is enough because a box looks the same turned half a turn.
                    b.Box(Layer.Solid, palette[r.Next(palette.Length)], p, new Vector3(0.022f, 0.003f, 0.014f),
                        Yaw(Rn(r, 0f, 180f)));
                }
            }
        }

        // --- CHAMPAGNE: bottle, foil, label and two glasses ---
        private static void Champagne(Baker b, Vector3 at, int side)
        {
            Color green = C(0.12f, 0.3f, 0.16f), cream = C(.95f, .92f, .82f);
            // The bottle is nudged 0.02 toward the shelf centre on either side.
            Vector3 p = at + new Vector3(0, 0, side * -0.02f);
            b.Cyl(Layer.Shiny, green, p + new Vector3(0, 0.11f, 0), 0.075f, 0.22f);        // body
            b.Cone(Layer.Shiny, green, p + new Vector3(0, 0.255f, 0), 0.075f, 0.07f);      // shoulder
            b.Cyl(Layer.Shiny, green, p + new Vector3(0, 0.31f, 0), 0.026f, 0.08f);        // neck
            b.Cyl(Layer.Shiny, Gold, p + new Vector3(0, 0.33f, 0), 0.03f, 0.06f);           // foil
            // Radius 0.077 against the body's 0.075, so the label band shows just outside the
            // glass.
            b.Cyl(Layer.Solid, cream, p + new Vector3(0, 0.10f, 0), 0.077f, 0.07f);         // label
            for (int g = 0; g < 2; g++)
            {                                                                               // flanking glasses
                // The glasses go toward the centre, 0.11 and 0.19 from the anchor, and 0.08 toward
                // negative x from the bottle.
                Vector3 glass = at + new Vector3(-0.08f, 0, side * -(0.11f + g * 0.08f));
                b.Cyl(Layer.Shiny, White, glass + new Vector3(0, 0.004f, 0), 0.05f, 0.008f);
                b.Cyl(Layer.Shiny, White, glass + new Vector3(0, 0.05f, 0), 0.008f, 0.09f);
                // The cone is flipped 180° so the bowl opens upward above the stem.
                b.Cone(Layer.Shiny, C(.95f, .85f, .5f), glass + new Vector3(0, 0.13f, 0), 0.06f, 0.08f,
                    Quaternion.Euler(180, 0, 0));
            }
        }

        // --- dot-matrix words, a 5x7 grid of lit dots per letter ---
        private static void DotText(Baker b, string text, float zLeft, float yTop, float pitch, Color[] colours)
        {
            // Dots are drawn at a fixed x just in front of the sign board, starting at zLeft and
            // moving toward negative z.
            float x = -0.332f, z = zLeft;
            int letter = 0;
            // Each dot is 78% of the pitch, so neighbouring dots never touch.
            float bulb = pitch * 0.78f;
            foreach (char ch in text)
            {
                // Each glyph must hold 7 row strings of at least 5 characters, where '1' marks a
                // lit dot. A character missing from Dots draws nothing, but still advances z and
                // so leaves a gap.
                if (Dots.TryGetValue(ch, out string[] rows))
                {
                    for (int row = 0; row < 7; row++)
                        for (int col = 0; col < 5; col++)
                            if (rows[row][col] == '1')
                            {
                                Vector3 at = new Vector3(x, yTop - row * pitch, z - col * pitch);
                                // The phase comes from -at.z, so the wave runs along the shelf
                                // instead of flashing every dot at once. Colours cycle per drawn
                                // letter.
                                b.Light(at, bulb, colours[letter % colours.Length], Blinky.Wave, 0,
                                    -at.z, 1f, 0f);
                            }
                    // Counted only for characters that were drawn, so gaps don't skip a colour.
                    letter++;
                }
                // Five columns plus one blank column make six pitches per character.
                z -= 6 * pitch;
            }
        }

        // A plank of shelf material behind a lit sign, the way real LED lettering is pinned to a
        // board, sized to the words rather than spanning the shelf.
        private static void SignBoard(Baker b, float zLeft, float zRight, Color c, float yTop, float pitch)
        {
            // The board is centred on row 3, the middle of the seven rows. It is 7 pitches tall
            // plus 0.05 of margin and spans exactly zLeft to zRight.
            b.Box(Layer.Solid, c, new Vector3(-0.32f, yTop - pitch * 3f, (zLeft + zRight) * 0.5f),
                new Vector3(0.016f, pitch * 7f + 0.05f, Mathf.Abs(zLeft - zRight)));
        }

        /// <summary>
        /// Lays out two words side by side, one on each side of the shelf centre with a 2×drop gap
        /// between them. Each word sits on its own board.
        /// </summary>
        private static void Words(Baker b, string left, string right, Color[] letters, Color board)
        {
            float pitch = 0.026f, drop = 0.18f;
            // n letters put dot centres from 0 to (n-1)·6+4 pitches, that is (6n-2)·pitch. For
            // example, 5 letters give 28 × 0.026 = 0.728.
            float leftWidth = (left.Length * 6f - 2f) * pitch;   // left word, on its own board
            float rightWidth = (right.Length * 6f - 2f) * pitch; // right word
            // scale the pairs together, never different ratios, else they drift off the shelf line
            float s = Mathf.Min(1f, (Edge - 0.03f) / (drop + Mathf.Max(leftWidth, rightWidth) + 0.03f));
            // One shared factor s keeps the dot pitch, gap and widths in proportion. For example,
            // if Edge - 0.03 were 0.75 with a 5-letter word, s = 0.75 / (0.18 + 0.728 + 0.03) ≈
            // 0.8. The 0.01 to 0.03 board margins below stay unscaled.
            pitch *= s; drop *= s; leftWidth *= s; rightWidth *= s;
            float top = ShelfFrame.Top - 0.1f;
            // The left board runs from drop to drop+leftWidth+0.03. Its text starts 0.02 inside
            // the outer end and finishes 0.01 short of drop.
            SignBoard(b, drop + leftWidth + 0.03f, drop, board, top, pitch);
            // The right board mirrors the left. Its text starts 0.02 past -drop and ends 0.01
            // inside the board's far end.
            SignBoard(b, -drop, -drop - rightWidth - 0.03f, board, top, pitch);
            DotText(b, left, drop + leftWidth + 0.01f, top, pitch, letters);
            DotText(b, right, -drop - 0.02f, top, pitch, letters);
        }

        // --- LED bulb string ---
        private static void LedString(Baker b, Color[] colours, ShelfLook look, bool bottom)
        {
            // More Amount packs the bulbs closer: Amount 1 gives 0.085 and Amount 4 gives 0.0425.
            // The 0.7 floor caps the spacing near 0.121 for small or zero amounts and avoids a
            // division by zero.
            float gap = 0.085f / Mathf.Max(.7f, Mathf.Sqrt(look.Amount));
            // The run stays 0.025 inside each shelf end and hangs 0.03 below the shelf top.
            float x = -0.345f, y = ShelfFrame.Top - 0.03f, w = ShelfFrame.HalfLength - 0.025f;
            int i = 0;
            // The 0.001 slack keeps the last bulb at +w despite the rounding that builds up from
            // adding gap again and again.
            for (float z = -w; z <= w + 0.001f; z += gap, i++)
            {
                // Sags each bulb by up to 0.012, giving the strand a gentle scalloped droop.
                float dip = Mathf.Abs(Mathf.Sin(i * 0.5f)) * 0.012f;
                LedBulb(b, colours[i % colours.Length], new Vector3(x, y - dip, z));
            }
            int j = 1;
            // The corner runs drop from one gap below the top strip while above y = 3.03. The
            // colours are offset by one between the two sides.
            for (float dy = y - gap; dy > 3.03f; dy -= gap, j++)
            {                       // and down the two corners
                LedBulb(b, colours[j % colours.Length], new Vector3(x, dy, w));
                LedBulb(b, colours[(j + 1) % colours.Length], new Vector3(x, dy, -w));
            }
            // optionally one straight bulb run along the counter's front edge
            if (bottom)
            {
                int k = 0;
                // The counter run is straight, with no dip, at fixed x = -0.67 and y = 2.978.
                for (float z = -w; z <= w + 0.001f; z += gap, k++)
                    LedBulb(b, colours[k % colours.Length], new Vector3(-0.67f, 2.978f, z));
            }
        }

        // one small LED bulb
        private static void LedBulb(Baker b, Color c, Vector3 at)
        {
            b.Add(MeshKit.Bulb, Layer.Solid, c, at, Quaternion.identity, Vector3.one * 0.032f);
        }

        // segment bits per glyph: bit0 top, 1 top-right, 2 bottom-right, 3 bottom, 4 bottom-left,
        // 5 top-left, 6 middle, the ordering of a seven-segment display
        private static int Mask(char ch)
        {
            // Any character not listed returns 0, and Seg draws nothing for it. '5' and 'S' share
            // a mask, as do '0' and 'O', so they render the same.
            switch (ch)
            {
                case '0': return 0b0111111;
                case '1': return 0b0000110;
                case '2': return 0b1011011;
                case '3': return 0b1001111;
                case '4': return 0b1100110;
                case '5': return 0b1101101;
                case '6': return 0b1111101;
                case '7': return 0b0000111;
                case '8': return 0b1111111;
                case '9': return 0b1101111;
                case 'S': return 0b1101101;
                case 'H': return 0b1110110;
                case 'O': return 0b0111111;
                case 'P': return 0b1110011;
                default: return 0;
            }
        }

        // big glowing seven-segment readout, from chunky Baker bars, not live numerals
        internal static void Segments(Baker b, Layer layer, Color c, string text, float zCenter, float yCenter,
            float height)
        {
            // For height 0.36, as in the year readout, this gives glyph width 0.198, thickness
            // 0.0468, gap 0.1152 and pitch 0.3132.
            float digitW = height * 0.55f;                  // width of one glyph
            float thick = height * 0.13f;                   // segment thickness
            float gap = height * 0.32f;                     // gap between glyphs
            float pitch = digitW + gap;                     // left to right along the shelf, whatever the width
            // Centres the string on zCenter. For example, 4 characters at pitch 0.3132 start at z0
            // ≈ 0.47 and step through 0.157, -0.157 and -0.47.
            float z0 = zCenter + (text.Length - 1) * pitch * 0.5f, x = -0.322f;
            for (int i = 0; i < text.Length; i++)
            {
                // Upper-casing first lets lowercase s, h, o and p hit the letter masks.
                int m = Mask(char.ToUpperInvariant(text[i]));
                float dz = z0 - i * pitch;                  // so 'S' reads correctly left to right
                // Horizontal bars sit at v = +h/2, -h/2 and 0 with length digitW. Vertical bars
                // sit at u = ±digitW/2 and v = ±h/4 with length h/2.
                Seg(b, layer, c, m, 0, x, dz, yCenter, 0f, height * 0.5f, digitW, thick, true);
                Seg(b, layer, c, m, 1, x, dz, yCenter, digitW * 0.5f, height * 0.25f, height * 0.5f, thick, false);
                Seg(b, layer, c, m, 2, x, dz, yCenter, digitW * 0.5f, -height * 0.25f, height * 0.5f, thick, false);
                Seg(b, layer, c, m, 3, x, dz, yCenter, 0f, -height * 0.5f, digitW, thick, true);
                Seg(b, layer, c, m, 4, x, dz, yCenter, -digitW * 0.5f, -height * 0.25f, height * 0.5f, thick, false);
                Seg(b, layer, c, m, 5, x, dz, yCenter, -digitW * 0.5f, height * 0.25f, height * 0.5f, thick, false);
                Seg(b, layer, c, m, 6, x, dz, yCenter, 0f, 0f, digitW, thick, true);
            }
        }
        private static void Seg(Baker b, Layer layer, Color c, int mask, int bit, float x, float zc,
            float yc, float u, float v, float len, float t, bool horizontal)
        {
            // Returns early when this segment's bit is clear in the glyph mask.
            if ((mask & (1 << bit)) == 0) return;
            // Each bar is t/2 longer than its nominal length, so adjacent bars overlap at the
            // corners instead of leaving notches. The depth is a fixed 0.012.
            Vector3 size = horizontal ? new Vector3(0.012f, t, len + t * 0.5f) : new Vector3(0.012f, len + t * 0.5f, t);
            // Positive u is subtracted from z, matching the glyph order that advances toward
            // negative z.
            b.Box(layer, c, new Vector3(x, yc + v, zc - u), size);
        }

        // --- ICONS: money sign and lightning bolt ---
        private static void DollarIcon(Baker b, Vector3 c, Color col)
        {
            // A neon dollar sign built from a neon "S" and a vertical tube
            float r = 0.17f;
            // The S is offset 0.3r toward positive z and 0.5r down from the icon centre. The bar
            // spans ±0.68r (about ±0.116) vertically with thickness r·0.085 ≈ 0.014.
            NeonText(b, "S", c.x, c.z + 0.3f * r, c.y - r * 0.5f, r, col);            // the stroke
            NeonTube(b, new Vector3(c.x, c.y - r * 0.68f, c.z), new Vector3(c.x, c.y + r * 0.68f, c.z),
                col, r * 0.085f);                                                     // its bar
        }
        private static void BoltIcon(Baker b, Vector3 c, Color col)
        {
            // Four corner points give three tubes, because each tube joins point i to point i+1.
            // The zig-zag drops from the top to a horizontal jog at y = 0.01 and then to the
            // bottom. The x values are negated into z.
            float[] xs = { -0.035f, 0.035f, -0.02f, 0.045f }, ys = { 0.11f, 0.01f, 0.01f, -0.11f };
            for (int i = 0; i + 1 < xs.Length; i++)
                NeonTube(b, new Vector3(c.x, c.y + ys[i], c.z - xs[i]), new Vector3(c.x, c.y + ys[i + 1], c.z - xs[i + 1]), col, 0.016f);
        }

        private static void CashRegister(Baker b, Vector3 at)
        {
            Color body = C(0.22f, 0.24f, 0.28f), key = C(.85f, .85f, .82f), dark = C(.15f, .16f, .18f);
            b.Box(Layer.Solid, body, at + new Vector3(0, 0.06f, 0), new Vector3(0.24f, 0.12f, 0.28f));       // base
            // The base is 0.24 deep, so its front face is at -0.12. The 0.006-thick drawer centred
            // at -0.121 stands 0.004 proud of it.
            b.Box(Layer.Solid, dark, at + new Vector3(-0.121f, 0.035f, 0), new Vector3(.006f, .04f, .22f));  // drawer
            b.Box(Layer.Solid, body, at + new Vector3(0.02f, 0.15f, 0), new Vector3(0.18f, 0.07f, 0.26f),
                Quaternion.Euler(0, 0, 18));
            // Keys share the top's 18° tilt. Each row steps 0.03 in x and 0.01 up, about tan 18°
            // (0.325), so rows follow the slope. The first row's fourth key is red.
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 4; col++)
                    b.Box(Layer.Solid, row == 0 && col == 3 ? C(.9f, .3f, .25f) : key,
                        at + new Vector3(-0.025f + row * 0.03f, 0.19f + row * 0.01f, -0.06f + col * 0.04f),
                        new Vector3(.022f, .012f, .026f), Quaternion.Euler(0, 0, 18));
            b.Cyl(Layer.Solid, body, at + new Vector3(0.06f, 0.24f, 0), 0.03f, 0.08f);                      // neck
            b.Box(Layer.Solid, body, at + new Vector3(0.05f, 0.30f, 0), new Vector3(.03f, .07f, .16f));    // display arm
            // The arm's front face is at 0.05 - 0.015 = 0.035. The 0.004-thick display centred at
            // 0.034 straddles it, so the glowing panel shows.
            b.Box(Layer.Glow, C(.3f, 1f, .45f), new Vector3(at.x + 0.034f, at.y + 0.30f, at.z),
                new Vector3(.004f, .045f, .13f));                                                          // display
            b.Cyl(Layer.Solid, White, at + new Vector3(0.09f, 0.14f, 0.10f), 0.05f, 0.04f, Quaternion.Euler(90, 0, 0)); // receipt roll
        }
        private static void Trophy(Baker b, Vector3 at)
        {
            Color dark = C(.12f, .1f, .08f);
            b.Box(Layer.Solid, dark, at + new Vector3(0, 0.035f, 0), new Vector3(0.12f, 0.07f, 0.12f));      // foot
            // The foot's half-width is 0.06, so the plate at -0.061 sits on its front face.
            b.Box(Layer.Shiny, Gold, at + new Vector3(-0.061f, 0.035f, 0), new Vector3(.004f, .03f, .07f));  // nameplate
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.10f, 0), 0.03f, 0.07f);                           // stem
            // Both cones are flipped 180° so they widen upward into the cup.
            b.Cone(Layer.Shiny, Gold, at + new Vector3(0, 0.15f, 0), 0.08f, 0.04f, Quaternion.Euler(180, 0, 0));
            b.Cone(Layer.Shiny, Gold, at + new Vector3(0, 0.24f, 0), 0.17f, 0.16f, Quaternion.Euler(180, 0, 0)); // cup
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.32f, 0), 0.18f, 0.015f);                          // lip
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i <= 6; i++)
                {                                                                                            // handle arcs
                    // Seven balls per side step A from 0 to π. Height goes from 0.295 down to
                    // 0.205, and the arc bulges out to 0.125 from the centre at A = π/2, tracing a
                    // C-shaped handle.
                    float A = Mathf.PI * i / 6f;
                    b.Ball(Layer.Shiny, Gold, at + new Vector3(0, 0.25f + Mathf.Cos(A) * 0.045f,
                        side * (0.085f + Mathf.Sin(A) * 0.04f)), 0.016f);
                }
        }
        private static void GoldBars(Baker b, Vector3 at)
        {
            Vector3 s = new Vector3(0.07f, 0.035f, 0.14f);
            // Two bars lie side by side with small opposite yaws. The third rests on top at 0.018
            // + 0.035 = 0.053, turned 80° to cross them, and is slightly darker so it reads apart.
            b.Box(Layer.Shiny, Gold, at + new Vector3(0, 0.018f, 0.045f), s, Yaw(8));
            b.Box(Layer.Shiny, Gold, at + new Vector3(0, 0.018f, -0.045f), s, Yaw(-6));
            b.Box(Layer.Shiny, ShelfFrame.Darker(Gold, 0.92f), at + new Vector3(0, 0.053f, 0), s, Yaw(80));
        }

        // --- CHRISTMAS ---
        private static void GingerbreadHouse(Baker b, Vector3 at, System.Random r)
        {
            Color brown = C(.62f, .36f, .16f), ice = C(.97f, .97f, .98f), door = C(.35f, .18f, .08f);
            // The house body tops out at 0.22. The two iced roof panels lean ±38° toward each
            // other above it, and the thin end boxes at z = ±0.172 sit just beyond the body's 0.17
            // half-length.
            b.Box(Layer.Solid, brown, at + new Vector3(0, 0.11f, 0), new Vector3(0.24f, 0.22f, 0.34f));
            b.Box(Layer.Solid, ice, at + new Vector3(-0.07f, 0.27f, 0), new Vector3(.19f, .025f, .38f), Quaternion.Euler(0, 0, 38));
            b.Box(Layer.Solid, ice, at + new Vector3(0.07f, 0.27f, 0), new Vector3(.19f, .025f, .38f), Quaternion.Euler(0, 0, -38));
            b.Box(Layer.Solid, brown, at + new Vector3(0, 0.25f, 0.172f), new Vector3(.24f, .08f, .006f), Quaternion.identity);
            b.Box(Layer.Solid, brown, at + new Vector3(0, 0.25f, -0.172f), new Vector3(.24f, .08f, .006f), Quaternion.identity);
            b.Box(Layer.Solid, door, at + new Vector3(0.06f, 0.36f, -0.08f), new Vector3(.05f, .08f, .05f));
            b.Box(Layer.Solid, door, at + new Vector3(-0.121f, 0.06f, 0), new Vector3(.006f, .11f, .07f));
            for (int side = -1; side <= 1; side += 2)
            {
                // Each window glows, and the white bar just in front of it at -0.124 divides the
                // pane.
                b.Box(Layer.Glow, C(1, .82f, .35f), at + new Vector3(-0.122f, 0.14f, side * 0.11f), new Vector3(.004f, .055f, .055f)); // windows
                b.Box(Layer.Solid, ice, at + new Vector3(-0.124f, 0.14f, side * 0.11f), new Vector3(.004f, .06f, .008f));
            }
            Color[] drops = { C(1, .25f, .3f), C(.3f, .85f, .4f), C(1, .85f, .2f), C(.4f, .6f, 1f), White };
            // Nine dots run along z from -0.16 to 0.16. The front row gets all nine and the ridge
            // only the even ones (five), so r is drawn 14 times here.
            for (int i = 0; i < 9; i++)
            {                                                                       // icing dots
                float z = -0.16f + i * 0.04f;
                b.Ball(Layer.Solid, drops[r.Next(drops.Length)], at + new Vector3(-0.14f, 0.20f, z), 0.025f);
                if (i % 2 == 0) b.Ball(Layer.Solid, drops[r.Next(drops.Length)], at + new Vector3(0f, 0.335f, z), 0.025f);
            }
            for (int side = -1; side <= 1; side += 2)
            {                                                                       // red-and-white discs
                // The white disc sits 0.007 in front of the larger red one, giving a two-tone
                // sweet at z = ±0.19 just past the house ends.
                b.Cyl(Layer.Solid, C(.9f, .12f, .15f), at + new Vector3(-0.13f, 0.03f, side * 0.19f), 0.06f, 0.012f, Quaternion.Euler(0, 0, 90));
                b.Cyl(Layer.Solid, White, at + new Vector3(-0.137f, 0.03f, side * 0.19f), 0.035f, 0.004f, Quaternion.Euler(0, 0, 90));
            }
        }
        private static void Nutcracker(Baker b, Vector3 at, Color coat)
        {
            Color black = C(.05f, .05f, .06f), skin = C(.95f, .8f, .68f), buff = C(.95f, .95f, .93f);
            b.Box(Layer.Solid, black, at + new Vector3(0, 0.02f, 0), new Vector3(0.12f, 0.04f, 0.14f));     // boots
            for (int side = -1; side <= 1; side += 2)
            {
                b.Cyl(Layer.Solid, buff, at + new Vector3(0, 0.10f, side * 0.033f), 0.045f, 0.13f);          // leg
                // Arms lean outward by side × -8° on opposite sides.
                b.Cyl(Layer.Solid, coat, at + new Vector3(0, 0.26f, side * 0.085f), 0.04f, 0.15f, Quaternion.Euler(side * -8, 0, 0)); // arm
                b.Ball(Layer.Solid, skin, at + new Vector3(0, 0.18f, side * 0.095f), 0.04f);                 // hand
                // These black balls are at y = 0.43 on the front of the head (head centre 0.41).
                b.Ball(Layer.Solid, black, at + new Vector3(-0.045f, 0.43f, side * 0.022f), 0.013f);         // button
            }
            b.Cyl(Layer.Solid, coat, at + new Vector3(0, 0.26f, 0), 0.14f, 0.18f);                           // jacket
            b.Cyl(Layer.Solid, buff, at + new Vector3(0, 0.20f, 0), 0.145f, 0.02f);                          // collar
            for (int i = 0; i < 3; i++)
                b.Ball(Layer.Shiny, Gold, at + new Vector3(-0.07f, 0.25f + i * 0.035f, 0), 0.014f);          // gold buttons
            b.Ball(Layer.Solid, skin, at + new Vector3(0, 0.41f, 0), 0.11f);                                 // head
            // A squashed buff ball on the front of the face, above the red bar.
            b.Ball(Layer.Solid, buff, at + new Vector3(-0.035f, 0.375f, 0), new Vector3(.06f, .07f, .10f), Quaternion.identity); // moustache
            b.Box(Layer.Solid, C(.7f, .15f, .15f), at + new Vector3(-0.058f, 0.39f, 0), new Vector3(.006f, .008f, .04f));   // smile
            b.Cyl(Layer.Solid, black, at + new Vector3(0, 0.53f, 0), 0.12f, 0.14f);                          // busby
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0, 0.47f, 0), 0.125f, 0.02f);                          // gold trim
            b.Ball(Layer.Shiny, Gold, at + new Vector3(-0.055f, 0.53f, 0), 0.03f);                           // the ball
            b.Ball(Layer.Solid, buff, at + new Vector3(0, 0.62f, 0), new Vector3(.04f, .06f, .04f), Quaternion.identity); // plume
        }
        // --- HALLOWEEN ---
        private static void Cauldron(Baker b, Vector3 at)
        {
            Color iron = C(.07f, .07f, .08f);
            for (int i = 0; i < 3; i++)
            {                                                                       // stubby feet
                // Three feet 120° apart on a circle of radius 0.1.
                float A = i * 120f * Mathf.Deg2Rad;
                b.Cyl(Layer.Solid, iron, at + new Vector3(Mathf.Cos(A) * 0.1f, 0.04f, Mathf.Sin(A) * 0.1f), 0.025f, 0.08f);
            }
            b.Ball(Layer.Solid, iron, at + new Vector3(0, 0.17f, 0), new Vector3(.34f, .25f, .34f), Quaternion.identity);   // kettle
            b.Cyl(Layer.Solid, C(.12f, .12f, .13f), at + new Vector3(0, 0.285f, 0), 0.30f, 0.03f);            // rim
            b.Cyl(Layer.Glow, C(.35f, 1, .3f), at + new Vector3(0, 0.29f, 0), 0.26f, 0.012f);                // brew
            // A fixed seed of 77 gives the same bubble layout every time and leaves the caller's
            // Random stream untouched.
            var r = new System.Random(77);                                                      // bubbles
            for (int i = 0; i < 10; i++)
            {
                // An angle over a full turn and a radius up to 0.1 keep bubbles inside the 0.26
                // brew disc. Each bubble gets a random size, height and phase.
                float A = (float)r.NextDouble() * 6.283f, R = (float)r.NextDouble() * 0.1f;
                b.Light(at + new Vector3(Mathf.Cos(A) * R, 0.30f + (float)r.NextDouble() * 0.02f, Mathf.Sin(A) * R),
                    0.025f + (float)r.NextDouble() * 0.015f, C(.35f, 1, .3f), Blinky.Twinkle, 0,
                    (float)r.NextDouble(), 1f, 0f);
            }
            b.Cyl(Layer.Solid, Wood, at + new Vector3(0.04f, 0.35f, 0.03f), 0.018f, 0.24f, Quaternion.Euler(20, 0, -18)); // wand
            for (int i = 0; i < 3; i++)                                                            // flame for heat
                b.Light(at + new Vector3(-0.03f + i * 0.03f, 0.035f, (i - 1) * 0.04f), 0.03f, C(1f, .55f, .1f), Blinky.Flame, 0, i * 0.3f, 1.8f, 0f);
        }
        private static void BlackCat(Baker b, Vector3 at, float yaw)
        {
            Quaternion q = Yaw(yaw);
            Color fur = C(.05f, .05f, .06f);
            // The body offset is vertical only, so it needs no rotation; its shape is still turned
            // by q.
            b.Ball(Layer.Solid, fur, at + new Vector3(0, 0.08f, 0), new Vector3(0.12f, 0.16f, 0.10f), q);      // body
            b.Ball(Layer.Solid, fur, at + q * new Vector3(-0.02f, 0.20f, 0), 0.09f);                           // head
            for (int side = -1; side <= 1; side += 2)
            {
                b.Cone(Layer.Solid, fur, at + q * new Vector3(-0.015f, 0.255f, side * 0.025f), 0.03f, 0.04f, q * Quaternion.Euler(side * -15, 0, 0)); // ear
                // Eyes sit on the head's negative-x side, the direction the cat faces.
                b.Ball(Layer.Glow, C(.75f, 1, .25f), at + q * new Vector3(-0.06f, 0.205f, side * 0.018f), new Vector3(.008f, .016f, .014f), q); // EYE
                b.Ball(Layer.Solid, fur, at + q * new Vector3(-0.05f, 0.015f, side * 0.025f), new Vector3(.04f, .025f, .025f), q);  // paw
            }
            for (int i = 0; i < 7; i++)
            {                                                                       // tail, offset from body
                // Seven balls climb 0.03 each from 0.02 to 0.20 while A runs from 0 to 0.9π. The
                // tail curls out to 0.10 behind the body in x and drifts from z = 0.02 toward
                // about 0.059.
                float A = i / 6f * Mathf.PI * 0.9f;
                b.Ball(Layer.Solid, fur, at + q * new Vector3(0.06f + Mathf.Sin(A) * 0.04f, 0.02f + i * 0.03f,
                    0.04f - Mathf.Cos(A) * 0.02f), 0.025f);
            }
        }
    }
}

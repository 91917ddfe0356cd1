/*
 * Builds seasonal shelf figures out of simple shapes. Each figure method hands cones, cylinders,
 * lights and sparks to a Baker at offsets from an anchor point at, so the whole figure moves when
 * at changes. Figures that vary take a System.Random from the caller and draw from it in a fixed
 * order, so the same generator state gives the same figure. The catalogue lists every selectable
 * piece per ShelfTheme with a key, a shown name and a description. The colour palettes and letter
 * tables sit alongside as shared static data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShopItems
{
    /// <summary>
    /// The seasonal decoration kits. Every figure is a handful of primitives, some of them
    /// blinking on their own clock.
    /// </summary>
    internal static partial class Themes
    {
        // ---------- Spring - the little flower pots ----------

        private static void SunflowerPot(Baker b, Vector3 at, float lean)
        {
            // The pot body is a cone, turned upside down by the 180° turn about X, with its centre
            // 0.080 above at. TulipPot repeats the same pot with a slightly different clay.
            Color clay = C(0.74f, 0.40f, 0.24f);
            b.Cone(Layer.Solid, clay, at + new Vector3(0f, 0.080f, 0f),
                0.22f, 0.16f, Quaternion.Euler(180f, 0f, 0f));
            // The rim is a thin disc at 0.155, wider than the soil (0.24 against 0.20).
            // ShelfFrame.Darker with 0.85 shades it darker than the clay, so it reads as a
            // lip.
            b.Cyl(Layer.Solid, ShelfFrame.Darker(clay, 0.85f),
                at + new Vector3(0f, 0.155f, 0f), 0.24f, 0.030f);
            // The soil sits 0.003 below the rim's centre and is narrower, so the rim shows as a
            // ring around it.
            b.Cyl(Layer.Solid, C(0.20f, 0.13f, 0.08f),
                at + new Vector3(0f, 0.152f, 0f), 0.20f, 0.020f);               // the soil
            // Both flowers start at 0.160, just above the soil, and lean pushes them apart along z
            // in opposite directions by different amounts. For example, lean 1 puts this one at z
            // +0.030 and the next at −0.050; lean 0 leaves both at z 0, only ±0.020 apart in x.
            Sunflower(b, at + new Vector3(0.020f, 0.160f, lean * 0.030f), 0.48f, 0.20f);
            // The second flower's two size arguments are both smaller than the first's (0.34 and
            // 0.15 against 0.48 and 0.20).
            Sunflower(b, at + new Vector3(-0.020f, 0.160f, -lean * 0.050f), 0.34f, 0.15f);
        }

        // A tulip pot: nine tulips of random height set out in a spiral, in five colours.
        private static void TulipPot(Baker b, Vector3 at, System.Random r)
        {
            // This is the same pot as in SunflowerPot, with body, rim and soil at the same heights
            // and sizes; only the clay is a shade darker.
            Color clay = C(0.72f, 0.38f, 0.22f);
            b.Cone(Layer.Solid, clay, at + new Vector3(0f, 0.080f, 0f),
                0.22f, 0.16f, Quaternion.Euler(180f, 0f, 0f));
            b.Cyl(Layer.Solid, ShelfFrame.Darker(clay, 0.85f),
                at + new Vector3(0f, 0.155f, 0f), 0.24f, 0.030f);
            b.Cyl(Layer.Solid, C(0.20f, 0.13f, 0.08f),
                at + new Vector3(0f, 0.152f, 0f), 0.20f, 0.020f);               // the soil
            // These five colours equal the first five of TulipColors, in the same order, so the
            // sixth, near-white tulip colour never appears in this pot.
            Color[] colours =
            {
                C(1.00f, 0.25f, 0.30f), C(1.00f, 0.85f, 0.20f), C(0.98f, 0.55f, 0.75f),
                C(1.00f, 0.55f, 0.15f), C(0.75f, 0.45f, 1.00f),
            };
            for (int i = 0; i < 9; ++i)
            {
                // Each stem turns 2.4 radians further round than the one before, close to the
                // golden angle, so neighbouring stems do not line up in rows.
                float a = i * 2.4f;
                // Stem 0 stands in the middle, and the rest sit on three rings chosen by i % 3:
                // radius 0.035, 0.053 or 0.071. For i = 4 the angle is 9.6 radians and the radius
                // is 0.035 + 0.018 = 0.053.
                float rr = i == 0 ? 0f : 0.035f + (i % 3) * 0.018f;
                Vector3 stem = at + new Vector3(Mathf.Cos(a) * rr, 0.160f, Mathf.Sin(a) * rr);
                // One draw from r per tulip sets the random height, from 0.22 up to just under
                // 0.34, so nine draws are taken per pot. Colour index i % 5 runs
                // 0,1,2,3,4,0,1,2,3, so the first four colours appear twice.
                Tulip(b, stem, 0.22f + (float)r.NextDouble() * 0.12f,
                    colours[i % colours.Length], 1.0f);
            }
        }

        // ---------- New Year - fireworks and the champagne tower ----------

        // A firework burst: a spark at the launch point and fourteen rays of four sparks
        // each, in two alternating colours.
        static void FireworkLights(Baker b, Vector3 at, Color c1, Color c2, float delay)
        {
            // The launch spark uses White and colour c1, with step 0 where the ray sparks below
            // pass their own step i.
            b.Spark(at, 0.040f, White, c1, 0, delay); // the launch point
            // The loop runs 14 times, and ray n is placed at n fourteenths of a full turn.
            // Odd rays are turned 0.1 radian further so the two colour sets do not sit exactly
            // symmetric.
            for (int n = 0; n < 14; ++n)
            {
                float ang = n * Mathf.PI * 2f / 14f + (n % 2) * 0.1f;
                for (int i = 1; i <= 4; ++i)
                {
                    // Sparks step out 0.052 apart along a ray and shrink as they go: sizes 0.024,
                    // 0.022, 0.020 and 0.018 for i = 1 to 4, the last reaching 0.208 from the
                    // launch point.
                    float d = i * 0.052f;
                    // x stays 0, so the whole burst lies flat in the y–z plane, facing along x;
                    // angle 0 points straight along +z.
                    Vector3 p = at + new Vector3(0f,
                        Mathf.Sin(ang) * d, Mathf.Cos(ang) * d);
                    // Even rays use c1 as the first colour and c2 as the second, and odd rays swap
                    // them, which gives the two alternating ray colours.
                    b.Spark(p, 0.026f - i * 0.002f,
                        n % 2 == 0 ? c1 : c2, n % 2 == 0 ? c2 : c1, i, delay);
                }
            }
        }

        // A champagne tower on a gold base: three rows of glasses, three, two and one of
        // them, each a base, a stem and a bowl with an amber drop inside and a twinkle
        // over it; the twinkles come one after the other.
        private static void ChampagneTower(Baker b, Vector3 at)
        {
            Color glass = C(0.85f, 0.90f, 0.95f);
            Color amber = C(1.00f, 0.85f, 0.45f);
            // The gold disc is the tower's base, and the bottom row of glasses starts at 0.016,
            // the disc's thickness argument.
            b.Cyl(Layer.Shiny, Gold, at + new Vector3(0f, 0.008f, 0f), 0.46f, 0.016f);
            int[] per = { 3, 2, 1 };
            for (int row = 0; row < 3; ++row)
            {
                // Rows rise 0.150 apart (0.100 scaled by 1.5), giving y = 0.016, 0.166 and 0.316
                // for the three rows.
                float y = 0.016f + row * 0.100f * 1.5f;
                for (int g = 0; g < per[row]; ++g)
                {
                    // Glasses in a row are centred on at along z and spaced 0.1275 apart. Three
                    // give −0.1275, 0 and +0.1275, two give ±0.06375, and one sits at 0.
                    float z = (g - (per[row] - 1) * 0.5f) * 0.085f * 1.5f;
                    Vector3 p = at + new Vector3(0f, y, z);
                    // Each glass is built upward from p: a foot disc, a thin stem, an upturned
                    // cone for the bowl, then a thin glowing amber disc near the bowl's top.
                    b.Cyl(Layer.Shiny, glass, p + new Vector3(0f, 0.0045f, 0f), 0.0675f, 0.009f);
                    b.Cyl(Layer.Shiny, glass, p + new Vector3(0f, 0.060f, 0f), 0.0105f, 0.105f);
                    b.Cone(Layer.Shiny, glass, p + new Vector3(0f, 0.1275f, 0f),
                        0.1275f, 0.045f, Quaternion.Euler(180f, 0f, 0f));
                    b.Cyl(Layer.Glow, amber, p + new Vector3(0f, 0.1455f, 0f), 0.105f, 0.004f);
                    // The twinkle offset grows by 0.23 per glass index row*3+g. That gives 0, 1,
                    // 2 on the bottom row, 3, 4 in the middle and 6 on top, so the top glass comes
                    // 1.38 after the first.
                    b.Light(p + new Vector3(-0.010f, 0.1575f, 0f), 0.014f, White,
                        Blinky.Twinkle, 0, (row * 3 + g) * 0.23f, 1f, 0f);
                }
            }
        }

        // ---------- the mirror ball, for the year kit ----------

        // Twelve little twinkles scattered over the front half of a mirror ball.
        private static void MirrorSparkles(Baker b, Vector3 c, float radius, System.Random r)
        {
            for (int i = 0; i < 12; ++i)
            {
                // The value goes through Deg2Rad, so Rn's result is taken as degrees. Between 100°
                // and 260° the cosine is negative, so sparkles land on the −x side of the ball.
                float ang = Rn(r, 100f, 260f) * Mathf.Deg2Rad;
                float up = Rn(r, -0.8f, 0.8f);
                // ring is the radius of the circle at height up on a unit sphere, so (cos·ring,
                // up, sin·ring) has length 1. For example, up 0.6 gives ring 0.8.
                float ring = Mathf.Sqrt(1f - up * up);
                // Scaling by radius + 0.004 puts each twinkle just outside the ball's surface
                // instead of inside it.
                Vector3 p = c + new Vector3(Mathf.Cos(ang) * ring, up, Mathf.Sin(ang) * ring)
                    * (radius + 0.004f);
                // The fifth argument of Light is drawn with bounds 0 and 1, which staggers the
                // twelve twinkles against each other.
                b.Light(p, 0.018f, White, Blinky.Twinkle, 0, Rn(r, 0f, 1f), 1f, 0f);
            }
        }

        /// <summary>
        /// Each entry gives a theme, a key, a shown name and a description. Keys such as Fill,
        /// Sign, Lights and Bots occur under several themes, so a key alone does not pick out one
        /// entry. Entries stay grouped by theme in list order.
        /// </summary>
        internal static readonly List<Piece> Catalog = new List<Piece>
        {
            P(ShelfTheme.Classic, "Tags",   "Price Tags",    "Little price tags along the boards."),
            P(ShelfTheme.Classic, "Neon",   "Neon Sign",     "EXTRA SHOP in neon tubes on the header."),
            P(ShelfTheme.Classic, "Marquee","Las Vegas Lights","Bulbs that run round the sign, and two yellow rings that spin round a neon sign (stars, or a dollar and a lightning bolt on the 2nd shelf)."),
            P(ShelfTheme.Classic, "Trim",   "Neon Trim",     "Thin neon tubes along the front edges."),
            P(ShelfTheme.Classic, "Bots",   "Little Robots", "Little robots in team colours on the ledge, waving and chatting."),
            P(ShelfTheme.Classic, "Gumball","Gumball Machine","A gumball machine full of gumballs (a cash register on the 2nd shelf)."),
            P(ShelfTheme.Classic, "Plant",  "Potted Plant",  "A tall plant in a pot (a gold trophy and gold bars on the 2nd shelf)."),
            P(ShelfTheme.Classic, "Fill",   "More Figures",  "More robots, plants, gold and gumball machines in the free places on the ledge (a long shelf gets the most)."),

            P(ShelfTheme.Christmas, "Garland",  "Garland",     "A green garland along the ledge with coloured bulbs in it (they do not light up or blink)."),
            P(ShelfTheme.Christmas, "Lights",   "LED Lights",  "Coloured bulbs in a frame round the header: along the top and down both sides (they do not light up or blink)."),
            P(ShelfTheme.Christmas, "Tree",     "Tree",        "A Christmas tree with baubles, a gold star and lights slowly running up it (a gingerbread house on the 2nd shelf)."),
            P(ShelfTheme.Christmas, "Sign",     "Merry Christmas", "MERRY CHRISTMAS in little lights, with a glimmer passing over it from left to right."),
            P(ShelfTheme.Christmas, "Snowman",  "Snowmen",     "Two snowmen with hat, scarf and carrot nose (two nutcrackers on the 2nd shelf)."),
            P(ShelfTheme.Christmas, "Gifts",    "Gifts",       "Wrapped presents with ribbons and bows."),
            P(ShelfTheme.Christmas, "Snow",     "Snow",        "Snow on top of the shelf and on the ledge."),
            P(ShelfTheme.Christmas, "Canes",    "Candy Canes", "Red and white striped corner posts with a hook."),
            P(ShelfTheme.Christmas, "Globes",   "Snow Globes", "Glass snow globes on the ledge, the snow inside keeps swirling."),
            P(ShelfTheme.Christmas, "Snowfall", "Snowfall",    "Soft snow falls from the lamps in every compartment of the shelf."),
            P(ShelfTheme.Christmas, "Awning",   "Awning",      "A red and white striped market awning over the front of the shelf."),
            P(ShelfTheme.Christmas, "Fill",     "More Figures","More gifts and snow globes in the free places on the ledge (a long shelf gets the most)."),

            P(ShelfTheme.Halloween, "Pumpkins", "Pumpkins",       "Carved pumpkins with flickering candle light inside; the big ones wear a witch hat (a pumpkin pile on the 2nd shelf)."),
            P(ShelfTheme.Halloween, "Ghost",    "Ghost",          "A little ghost that floats up and down (a bubbling cauldron on the 2nd shelf)."),
            P(ShelfTheme.Halloween, "Lights",   "Spooky Lights",  "Orange, purple and green bulbs in a frame round the header: along the top, down both sides and along the ledge (they do not light up or blink)."),
            P(ShelfTheme.Halloween, "Sign",     "Happy Halloween","HAPPY HALLOWEEN in little lights, with a glimmer passing over it from left to right."),
            P(ShelfTheme.Halloween, "Bats",     "Bats",           "Bats hanging under the ledge."),
            P(ShelfTheme.Halloween, "Webs",     "Cobwebs",        "Cobwebs in the top corners."),
            P(ShelfTheme.Halloween, "Candles",  "Candles",        "Candles that flicker, with sparks drifting up."),
            P(ShelfTheme.Halloween, "Friends",  "Friendly Ghosts","Two more little ghosts with a smile, floating along (two black cats on the 2nd shelf)."),
            P(ShelfTheme.Halloween, "Candy",    "Candy Buckets",  "Pumpkin buckets full of sweets."),
            P(ShelfTheme.Halloween, "Grave",    "Gravestone And Skull","A little gravestone and a skull with glowing green eyes (two gravestones on the 2nd shelf)."),
            P(ShelfTheme.Halloween, "Mask",     "Spooky Mask",    "A white mask hanging on a nail at the side of the shelf."),
            P(ShelfTheme.Halloween, "Fill",     "More Figures",   "More pumpkins, candy buckets and skulls in the free places on the ledge (a long shelf gets the most)."),

            P(ShelfTheme.Spring, "Flowers",    "Flower Box",      "Two planters with big flowers: sunflowers, daisies and tulips (tulips and daisies in other colours on the 2nd shelf)."),
            P(ShelfTheme.Spring, "Butterflies","Butterflies",     "Colourful butterflies that float gently up and down."),
            P(ShelfTheme.Spring, "Birdhouse",  "Birdhouse",       "A birdhouse on a post in the middle with a bird on the roof (a lotus pond with a frog on the 2nd shelf)."),
            P(ShelfTheme.Spring, "Birds",      "Birds",           "Little birds sitting on the planters and flying above the ledge; now and then they whistle music notes that float up and fade away."),
            P(ShelfTheme.Spring, "Bots",       "Little Robots",   "Little robots doing the gardening; a bird sits on one of their heads."),
            P(ShelfTheme.Spring, "Garden",     "Garden Things",   "Tall sunflowers in pots, a watering can and a beehive with bees (a pot of tulips on the 2nd shelf)."),
            P(ShelfTheme.Spring, "Sky",        "Sun And Clouds",  "A smiling sun with a ring of running lights, and little clouds floating above the ledge."),
            P(ShelfTheme.Spring, "Vines",      "Vines",           "Leaves and little flowers growing down the front posts."),
            P(ShelfTheme.Spring, "Fill",       "More Figures",    "More flower pots and watering cans in the free places on the ledge (a long shelf gets the most)."),

            P(ShelfTheme.Easter, "BigEggs",  "Giant Eggs",       "Big painted eggs with stripes, dots and zigzags (egg baskets on the 2nd shelf)."),
            P(ShelfTheme.Easter, "Nests",    "Egg Nests",        "Nests full of painted eggs."),
            P(ShelfTheme.Easter, "Bunny",    "Bunny",            "A big Easter bunny holding an egg (a jewelled egg on a gold stand on the 2nd shelf)."),
            P(ShelfTheme.Easter, "Sign",     "Happy Easter",     "HAPPY EASTER in little lights, with a glimmer passing over it from left to right."),
            P(ShelfTheme.Easter, "Balloons", "Egg Balloons",     "Egg-shaped balloons that float gently up and down."),
            P(ShelfTheme.Easter, "Chicks",   "Chicks",           "Little yellow chicks."),
            P(ShelfTheme.Easter, "EggLine",  "Egg Garland",      "A string of painted eggs along the ledge."),
            P(ShelfTheme.Easter, "EggHunt",  "Egg Hunt",         "Painted eggs hidden at the foot of the shelf."),
            P(ShelfTheme.Easter, "Fill",     "More Figures",     "More chicks, nests and egg baskets in the free places on the ledge (a long shelf gets the most)."),

            P(ShelfTheme.NewYear, "Year",       "Year Sign",    "The new year in gold numbers on the header."),
            P(ShelfTheme.NewYear, "Disco",      "Mirror Balls", "Two sparkling mirror balls on gold stands (champagne glass towers on the 2nd shelf)."),
            P(ShelfTheme.NewYear, "Fireworks",  "Fireworks",    "Fireworks on the header that pop open, calmly, in changing colours."),
            P(ShelfTheme.NewYear, "Confetti",   "Confetti",     "Confetti on the shelf and the ledge."),
            P(ShelfTheme.NewYear, "Champagne",  "Champagne",    "Bottles and glasses at both ends (floating balloons on the 2nd shelf)."),
            P(ShelfTheme.NewYear, "Fill",       "More Figures", "More balloons and champagne in the free places on the ledge (a long shelf gets the most)."),
        };

        internal static readonly DateTime NewYearOpens = new DateTime(2026, 12, 1);
        internal static readonly DateTime SpringOpens = new DateTime(2027, 2, 1);
        internal static readonly DateTime EasterOpens = new DateTime(2027, 3, 1);

        /// <summary>
        /// These base colours are read by later static fields, which works because static field
        /// initializers in one file run from top to bottom.
        /// </summary>
        private static readonly Color White = C(0.95f, 0.95f, 0.95f);
        private static readonly Color Black = C(0.03f, 0.03f, 0.03f);
        private static readonly Color Gold = C(1.00f, 0.78f, 0.25f);
        private static float _zScale = 1f;

        private static readonly Color Wood = C(0.40f, 0.25f, 0.13f);
        private static readonly Color Leaf = C(0.18f, 0.55f, 0.20f);

        private static readonly List<Vector2> Placed = new List<Vector2>();

        private static readonly Color[] Team =
        {
            C(0.90f, 0.20f, 0.20f), C(0.20f, 0.50f, 0.95f), C(0.25f, 0.80f, 0.30f),
            C(0.95f, 0.80f, 0.20f), C(0.70f, 0.35f, 0.90f), C(1.00f, 0.55f, 0.15f),
        };

        // Neon colours of the sign, and the warm yellow of the light bulbs.
        private static readonly Color NeonCyan = C(0.25f, 0.95f, 1.00f);
        private static readonly Color NeonPink = C(1.00f, 0.25f, 0.65f);
        private static readonly Color BulbWarm = C(1.00f, 0.90f, 0.55f);
        private static readonly Color BulbYellow = C(1.00f, 0.78f, 0.12f);

        // Line-segment letters for EXTRA SHOP (E X T R A / S H O P).
        private static readonly Dictionary<char, float[]> Glyphs = new Dictionary<char, float[]>
        {
            { 'E', new[] { 0f, 0f,  0f, 1f,  0f, 1f, .6f, 1f,  0f, .5f, .45f, .5f,  0f, 0f, .6f, 0f } },
            { 'X', new[] { 0f, 0f,  .6f, 1f,  0f, 1f, .6f, 0f } },
            { 'T', new[] { 0f, 1f,  .6f, 1f,  .3f, 1f, .3f, 0f } },
            { 'R', new[] { 0f, 0f,  0f, 1f,  0f, 1f, .45f, 1f,  .45f, 1f, .6f, .85f,  .6f, .85f, .6f, .65f,
                            .6f, .65f, .45f, .5f,  .45f, .5f, 0f, .5f,  .3f, .5f, .6f, 0f } },
            { 'A', new[] { 0f, 0f,  .3f, 1f,  .3f, 1f, .6f, 0f,  .12f, .4f, .48f, .4f } },
            { 'S', new[] { .6f, 1f,  .1f, 1f,  .1f, 1f, 0f, .9f,  0f, .9f, 0f, .6f,  0f, .6f, .1f, .5f,
                            .1f, .5f, .5f, .5f,  .5f, .5f, .6f, .4f,  .6f, .4f, .6f, .1f,  .6f, .1f, .5f, 0f,  .5f, 0f, 0f, 0f } },
            { 'H', new[] { 0f, 0f,  0f, 1f,  .6f, 0f, .6f, 1f,  0f, .5f, .6f, .5f } },
            { 'O', new[] { .1f, 0f,  .5f, 0f,  .5f, 0f, .6f, .1f,  .6f, .1f, .6f, .9f,  .6f, .9f, .5f, 1f,
                            .5f, 1f, .1f, 1f,  .1f, 1f, 0f, .9f,  0f, .9f, 0f, .1f,  0f, .1f, .1f, 0f } },
            { 'P', new[] { 0f, 0f,  0f, 1f,  0f, 1f, .45f, 1f,  .45f, 1f, .6f, .85f,  .6f, .85f, .6f, .65f,
                            .6f, .65f, .45f, .5f,  .45f, .5f, 0f, .5f } },
        };

        private static readonly Color[] Petals =
        {
            C(0.98f, 0.55f, 0.70f), C(1.00f, 0.85f, 0.25f), C(0.97f, 0.97f, 0.97f),
            C(0.72f, 0.58f, 0.95f), C(1.00f, 0.55f, 0.40f), C(0.50f, 0.70f, 1.00f),
        };

        private static readonly Color[] BigPetals =
        {
            C(0.98f, 0.98f, 0.98f), C(1.00f, 0.60f, 0.75f), C(0.75f, 0.55f, 1.00f),
            C(1.00f, 0.55f, 0.30f), C(0.50f, 0.72f, 1.00f), C(1.00f, 0.35f, 0.45f),
        };

        private static readonly Color[] TulipColors =
        {
            C(1.00f, 0.25f, 0.30f), C(1.00f, 0.85f, 0.20f), C(0.98f, 0.55f, 0.75f),
            C(1.00f, 0.55f, 0.15f), C(0.75f, 0.45f, 1.00f), C(0.98f, 0.98f, 0.95f),
        };

        private static readonly Color[] EggColors =
        {
            C(0.98f, 0.62f, 0.74f), C(0.55f, 0.78f, 1.00f), C(1.00f, 0.86f, 0.35f),
            C(0.55f, 0.86f, 0.55f), C(0.76f, 0.62f, 0.98f), C(1.00f, 0.64f, 0.42f),
            C(0.45f, 0.85f, 0.85f), C(0.98f, 0.45f, 0.45f),
        };

        /// <summary>
        /// The first entry reads the White field, so this array must stay declared below White;
        /// above it, it would read White before it is set and get the default Color.
        /// </summary>
        private static readonly Color[] PaintColors =
        {
            White, C(1.00f, 0.95f, 0.55f), C(0.35f, 0.45f, 0.95f),
            C(0.95f, 0.30f, 0.55f), C(0.20f, 0.65f, 0.40f), C(1.00f, 0.55f, 0.15f),
        };

        // 5 by 7 dot letters for the light signs (MERRY CHRISTMAS, HAPPY HALLOWEEN,
        // HAPPY EASTER).
        private static readonly Dictionary<char, string[]> Dots = new Dictionary<char, string[]>
        {
            { 'M', new[] { "10001", "11011", "10101", "10101", "10001", "10001", "10001" } },
            { 'E', new[] { "11111", "10000", "10000", "11110", "10000", "10000", "11111" } },
            { 'R', new[] { "11110", "10001", "10001", "11110", "10100", "10010", "10001" } },
            { 'Y', new[] { "10001", "10001", "01010", "00100", "00100", "00100", "00100" } },
            { 'C', new[] { "01110", "10001", "10000", "10000", "10000", "10001", "01110" } },
            { 'H', new[] { "10001", "10001", "10001", "11111", "10001", "10001", "10001" } },
            { 'I', new[] { "01110", "00100", "00100", "00100", "00100", "00100", "01110" } },
            { 'S', new[] { "01111", "10000", "10000", "01110", "00001", "00001", "11110" } },
            { 'T', new[] { "11111", "00100", "00100", "00100", "00100", "00100", "00100" } },
            { 'A', new[] { "01110", "10001", "10001", "11111", "10001", "10001", "10001" } },
            { 'P', new[] { "11110", "10001", "10001", "11110", "10000", "10000", "10000" } },
            { 'L', new[] { "10000", "10000", "10000", "10000", "10000", "10000", "11111" } },
            { 'O', new[] { "01110", "10001", "10001", "10001", "10001", "10001", "01110" } },
            { 'W', new[] { "10001", "10001", "10001", "10101", "10101", "11011", "10001" } },
            { 'N', new[] { "10001", "11001", "10101", "10011", "10001", "10001", "10001" } },
        };

        /// <summary>
        /// These are the poses a robot figure can take. The Classic robots in the catalogue are
        /// described as waving.
        /// </summary>
        private enum BotPose
        {
            Stand,
            Wave,
            Sit,
        }
    }
}

/*
 * Builds shelf decorations out of primitive shapes by appending balls, cylinders, cones, boxes and
 * stock meshes to a Baker on Solid, Shiny or Glow layers, each at a caller-given spot. Christmas
 * is the entry point for the seasonal set: it checks each named part of the look in turn and calls
 * the shape helpers (Tree or GingerbreadHouse, Snowman or Nutcracker, Gift, SnowGlobe) at
 * positions along the shelf. Every randomized piece draws from one shared System.Random in call
 * order, so adding, removing or reordering a draw shifts every later placement. Besides meshes,
 * the Baker also collects Glass and Globes entries (a centre with 0.2 in w) and a Snowfall amount.
 */
using UnityEngine;

namespace ExtraShopItems;

internal static partial class Themes
{
    // - characters -------------------------------------------------

    private static void Bot(Baker b, Vector3 at, Color col, float yaw, BotPose pose)
    {
        // Local -X is the bot's front: the visor, eyes and sitting thighs all sit at negative x,
        // and rot turns that frame by the given yaw.
        var rot = Yaw(yaw);
        var dark = C(0.12f, 0.12f, 0.14f);
        var trim = ShelfFrame.Darker(col, 0.7f);
        bool sit = pose == BotPose.Sit;
        // Sitting lowers body, head and shoulders by 0.08 while the thighs stick out forward, so
        // every upper part adds legDrop.
        float legDrop = sit ? -0.08f : 0f;
        if (sit)
        {
            // s runs -1 then +1, mirroring each leg across z at ±0.035.
            for (int s = -1; s <= 1; s += 2)
            {
                // The thigh is rolled 80° about z so it lies almost flat towards the front; the
                // shin then hangs at x -0.12 and the foot sits below it at y -0.12.
                b.Cyl(Layer.Solid, trim, at + rot * new Vector3(-0.07f, -0.01f, s * 0.035f), 0.035f, 0.1f,
                    rot * Quaternion.Euler(0f, 0f, 80f));
                b.Cyl(Layer.Solid, trim, at + rot * new Vector3(-0.12f, -0.07f, s * 0.035f), 0.035f, 0.09f, rot);
                b.Ball(Layer.Solid, dark, at + rot * new Vector3(-0.13f, -0.12f, s * 0.035f), new Vector3(0.06f, 0.03f, 0.045f), rot);
            }
        }
        else
        {
            // Standing legs are upright cylinders under the body, with flattened feet nudged 0.01
            // forward.
            for (int s = -1; s <= 1; s += 2)
            {
                b.Cyl(Layer.Solid, trim, at + rot * new Vector3(0f, 0.05f, s * 0.035f), 0.035f, 0.1f, rot);
                b.Ball(Layer.Solid, dark, at + rot * new Vector3(-0.01f, 0.01f, s * 0.035f), new Vector3(0.06f, 0.025f, 0.045f), rot);
            }
        }
        b.Ball(Layer.Solid, col, at + rot * new Vector3(0f, 0.17f + legDrop, 0f), new Vector3(0.13f, 0.15f, 0.13f), rot);
        var head = at + rot * new Vector3(0f, 0.33f + legDrop, 0f);
        b.Ball(Layer.Solid, col, head, new Vector3(0.19f, 0.17f, 0.18f), rot);
        // Dark shiny ellipsoid pushed forward on the head acts as a face plate that the eyes sit
        // on.
        b.Ball(Layer.Shiny, C(0.05f, 0.06f, 0.08f), head + rot * new Vector3(-0.072f, 0f, 0f),
            new Vector3(0.055f, 0.11f, 0.15f), rot);
        for (int s = -1; s <= 1; s += 2)
        {
            // Each eye is a glowing ball with a smaller black pupil 0.014 further forward, so the
            // pupil shows in front of the glow.
            b.Ball(Layer.Glow, C(0.95f, 0.97f, 1f), head + rot * new Vector3(-0.094f, 0.005f, s * 0.035f), 0.03f);
            b.Ball(Layer.Solid, Black, head + rot * new Vector3(-0.108f, 0.005f, s * 0.035f), 0.012f);
        }
        for (int s = -1; s <= 1; s += 2)
        {
            // Only the s > 0 arm is raised, by -150° about x, when waving; otherwise both arms
            // splay outward ±15°.
            var lift = pose == BotPose.Wave && s > 0 ? rot * Quaternion.Euler(-150f, 0f, 0f) : rot * Quaternion.Euler(-s * 15f, 0f, 0f);
            var shoulder = at + rot * new Vector3(0f, 0.22f + legDrop, s * 0.075f);
            // Arm and hand offsets are rotated by lift, so the cylinder centre (0.06 down) and the
            // hand (0.125 down, at its tip) follow the arm whether it hangs or is raised.
            b.Cyl(Layer.Solid, trim, shoulder + lift * new Vector3(0f, -0.06f, 0f), 0.03f, 0.12f, lift);
            b.Ball(Layer.Solid, dark, shoulder + lift * new Vector3(0f, -0.125f, 0f), 0.04f);
        }
    }

    // - decorations ---------------------------------------------------

    private static void Gumball(Baker b, Vector3 at, System.Random r)
    {
        var red = C(0.85f, 0.12f, 0.12f);
        var chrome = C(0.78f, 0.8f, 0.84f);
        b.Cyl(Layer.Solid, red, at + new Vector3(0f, 0.015f, 0f), 0.16f, 0.03f);
        b.Cyl(Layer.Solid, red, at + new Vector3(0f, 0.09f, 0f), 0.11f, 0.13f);
        b.Box(Layer.Shiny, chrome, at + new Vector3(-0.056f, 0.1f, 0f), new Vector3(0.01f, 0.05f, 0.05f));
        b.Cyl(Layer.Shiny, chrome, at + new Vector3(-0.064f, 0.1f, 0f), 0.025f, 0.01f, Quaternion.Euler(0f, 0f, 90f));
        b.Cyl(Layer.Shiny, chrome, at + new Vector3(0f, 0.16f, 0f), 0.13f, 0.012f);
        var bowl = at + new Vector3(0f, 0.255f, 0f);
        var gum = new Color[]
        {
            C(1f, 0.3f, 0.3f), C(1f, 0.85f, 0.2f), C(0.3f, 0.6f, 1f), C(0.4f, 0.9f, 0.4f),
            C(1f, 0.55f, 0.85f), C(1f, 0.6f, 0.2f), White
        };
        // 34 gumballs are scattered inside the bowl, each with a random colour from gum.
        for (int i = 0; i < 34; i++)
        {
            float a = (float)r.NextDouble() * 6.283f;
            // Taking the square root spreads balls evenly over the disc's area instead of bunching
            // them at the centre; a draw of 0.25 gives radius 0.035, half of the 0.07 limit.
            var rad = Mathf.Sqrt((float)r.NextDouble()) * 0.07f;
            // Heights run from -0.075 to +0.01 around the bowl centre, so the gum fills the lower
            // part of the bowl.
            float h = -0.075f + (float)r.NextDouble() * 0.085f;
            b.Ball(Layer.Solid, gum[r.Next(gum.Length)],
                bowl + new Vector3(Mathf.Cos(a) * rad, h, Mathf.Sin(a) * rad), 0.032f);
        }
        b.Cyl(Layer.Solid, red, at + new Vector3(0f, 0.36f, 0f), 0.08f, 0.03f);
        b.Ball(Layer.Solid, red, at + new Vector3(0f, 0.385f, 0f), 0.035f);
        // Records the bowl centre with 0.2 in w in the Baker's Glass list.
        b.Glass.Add(new Vector4(bowl.x, bowl.y, bowl.z, 0.2f));
    }

    private static void Plant(Baker b, Vector3 at, System.Random r)
    {
        var pot = C(0.72f, 0.38f, 0.22f);
        var soil = C(0.2f, 0.13f, 0.08f);
        // The pot cone is flipped 180° about x, so it stands upside down.
        b.Cone(Layer.Solid, pot, at + new Vector3(0f, 0.065f, 0f), 0.15f, 0.13f, Quaternion.Euler(180f, 0f, 0f));
        b.Cyl(Layer.Solid, ShelfFrame.Darker(pot, 0.85f), at + new Vector3(0f, 0.125f, 0f), 0.16f, 0.025f);
        b.Cyl(Layer.Solid, soil, at + new Vector3(0f, 0.122f, 0f), 0.13f, 0.02f);
        for (int i = 0; i < 9; i++)
        {
            // Nine leaves at 40° steps cover the full 360°, each jittered by up to 20° and leaned
            // out by 6° to 22°.
            float yaw = i * 40f + (float)r.NextDouble() * 20f;
            float tilt = 6f + (float)r.NextDouble() * 16f;
            float h = 0.22f + (float)r.NextDouble() * 0.16f;
            var rot = Quaternion.Euler(0f, yaw, tilt);
            // The leaf centre is pushed half its height along its own tilted up axis, so its base
            // stays at the soil at y 0.13; colours alternate between Leaf and a second green.
            b.Ball(Layer.Solid, i % 2 == 0 ? Leaf : C(0.28f, 0.6f, 0.25f),
                at + new Vector3(0f, 0.13f, 0f) + rot * new Vector3(0f, h * 0.5f, 0f),
                new Vector3(0.05f, h, 0.02f), rot);
        }
    }

    // - christmas -----------------------------------------------------

    private static void Christmas(Baker b, ShelfLook look, System.Random r)
    {
        var red = C(0.8f, 0.08f, 0.1f);
        var green = C(0.1f, 0.42f, 0.18f);
        var darkGreen = C(0.05f, 0.28f, 0.11f);
        var bulbs = new Color[]
        {
            C(1f, 0.15f, 0.12f), C(1f, 0.75f, 0.2f), C(0.25f, 0.5f, 1f), C(0.3f, 1f, 0.35f)
        };

        if (look.On(ShelfTheme.Christmas, "Garland"))
        {
            // Thicker where the theme is set strong, so it reads as a garland
            // rather than a string of beads.
            float step = 0.075f / Mathf.Max(0.6f, Mathf.Sqrt(look.Amount));
            int i = 0;
            float reach = ShelfFrame.HalfLength - 0.05f;
            for (float z = -reach; z <= reach; z += step)
            {
                // Drape in swags along the shelf.
                float sag = Mathf.Abs(Mathf.Sin((z + reach) / 0.825f * Mathf.PI * 0.5f));
                float height = 2.97f - sag * 0.07f;
                b.Ball(Layer.Solid, i % 3 == 0 ? darkGreen : green,
                    new Vector3(-0.68f, height, z), Rn(r, 0.08f, 0.1f));
                // Every third ball is the dark green one and carries a bulb, cycling through the
                // four bulb colours with i / 3.
                if (i % 3 == 0)
                {
                    b.Add(MeshKit.Bulb, Layer.Solid, bulbs[(i / 3) % bulbs.Length],
                        new Vector3(-0.725f, height - 0.03f, z), Quaternion.identity, Vector3.one * 0.045f);
                }
                i++;
            }
        }

        if (look.On(ShelfTheme.Christmas, "Lights"))
        {
            LedString(b, bulbs, look, false);
        }

        // The centre piece spans 0.25 around z 0 and is placed only when Fit accepts it; Variant 0
        // gives the tree, any other variant the gingerbread house.
        if (look.On(ShelfTheme.Christmas, "Tree") && Fit(0f, 0.25f))
        {
            if (look.Variant == 0)
            {
                Tree(b, new Vector3(X, Stage, 0f), r, bulbs);
            }
            else
            {
                GingerbreadHouse(b, new Vector3(X, Stage, 0f), r);
            }
        }
        if (look.On(ShelfTheme.Christmas, "Snowman"))
        {
            // Two of them, one towards each end.
            float at = Mathf.Max(Z(1.7f), 0.45f);
            if (look.Variant == 0)
            {
                // Each end is checked on its own, so a short shelf can keep one figure and drop
                // the other.
                if (Fit(at, 0.15f))
                {
                    Snowman(b, new Vector3(X, Stage, at), red);
                }
                if (Fit(-at, 0.15f))
                {
                    Snowman(b, new Vector3(X, Stage, -at), C(0.15f, 0.35f, 0.75f));
                }
            }
            else
            {
                if (Fit(at, 0.12f))
                {
                    Nutcracker(b, new Vector3(X, Stage, at), red);
                }
                if (Fit(-at, 0.12f))
                {
                    Nutcracker(b, new Vector3(X, Stage, -at), C(0.15f, 0.3f, 0.7f));
                }
            }
        }
        if (look.On(ShelfTheme.Christmas, "Gifts"))
        {
            var wraps = new Color[]
            {
                red, C(0.12f, 0.45f, 0.22f), C(0.2f, 0.35f, 0.8f), C(0.85f, 0.7f, 0.25f), C(0.9f, 0.9f, 0.9f)
            };
            // Spots come in mirrored pairs, filled in order, and want is capped at the eight
            // listed spots.
            var spots = new float[] { 0.72f, -0.72f, 2.45f, -2.45f, 2.78f, -2.78f, 2.15f, -2.15f };
            int want = Mathf.Min(spots.Length, look.Count(4));
            for (int i = 0; i < want; i++)
            {
                var wrap = wraps[r.Next(wraps.Length)];
                // Colours are compared by value, so the last two wraps get a red ribbon and all
                // others a gold one.
                var ribbon = wrap == wraps[3] || wrap == wraps[4] ? red : Gold;
                float z = Z(spots[i]);
                float s = Rn(r, 0.16f, 0.24f);
                // A skipped gift has already drawn its wrap and size from r, so skipping still
                // moves every later random value.
                if (!Fit(z, s * 0.6f))
                {
                    continue;
                }
                Gift(b, new Vector3(X + Rn(r, -0.03f, 0.03f), Stage, z),
                    s, wrap, ribbon, Rn(r, -20f, 20f));
                // A stronger theme can stack a second one on top of some of them.
                if (look.Amount > 1f && r.NextDouble() < 0.5)
                {
                    // The top gift starts at the bottom gift's height s, so it sits on its lid,
                    // and is scaled by 0.6.
                    Gift(b, new Vector3(X, Stage + s, z),
                        s * 0.6f, wraps[r.Next(wraps.Length)], Gold, Rn(r, -30f, 30f));
                }
            }
        }
        if (look.On(ShelfTheme.Christmas, "Snow"))
        {
            var depth = 0f;
            // The bump count scales with shelf length against DesignHalf and never drops below 2;
            // with Count(9) on a shelf as long as DesignHalf there are 9.
            int bumps = Mathf.Max(2, Mathf.RoundToInt(look.Count(9) * ShelfFrame.HalfLength / DesignHalf));
            var reach = ShelfFrame.HalfLength - 0.35f;
            for (int i = 0; i < bumps; i++)
            {
                // Bumps are spread evenly from -reach to reach, then jittered by ±0.1 in z.
                float bz = Mathf.Lerp(-reach, reach, bumps == 1 ? 0.5f : (float)i / (bumps - 1)) + Rn(r, -0.1f, 0.1f);
                // This first loop lays flat drifts on ShelfFrame.Top; the second loop scatters
                // smaller patches on the shelf at y 3.
                b.Ball(Layer.Solid, White, new Vector3(depth + Rn(r, -0.1f, 0.1f), ShelfFrame.Top, bz),
                    new Vector3(Rn(r, 0.45f, 0.6f), 0.05f, Rn(r, 0.45f, 0.6f)), Yaw(Rn(r, 0f, 180f)));
            }
            for (int i = 0; i < bumps; i++)
            {
                b.Ball(Layer.Solid, White, new Vector3(X + Rn(r, -0.08f, 0.08f), Stage, Rn(r, -Edge, Edge)),
                    new Vector3(Rn(r, 0.12f, 0.25f), 0.035f, Rn(r, 0.12f, 0.3f)), Yaw(Rn(r, 0f, 180f)));
            }
        }
        if (look.On(ShelfTheme.Christmas, "Canes"))
        {
            // blocks is the number of 0.1-tall stripes in each cane's straight stem.
            int blocks = Mathf.RoundToInt(H(2.9f) / 0.1f);
            for (int side = -1; side <= 1; side += 2)
            {
                // One cane stands just inside each shelf end; side is used again below to curl the
                // hook towards the centre.
                float z = side * (ShelfFrame.HalfLength - 0.03f);
                for (int i = 0; i < blocks; i++)
                {
                    float h = i * 0.1f;
                    b.Box(Layer.Solid, i % 2 == 0 ? red : White, new Vector3(-0.34f, h + 0.05f, z),
                        new Vector3(0.05f, 0.1f, 0.05f));
                }
                // The hook is seven balls on a half circle of radius 0.07: at a = 0 it sits on the
                // stem top, at π/2 it is 0.07 higher and 0.07 inward, and at π it is back down and
                // 0.14 inward.
                for (int i = 0; i <= 6; i++)
                {
                    float a = Mathf.PI * i / 6f;
                    var p = new Vector3(-0.34f, blocks * 0.1f + Mathf.Sin(a) * 0.07f - 0.05f,
                        z - side * (0.07f - Mathf.Cos(a) * 0.07f));
                    b.Ball(Layer.Solid, i % 2 == 0 ? red : White, p, 0.05f);
                }
            }
        }
        if (look.On(ShelfTheme.Christmas, "Sign"))
        {
            Words(b, "MERRY", "CHRISTMAS", new[] { C(1f, 0.18f, 0.15f), C(0.25f, 1f, 0.35f), C(1f, 0.82f, 0.25f) },
                C(0.03f, 0.1f, 0.05f));
        }
        if (look.On(ShelfTheme.Christmas, "Globes"))
        {
            var globeSpots = new float[] { 1.22f, -1.22f, 3.12f, -3.12f };
            // Globes alternate, the first and third holding a tree scene and the others a house.
            for (int i = 0; i < Mathf.Min(globeSpots.Length, look.Count(2)); i++)
            {
                float z = Z(globeSpots[i]);
                if (!Fit(z, 0.1f))
                {
                    continue;
                }
                SnowGlobe(b, new Vector3(X, Stage, z), i % 2 == 0, red);
            }
        }
        if (look.On(ShelfTheme.Christmas, "Snowfall"))
        {
            // Snowfall takes the raw theme amount rather than an on/off flag.
            b.Snowfall = look.Amount;
        }
    }

    private static void SnowGlobe(Baker b, Vector3 at, bool tree, Color red)
    {
        b.Cyl(Layer.Solid, Wood, at + new Vector3(0f, 0.03f, 0f), 0.17f, 0.06f);
        b.Cone(Layer.Solid, ShelfFrame.Darker(Wood, 0.8f), at + new Vector3(0f, 0.072f, 0f), 0.165f, 0.025f);
        b.Cyl(Layer.Shiny, Gold, at + new Vector3(0f, 0.062f, 0f), 0.175f, 0.012f);
        // The globe's centre: the scene is built just under it and the same point goes
        // into Globes at the end.
        var globeCentre = at + new Vector3(0f, 0.16f, 0f);
        // A flat white ellipsoid forms the snow floor inside the globe.
        b.Ball(Layer.Solid, White, globeCentre + new Vector3(0f, -0.064f, 0f),
            new Vector3(0.164f, 0.024f, 0.164f), Quaternion.identity);
        if (tree)
        {
            b.Cyl(Layer.Solid, Wood, globeCentre + new Vector3(0f, -0.048f, 0f), 0.012f, 0.02f);
            b.Cone(Layer.Solid, C(0.08f, 0.4f, 0.16f), globeCentre + new Vector3(0f, -0.026f, 0f), 0.075f, 0.065f);
            b.Cone(Layer.Solid, C(0.1f, 0.47f, 0.18f), globeCentre + new Vector3(0f, -0.004f, 0f), 0.055f, 0.05f);
            b.Add(MeshKit.Star, Layer.Glow, Gold, globeCentre + new Vector3(0f, 0.024f, 0f),
                FaceFront, Vector3.one * 0.03f);
        }
        else
        {
            b.Box(Layer.Solid, red, globeCentre + new Vector3(0f, -0.034f, 0f), new Vector3(0.05f, 0.04f, 0.06f));
            b.Box(Layer.Solid, White, globeCentre + new Vector3(0f, -0.012f, 0.016f),
                new Vector3(0.056f, 0.008f, 0.04f), Quaternion.Euler(-40f, 0f, 0f));
            b.Box(Layer.Solid, White, globeCentre + new Vector3(0f, -0.012f, -0.016f),
                new Vector3(0.056f, 0.008f, 0.04f), Quaternion.Euler(40f, 0f, 0f));
            // A thin glowing box on the house's front face reads as a lit window.
            b.Box(Layer.Glow, C(1f, 0.8f, 0.35f), globeCentre + new Vector3(-0.026f, -0.034f, 0f),
                new Vector3(0.002f, 0.016f, 0.014f));
        }
        // A small glowing streak up and to one side of the front gives the glass a highlight.
        b.Ball(Layer.Glow, C(0.9f, 0.96f, 1f), globeCentre + new Vector3(-0.072f, 0.04f, 0.032f),
            new Vector3(0.006f, 0.04f, 0.02f), Quaternion.Euler(-30f, 0f, 0f));
        b.Globes.Add(new Vector4(globeCentre.x, globeCentre.y, globeCentre.z, 0.2f));
    }

    private static void Tree(Baker b, Vector3 at, System.Random r, Color[] bulbs)
    {
        var boughs = C(0.07f, 0.36f, 0.14f);
        var light = C(0.09f, 0.44f, 0.17f);
        b.Cyl(Layer.Solid, Wood, at + new Vector3(0f, 0.05f, 0f), 0.07f, 0.1f);
        b.Cone(Layer.Solid, boughs, at + new Vector3(0f, 0.25f, 0f), 0.46f, 0.32f);
        b.Cone(Layer.Solid, light, at + new Vector3(0f, 0.43f, 0f), 0.36f, 0.27f);
        b.Cone(Layer.Solid, boughs, at + new Vector3(0f, 0.58f, 0f), 0.24f, 0.2f);
        b.Add(MeshKit.Star, Layer.Glow, Gold, at + new Vector3(0f, 0.74f, 0f),
            FaceFront, Vector3.one * 0.15f);
        var ornaments = new Color[] { C(0.85f, 0.1f, 0.12f), Gold, C(0.2f, 0.4f, 0.9f), C(0.85f, 0.85f, 0.9f) };
        // Nine ornaments sit at random heights and at angles of 110° to 250°, which keeps them on
        // the front (-X) half; TreeRadius + 0.01 places each just on the cone surface.
        for (int i = 0; i < 9; i++)
        {
            float h = Rn(r, 0.13f, 0.58f);
            float a = Rn(r, 110f, 250f) * Mathf.Deg2Rad;
            float rad = TreeRadius(h) + 0.01f;
            b.Ball(Layer.Shiny, ornaments[i % ornaments.Length],
                at + new Vector3(Mathf.Cos(a) * rad, h, Mathf.Sin(a) * rad), 0.04f);
        }
        for (int i = 0; i < 34; i++)
        {
            float h = Mathf.Lerp(0.12f, 0.64f, i / 33f);
            float a = i * 0.5543987f + Mathf.PI;
            // Lights take evenly spaced heights from 0.12 to 0.64 over i / 33 and a fixed angle
            // step per index, pushed 0.012 out from the surface.
            float radius = TreeRadius(h) + 0.012f;
            // Spaced around the cone, so a chase running in sequence climbs the tree as a spiral.
            b.Light(at + new Vector3(Mathf.Cos(a) * radius, h, Mathf.Sin(a) * radius),
                0.03f, bulbs[i % bulbs.Length], Blinky.Chase, i, 0f, 1f, 3.2f);
        }
    }

    /// <summary>
    /// Returns the tree's outer radius at height h as the largest of the three tiers, since tiers
    /// overlap; e.g. at h 0.35 the bottom tier gives about 0.043 and the middle about 0.143, so
    /// 0.143 wins; outside all tiers it is 0.
    /// </summary>
    private static float TreeRadius(float h)
    {
        return Mathf.Max(Mathf.Max(Mathf.Max(0f,
                ConeAt(h, 0.09f, 0.41f, 0.23f)),
            ConeAt(h, 0.295f, 0.565f, 0.18f)),
            ConeAt(h, 0.48f, 0.68f, 0.12f));
    }

    /// <summary>
    /// Radius of one tier that shrinks linearly from radius at y0 to 0 at y1, and 0 outside that
    /// band; e.g. ConeAt(0.5, 0.48, 0.68, 0.12) = 0.12 × 0.18 / 0.2 = 0.108.
    /// </summary>
    private static float ConeAt(float h, float y0, float y1, float radius)
    {
        if (h < y0 || h > y1)
        {
            return 0f;
        }
        return radius * (y1 - h) / (y1 - y0);
    }

    private static void Snowman(Baker b, Vector3 at, Color scarf)
    {
        // Three shrinking white balls stack the body, and all face features sit on the -X side.
        b.Ball(Layer.Solid, White, at + new Vector3(0f, 0.13f, 0f), 0.28f);
        b.Ball(Layer.Solid, White, at + new Vector3(0f, 0.34f, 0f), 0.2f);
        b.Ball(Layer.Solid, White, at + new Vector3(0f, 0.5f, 0f), 0.15f);
        b.Cyl(Layer.Solid, scarf, at + new Vector3(0f, 0.435f, 0f), 0.15f, 0.04f);
        b.Box(Layer.Solid, scarf, at + new Vector3(-0.07f, 0.38f, 0.04f), new Vector3(0.02f, 0.1f, 0.04f),
            Quaternion.Euler(10f, 0f, 0f));
        b.Ball(Layer.Solid, Black, at + new Vector3(-0.06f, 0.53f, 0.03f), 0.02f);
        b.Ball(Layer.Solid, Black, at + new Vector3(-0.06f, 0.53f, -0.03f), 0.02f);
        b.Cone(Layer.Solid, C(1f, 0.5f, 0.1f), at + new Vector3(-0.1f, 0.5f, 0f), 0.03f, 0.08f,
            Quaternion.Euler(0f, 0f, 90f));
        for (int i = 0; i < 3; i++)
        {
            b.Ball(Layer.Solid, Black, at + new Vector3(-0.1f, 0.3f + i * 0.045f, 0f), 0.022f);
        }
        b.Cyl(Layer.Solid, Black, at + new Vector3(0f, 0.575f, 0f), 0.15f, 0.015f);
        b.Cyl(Layer.Solid, Black, at + new Vector3(0f, 0.63f, 0f), 0.09f, 0.1f);
        b.Cyl(Layer.Solid, C(0.75f, 0.1f, 0.1f), at + new Vector3(0f, 0.595f, 0f), 0.092f, 0.018f);
        // Stick arms come out of both sides at z ±0.15, tilted ±60° about x.
        b.Cyl(Layer.Solid, Wood, at + new Vector3(0f, 0.37f, 0.15f), 0.012f, 0.16f, Quaternion.Euler(60f, 0f, 0f));
        b.Cyl(Layer.Solid, Wood, at + new Vector3(0f, 0.37f, -0.15f), 0.012f, 0.16f, Quaternion.Euler(-60f, 0f, 0f));
    }

    private static void Gift(Baker b, Vector3 at, float s, Color wrap, Color ribbon, float yaw)
    {
        var rot = Yaw(yaw);
        // The cube of side s rests on at, so its centre is lifted by s / 2.
        var c = at + new Vector3(0f, s * 0.5f, 0f);
        b.Box(Layer.Solid, wrap, c, new Vector3(s, s, s), rot);
        // The two crossing ribbon bands are 2% larger than the box, so they show through its
        // faces.
        b.Box(Layer.Solid, ribbon, c, new Vector3(s * 1.02f, s * 1.02f, s * 0.16f), rot);
        b.Box(Layer.Solid, ribbon, c, new Vector3(s * 0.16f, s * 1.02f, s * 1.02f), rot);
        // The bow knot sits 8% of s above the lid, with two loops tipped ±30° to either side.
        var knot = at + new Vector3(0f, s + s * 0.08f, 0f);
        b.Ball(Layer.Solid, ribbon, knot + rot * new Vector3(0f, 0f, s * 0.12f),
            new Vector3(s * 0.12f, s * 0.16f, s * 0.26f), rot * Quaternion.Euler(30f, 0f, 0f));
        b.Ball(Layer.Solid, ribbon, knot + rot * new Vector3(0f, 0f, -s * 0.12f),
            new Vector3(s * 0.12f, s * 0.16f, s * 0.26f), rot * Quaternion.Euler(-30f, 0f, 0f));
    }
}

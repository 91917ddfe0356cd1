/*
 * Spring and Easter each build one seasonal shelf scene from a ShelfLook. They check every named
 * element with look.On and emit boxes, balls, cylinders and meshes into the Baker, with Fit
 * deciding whether each spot is used. Both share one Random, so the order and number of draws set
 * every later random choice, and switching one element on or off reshuffles everything drawn after
 * it. look.Count and look.Amount scale how many pieces appear, and look.Variant picks between
 * alternate props. The egg helpers Shell, ShellWidth and Band place painted bands and dots that
 * follow a tapered egg outline for every PaintedEgg.
 */
using UnityEngine;
using Random = System.Random;

namespace ExtraShopItems;

internal static partial class Themes
{
    private static void Spring(Baker b, ShelfLook look, Random r)
    {
        // Variant 1 is the lavender look; every later lavender choice swaps props, colors or
        // positions from this one flag.
        var lavender = look.Variant == 1;
        Color blue = C(0.35f, 0.55f, 0.92f);
        Color brown = C(0.52f, 0.4f, 0.32f);
        Color yellow = C(1f, 0.84f, 0.2f);
        Color pink = C(0.95f, 0.55f, 0.72f);
        Color orange = C(0.98f, 0.55f, 0.35f);
        Color cream = C(1f, 0.95f, 0.75f);

        // One centerpiece in the middle: a birdhouse, or a lotus pond for the second variant.
        float centerHalf = 0f;
        if (look.On(ShelfTheme.Spring, "Birdhouse"))
        {
            // centerHalf is the half-width kept clear around z = 0 for the centerpiece, and plates
            // and perched birds are pushed past it. It stays 0 when the Birdhouse element is off,
            // so those items may then come closer to the middle.
            centerHalf = lavender ? 0.34f : 0.16f;
            if (Fit(0, centerHalf))
                if (lavender) LotusPond(b, new(X, Stage, 0f), r);
                else Birdhouse(b, new(X, Stage, 0f));
        }

        // plateBuilt turns true once at least one flower plate is built, and only then are birds
        // perched on the plates later.
        var plateBuilt = false;
        if (look.On(ShelfTheme.Spring, "Flowers"))
        {
            // A wooden plate with soil on each side of the centerpiece, planted with
            // a row of sunflowers, big flowers and tulips.
            Color plate = C(0.55f, 0.36f, 0.22f);
            Color soil = C(0.25f, 0.16f, 0.1f);
            for (int side = -1; side <= 1; side += 2)
            {
                // gMin keeps the plate 0.05 past the centerpiece, and gMax keeps it at least 0.3
                // long. If Z(0.45) is 0.45 and Z(1.72) is 1.72 with no centerpiece, the plate
                // spans 0.45 to 1.72, so gz is ±1.085 and gLen is 1.27.
                float gMin = Mathf.Max(Z(0.45f), centerHalf + 0.05f);
                float gMax = Mathf.Max(Z(1.72f), gMin + 0.3f);
                float gz = side * (gMin + gMax) * 0.5f;
                float gLen = gMax - gMin;
                // A side whose plate fails Fit is skipped on its own, so one plate can appear
                // without the other.
                if (!Fit(gz, gLen * 0.5f)) continue;
                plateBuilt = true;
                b.Box(Layer.Solid, plate, new Vector3(X, 3.06f, gz), new Vector3(0.2f, 0.12f, gLen));
                b.Box(Layer.Solid, soil, new Vector3(X, 3.121f, gz), new Vector3(0.17f, 0.004f, gLen - 0.03f));
                b.Box(Layer.Solid, C(0.95f, 0.92f, 0.85f),
                    new Vector3(X - 0.101f, 3.06f, gz), new Vector3(0.004f, 0.03f, gLen - 0.04f));
                // As many pots as the plate can carry at a steady pitch.
                int n = Mathf.Max(1, Mathf.RoundToInt(look.Count(5)
                    * Mathf.Min(1f, gLen / 1.27f)));
                // The pot count scales with plate length against the 1.27 design length. For
                // example, a 1.016 plate with Count(5) returning 5 gives 5 × 0.8 = 4 pots. The n
                // == 1 case centers the single pot, which also avoids dividing by zero.
                for (int i = 0; i < n; i++)
                {
                    // Pots keep a 0.1 margin from the plate's ends.
                    float pz = Mathf.Lerp(gz - gLen * 0.5f + 0.1f,
                        gz + gLen * 0.5f - 0.1f, n == 1 ? 0.5f : (float)i / (n - 1))
                        + Rn(r, -0.03f, 0.03f);
                    var at = new Vector3(X + Rn(r, -0.03f, 0.03f), 3.12f, pz);
                    // Lavender alternates tulip, big flower, tulip and so on. The default gives
                    // sunflower, big, tulip, big, then sunflower again at i = 4.
                    int kind = lavender
                        ? (i % 2 == 0 ? 2 : 1)                       // tulips + big flowers
                        : (i % 4 == 0 ? 0 : i % 2 == 1 ? 1 : 2);     // sun/big/tulip
                    // Each kind draws a different number of randoms, so the mix of kinds changes
                    // the random values seen by everything after it.
                    if (kind == 0) Sunflower(b, at, Rn(r, 0.4f, 0.47f), Rn(r, 0.17f, 0.2f));
                    else if (kind == 1) BigFlower(b, at, Rn(r, 0.25f, 0.33f), Rn(r, 0.12f, 0.15f),
                        BigPetals[r.Next(BigPetals.Length)],
                        r.NextDouble() < 0.75 ? C(1f, 0.82f, 0.2f) : C(0.45f, 0.28f, 0.12f));
                    else Tulip(b, at, Rn(r, 0.2f, 0.27f),
                        TulipColors[r.Next(TulipColors.Length)], 1.6f);
                }
            }
        }

        // Two bots in random colors; the first one can carry a bird.
        if (look.On(ShelfTheme.Spring, "Bots"))
        {
            // The color offsets pick, pick + 2, pick + 1 and pick + 4 are taken modulo 6, the
            // array length. Both pairs differ, so the two bots of a variant never share a color.
            Color[] botColors =
            {
                C(0.9f, 0.2f, 0.2f), C(0.2f, 0.5f, 0.95f), C(0.25f, 0.8f, 0.3f),
                C(0.95f, 0.8f, 0.2f), C(0.7f, 0.35f, 0.9f), C(1f, 0.55f, 0.15f)
            };
            // This draw happens only when Bots is on, which is one of the places where element
            // toggles shift later randoms.
            int pick = r.Next(botColors.Length);
            bool perchBotPlaced;
            if (!lavender)
            {
                // perchBotPlaced holds only the standing bot's BotAt result at -2, because that is
                // the bot the bird perches on.
                perchBotPlaced = BotAt(b, X, -2f, botColors[pick], -20f, BotPose.Stand);
                BotAt(b, X, 2f, botColors[(pick + 2) % 6], 25f, BotPose.Wave);
            }
            else
            {
                BotAt(b, X - 0.07f, 2f, botColors[(pick + 4) % 6], 10f, BotPose.Sit);
                perchBotPlaced = BotAt(b, X, -2f, botColors[(pick + 1) % 6], -15f, BotPose.Stand);
            }
            if (perchBotPlaced && look.On(ShelfTheme.Spring, "Birds"))
            {
                // The bird sits at Z(-2f), over the standing bot, in a brown/orange or
                // yellow/cream scheme depending on the variant.
                Bird(b, new(X - 0.01f, 3.415f, Z(-2f)),
                    lavender ? brown : yellow,
                    lavender ? orange : cream, -10f, 0.8f);
            }
        }

        if (look.On(ShelfTheme.Spring, "Garden"))
        {
            // Each garden prop is placed only if its spot passes Fit with a 0.15 or 0.12
            // half-width. Lavender swaps the beehive for a tulip pot, and the watering can changes
            // color.
            if (Fit(Z(2.5f), 0.15f))
                if (lavender) TulipPot(b, new(X, Stage, Z(2.5f)), r);
                else Beehive(b, new(X, Stage, Z(2.5f)), r);
            if (Fit(Z(-2.5f + 0.03f), 0.15f))
                WateringCan(b, new(X, Stage, Z(-2.5f + 0.03f)),
                    lavender ? C(0.35f, 0.75f, 0.45f) : C(0.4f, 0.65f, 0.95f), 0f);
            // The sunflower pot at +3.05 passes 1f as its last argument, and its mirror at
            // -3.05 passes -1f.
            if (Fit(Z(3.05f), 0.12f))
                SunflowerPot(b, new(X, Stage, Z(3.05f)), 1f);
            // The mirrored sunflower pot only on a full shelf.
            if (look.Amount >= 1f && Fit(Z(-3.05f), 0.12f))
                SunflowerPot(b, new(X, Stage, Z(-3.05f)), -1f);
        }

        // Birds sitting on the flower plates, plus a flock in the air.
        if (look.On(ShelfTheme.Spring, "Birds"))
        {
            // perchX and perchY are the perch point on the flower plates, shared by all four perched
            // birds.
            float perchX = -0.55f, perchY = 3.3f - 0.18f;
            if (plateBuilt)
            {
                // Every perched bird stays at least 0.12 past centerHalf, so none lands on the
                // centerpiece. The non-lavender pair sits asymmetrically at about +1.08 and -1.3.
                float z0 = Mathf.Max(Z(1.08f), centerHalf + 0.12f);
                if (!lavender)
                {
                    Bird(b, new(perchX, perchY, z0), blue, orange, 15f, 0.1f);
                    Bird(b, new(perchX, perchY, -Mathf.Max(Z(1.3f), centerHalf + 0.12f)),
                        brown, orange, -20f, 0.55f);
                }
                else
                {
                    Bird(b, new(perchX, perchY, Mathf.Max(Z(1.3f), centerHalf + 0.12f)),
                        yellow, cream, 20f, 0.2f);
                    Bird(b, new(perchX, perchY, -Mathf.Max(Z(0.95f), centerHalf + 0.12f)),
                        pink, cream, -15f, 0.65f);
                }
            }
            // A bird by the pond.
            if (lavender && centerHalf > 0f)
                Bird(b, new(-0.5f, 3.1f, -0.29f), blue, orange, -25f, 0.4f);
            // The pond bird above is added only when centerHalf is above zero, which means the
            // Birdhouse element is on. The two flight tables give mirrored flock layouts, and each
            // row holds y, z and yaw.
            float[][] lavenderFlock =
            {
                // y, z, yaw
                new[] { 3.7f, 0.75f, -65f }, new[] { 3.63f, -1.4f, 70f }, new[] { 3.7f, 2.8f, -60f }
            };
            float[][] defaultFlock =
            {
                new[] { 3.66f, 1.3f, 70f }, new[] { 3.72f, -0.85f, -70f }, new[] { 3.62f, -2.72f, 60f }
            };
            Color[] flyWings = { blue, yellow, pink };
            // Lavender flies lavenderFlock, and the default look flies defaultFlock.
            var flock = lavender ? lavenderFlock : defaultFlock;
            // At most three birds fly, and fewer when look.Count(3) returns less.
            int n = Mathf.Min(flock.Length, look.Count(3));
            // Wing colors rotate with Variant, so the same slot gets a different color in each
            // look. Only the middle bird passes 0.3, and the others pass -1.
            for (int i = 0; i < n; i++)
                FlyingBird(b, new(X - 0.1f, Y(flock[i][0]), Z(flock[i][1])),
                    flyWings[(i + look.Variant) % 3], cream, flock[i][2],
                    i == 1 ? 0.3f : -1f);
        }

        // A sun kept below the shelf top, with clouds along the top.
        if (look.On(ShelfTheme.Spring, "Sky"))
        {
            // sunZ is at least 0.3 from the center. The sun goes to +z for lavender and to -z
            // otherwise.
            float sunZ = Mathf.Max(Z(1.1f), 0.3f);
            // The sun's height is capped at 0.22 below ShelfFrame.Top, so it never pokes above the
            // shelf.
            Sun(b, new(X + 0.15f, Mathf.Min(Y(3.66f), ShelfFrame.Top - 0.22f), sunZ * (lavender ? 1f : -1f)), 0.15f);
            float[] zs = lavender ? new[] { 0.95f, -0.7f, 2.6f, -2.2f }
                : new[] { 0.62f, -0.55f, 2.3f, -2.35f };
            // Up to four clouds are placed, taken in table order, so fewer clouds fill the inner
            // spots first.
            int n = Mathf.Min(zs.Length, look.Count(4));
            // Odd clouds sit 0.03 higher. Scale cycles 0.9, 1.05, 1.2 and back to 0.9, so
            // neighbors never match.
            for (int i = 0; i < n; i++) Cloud(b.Floating,
                new(X + 0.1f, Y(3.74f) + (i % 2) * 0.03f, Z(zs[i])), 0.9f + (i % 3) * 0.15f);
        }

        // Butterflies at random spots across the whole span, in front of the shelf top.
        if (look.On(ShelfTheme.Spring, "Butterflies"))
        {
            int n = look.Count(5);
            for (int i = 0; i < n; i++)
            {
                // x lands between -0.67 and -0.77, in front of the shelf. z is uniform over ±Edge,
                // so butterflies can overlap props.
                var at = new Vector3(-0.65f - Rn(r, 0.02f, 0.12f),
                    Rn(r, Y(3.35f), Y(3.75f)),
                    Rn(r, -Edge, Edge));
                Butterfly(b.Floating, at, Petals[r.Next(Petals.Length)],
                    Rn(r, -40f, 40f), Rn(r, 20f, 60f));
            }
        }

        // Ivy climbing down both ends of the shelf with the odd flower...
        if (look.On(ShelfTheme.Spring, "Vines"))
        {
            for (int side = -1; side <= 1; side += 2)
            {
                // The vine hangs 0.03 inside each shelf end, mirrored by side.
                float edgeZ = side * (ShelfFrame.HalfLength - 0.03f);
                int n = look.Count(14);
                for (int i = 0; i < n; i++)
                {
                    // The column always spans 1.5 in height whatever n is. With n = 10, leaves
                    // step 0.15 from 2.94 down to 1.59. When n is 0 the loop body never runs, so
                    // the division is never reached.
                    float y = 2.94f - i * (1.5f / n);
                    // The sine wobble zigzags leaves up to 0.025 either side, and flowers sit on
                    // the opposite side of the wobble.
                    float wob = Mathf.Sin(i * 1.3f) * 0.025f;
                    b.Ball(Layer.Solid, i % 2 == 0 ? Leaf : C(0.3f, 0.65f, 0.25f),
                        new(X + 0.14f, y, edgeZ + wob),
                        new(0.03f, 0.06f, 0.07f),
                        Quaternion.Euler(Rn(r, -40f, 40f), 0f, 0f));
                    // A flower appears at leaves 2, 6, 10 and so on.
                    if (i % 4 == 2)
                        b.Ball(Layer.Solid, Petals[r.Next(Petals.Length)],
                            new(X + 0.12f, y, edgeZ - wob), 0.035f);
                }
                // ...spreading along under the shelf cap
                for (int i = 0; i < n; i++)
                {
                    // The under-cap run starts 0.08 in from the end and steps 0.09 toward the
                    // middle, so n leaves reach 0.08 + 0.09(n - 1) inward.
                    float z = edgeZ - side * (0.08f + i * 0.09f);
                    b.Ball(Layer.Solid, i % 2 == 0 ? Leaf : C(0.3f, 0.65f, 0.25f),
                        new(X + 0.15f, ShelfFrame.CapBottom - 0.06f + Mathf.Sin(i) * 0.03f, z),
                        new(0.03f, 0.05f, 0.07f),
                        Quaternion.Euler(Rn(r, -60f, 60f), 0f, 0f));
                }
            }
        }
    }

    // A stemmed flower with five petals around a yellow heart.
    private static void Flower(Baker b, Vector3 at, float height, Color petal, Random r)
    {
        // The stem cylinder is centered at half height, so it runs from the base point up to the
        // head.
        b.Cyl(Layer.Solid, Leaf, at + new Vector3(0f, height * 0.5f, 0f), 0.012f, height);
        // a small leaf so the stem reads as a plant, not a pole
        b.Ball(Layer.Solid, C(0.25f, 0.6f, 0.22f),
            at + new Vector3(0f, height * 0.45f, 0.025f),
            new Vector3(0.02f, 0.015f, 0.05f), Quaternion.Euler(20f, 0f, 0f));
        var head = at + new Vector3(0f, height, 0f);
        // Every petal shares the 35° tilt about z, and the 72° steps around y spread five petals
        // evenly.
        var lay = Quaternion.Euler(0f, 0f, 35f); // heads tilt back a little
        for (int i = 0; i < 5; i++)
        {
            var q = lay * Quaternion.Euler(0f, i * 72f, 0f);
            b.Ball(Layer.Solid, petal, head + q * new Vector3(0.028f, 0f, 0f),
                new Vector3(0.045f, 0.014f, 0.03f), q);
        }
        // The yellow heart sits 0.006 above the petals along the tilted axis, so it shows over
        // them.
        b.Ball(Layer.Solid, C(1f, 0.82f, 0.2f), head + lay * new Vector3(0f, 0.006f, 0f), 0.026f);
    }

    // Spring centerpiece: a birdhouse on a post with a bird perched on the roof.
    private static void Birdhouse(Baker b, Vector3 at)
    {
        var white = C(0.95f, 0.93f, 0.88f);
        var ice = C(0.55f, 0.75f, 0.95f);
        var pink = C(0.92f, 0.42f, 0.38f);
        // The white post rises 0.24, and the box body sits on top from 0.24 to 0.48. The two roof
        // panels are pitched ±35°, and the rotated ice box fills the gable between them.
        b.Cyl(Layer.Solid, white, at + new Vector3(0f, 0.12f, 0f), 0.04f, 0.24f);
        b.Box(Layer.Solid, ice, at + new Vector3(0f, 0.36f, 0f), new(0.2f, 0.24f, 0.2f));
        b.Box(Layer.Solid, pink, at + new Vector3(0f, 0.53f, 0.065f), new(0.26f, 0.02f, 0.17f), Quaternion.Euler(35f, 0f, 0f));
        b.Box(Layer.Solid, pink, at + new Vector3(0f, 0.53f, -0.065f), new(0.26f, 0.02f, 0.17f), Quaternion.Euler(-35f, 0f, 0f));
        b.Box(Layer.Solid, ice, at + new Vector3(0f, 0.505f, 0f), new(0.2f, 0.08f, 0.14f), Quaternion.Euler(45f, 0f, 0f));
        // The black disc is the entrance hole on the -X face, with the perch below it. -X is the
        // front throughout these scenes.
        b.Cyl(Layer.Solid, Black, at + new Vector3(-0.101f, 0.39f, 0f), 0.07f, 0.004f, Quaternion.Euler(0f, 0f, 90f));
        b.Cyl(Layer.Solid, Wood, at + new Vector3(-0.13f, 0.32f, 0f), 0.012f, 0.06f, Quaternion.Euler(0f, 0f, 90f));
        // the bird on the roof
        var indigo = C(0.35f, 0.55f, 0.9f);
        b.Ball(Layer.Solid, indigo, at + new Vector3(-0.02f, 0.6f, 0.03f), new(0.08f, 0.06f, 0.05f), Quaternion.identity);
        b.Ball(Layer.Solid, indigo, at + new Vector3(-0.06f, 0.64f, 0.03f), 0.045f);
        b.Cone(Layer.Solid, C(1f, 0.7f, 0.2f), at + new Vector3(-0.09f, 0.64f, 0.03f), 0.015f, 0.025f, Quaternion.Euler(0f, 0f, 90f));
        b.Ball(Layer.Solid, C(0.95f, 0.5f, 0.4f), at + new Vector3(-0.05f, 0.6f, 0.03f), new(0.03f, 0.03f, 0.052f), Quaternion.identity);
        // This adds a point just ahead of the roof bird's beak, with a fourth value of 0.35, to
        // b.Notes.
        b.Notes.Add(new Vector4(at.x - 0.11f, at.y + 0.66f, at.z + 0.03f, 0.35f));
    }

    private static void Butterfly(Baker b, Vector3 at, Color c, float yaw, float open)
    {
        // The body cylinder lies along the yawed frame, turned 90° about z.
        var f = Yaw(yaw);
        b.Cyl(Layer.Solid, Black, at, 0.008f, 0.05f, f * Quaternion.Euler(0f, 0f, 90f));
        for (int side = -1; side <= 1; side += 2)
        {
            // Each wing rotates by side × open about x, so a larger open value raises both wings
            // symmetrically.
            var wing = f * Quaternion.Euler(side * open, 0f, 0f);
            b.Ball(Layer.Solid, c, at + wing * new Vector3(0.006f, 0f, side * 0.028f),
                new Vector3(0.035f, 0.004f, 0.05f), wing);
            // The inner wing is a darker copy of c, set slightly toward -x and closer to the body.
            b.Ball(Layer.Solid, ShelfFrame.Darker(c, 0.8f), at + wing * new Vector3(-0.018f, 0f, side * 0.02f),
                new Vector3(0.025f, 0.004f, 0.032f), wing);
        }
    }

    // ---------- Easter ----------

    private static void Easter(Baker b, ShelfLook look, Random r)
    {
        // The centerpiece: a bunny, or a fancy egg for the second variant.
        if (look.On(ShelfTheme.Easter, "Bunny") && Fit(0f, 0.2f))
        {
            // Variant 0 places a bunny, and any other variant places a fancy egg. Both need a 0.2
            // half-width clear at the center.
            if (look.Variant == 0) Bunny(b, new(X, Stage, 0f), r);
            else FancyEgg(b, new(X, Stage, 0f), r);
        }

        // Big painted eggs (or baskets) beside the centerpiece and at the ends.
        if (look.On(ShelfTheme.Easter, "BigEggs"))
        {
            float[] sites = { 0.66f, -0.66f, 3.18f, -3.18f };
            for (int k = 0, n = Mathf.Min(sites.Length, look.Count(4)); k < n; k++)
            {
                // The first two sites are kept at least 0.4 from the center with their sign
                // preserved. If Z(0.66) returned 0.3, the sites would become ±0.4. The end sites
                // use Z unchanged.
                float site = k < 2
                    ? Mathf.Sign(sites[k]) * Mathf.Max(Z(Mathf.Abs(sites[k])), 0.4f)
                    : Z(sites[k]);
                if (!Fit(site, 0.16f)) continue;
                if (look.Variant == 1) EggBasket(b, new(X, Stage, site), r);
                else
                {
                    float d = Rn(r, 0.27f, 0.31f);
                    // The egg mesh is d × 1.3d tall, so lifting by 0.65d sets its bottom on the
                    // shelf surface at y = 3.
                    var at = new Vector3(X, Stage + d * 0.65f, site);
                    PaintedEgg(b, at, d, Quaternion.Euler(
                        Rn(r, -6f, 6f), Rn(r, 0f, 360f), Rn(r, -8f, 8f)), r);
                }
            }
        }

        // The sign draws HAPPY EASTER with the five-color palette, plus one darker blue-grey
        // color.
        if (look.On(ShelfTheme.Easter, "Sign"))
            Words(b, "HAPPY", "EASTER", new[] {
                C(1f, 0.55f, 0.72f), // pink
                C(0.45f, 0.8f, 1f),  // sky
                C(1f, 0.9f, 0.35f),  // butter
                C(0.5f, 0.95f, 0.55f), // sage
                C(0.8f, 0.6f, 1f)    // lavender
            }, C(0.25f, 0.3f, 0.45f));

        // Three balloons in egg colors, placed per variant.
        if (look.On(ShelfTheme.Easter, "Balloons"))
        {
            // Three balloon sites are used per variant. The third sits at +2.55 in variant 0 and
            // -2.5 in variant 1.
            float[] sites = look.Variant == 0
                ? new[] { 1.42f, -1.42f, 2.55f } : new[] { 1.38f, -1.38f, -2.5f };
            for (int k = 0; k < sites.Length; k++)
            {
                float z = Z(sites[k]);
                // The color index (3k + Variant) modulo the palette length spreads the balloons
                // across EggColors. The last argument grows by 0.04 per balloon.
                if (Fit(z, 0.1f))
                    Balloon(b.Floating, new(X - 0.05f, Stage, z),
                        EggColors[(k * 3 + look.Variant) % EggColors.Length], true, 0.5f + k * 0.04f);
            }
        }

        // Straw nests full of painted eggs.
        if (look.On(ShelfTheme.Easter, "Nests"))
        {
            // Only the first Count(2) sites are used, capped at four, so the inner ±1.7 nests come
            // first.
            float[] sites = { 1.7f, -1.7f, 2.75f, -2.75f };
            for (int k = 0, n = Mathf.Min(sites.Length, look.Count(2)); k < n; k++)
            {
                float z = Z(sites[k]);
                if (Fit(z, 0.14f)) Nest(b, new(X, Stage, z), r);
            }
        }

        // Chicks in pairs, a big one and a small one.
        if (look.On(ShelfTheme.Easter, "Chicks"))
        {
            float[] sites = { 1.18f, -1.18f, 2.25f, -2.25f };
            for (int k = 0, n = Mathf.Min(sites.Length, look.Count(4)); k < n; k++)
            {
                float z = Z(sites[k]);
                // Fit is checked at z + 0.08, about the midpoint between the big chick at z and
                // the small one at z + 0.17, so the pair is accepted or skipped together.
                if (!Fit(z + 0.08f, 0.14f)) continue;
                Chick(b, new(X, Stage, z), Rn(r, -25f, 25f), 1.5f);
                Chick(b, new(X + 0.06f, Stage, z + 0.17f), Rn(r, -40f, 40f), 1.1f);
            }
        }

        // A garland of small eggs hanging from a sagging ribbon along the whole shelf;
        // the more progress, the denser it gets.
        if (look.On(ShelfTheme.Easter, "EggLine"))
        {
            var bow = C(0.95f, 0.9f, 0.8f);
            // Gap shrinks as Amount grows. Amount 1 gives 0.17, while Amount 0.25 gives a square
            // root of 0.5 raised to the 0.6 floor, so the gap is about 0.283. The floor also
            // covers Amount 0.
            float gap = 0.17f / Mathf.Max(0.6f, Mathf.Sqrt(look.Amount));
            float end = ShelfFrame.HalfLength - 0.08f;
            for (float pz = -end; pz <= end; pz += gap)
            {
                // The sag repeats every 1.625 along z from the left end. It is 0 at multiples of
                // 1.625 and reaches the full 0.06 at odd multiples of 0.8125.
                float t = Mathf.Abs(Mathf.Sin((pz + end) / 0.8125f * Mathf.PI * 0.5f));
                float top = 2.95f - t * 0.06f;
                // Each ribbon piece is 2% longer than the gap, so neighboring pieces overlap with
                // no seams.
                b.Cyl(Layer.Solid, bow, new(X - 0.19f, top + 0.02f, pz), 0.004f, gap * 1.02f,
                    Quaternion.Euler(90f, 0f, 0f)); // the ribbon (sagging up to 6 cm)
                // At d = 0.07 these eggs count as small in PaintedEgg. The 180° roll hangs them
                // upside down, 0.045 under the ribbon.
                PaintedEgg(b, new(X - 0.2f, top - 0.045f, pz), 0.07f,
                    Quaternion.Euler(Rn(r, -12f, 12f), Rn(r, 0f, 360f), 180f), r);
            }
        }

        // Eggs scattered on the floor in front of the shelf, some standing, some lying.
        if (look.On(ShelfTheme.Easter, "EggHunt"))
        {
            // The egg count scales with shelf length against DesignHalf, with a floor of 2. That
            // floor also keeps total - 1 from being zero in the Lerp below.
            int total = Mathf.Max(2, Mathf.RoundToInt(look.Count(9) * ShelfFrame.HalfLength / DesignHalf));
            float ez = ShelfFrame.HalfLength - 0.2f;
            for (int i = 0; i < total; i++)
            {
                // Eggs are spaced evenly between ±(HalfLength - 0.2) and jittered by ±0.1, so
                // neighbors can swap order.
                float z = Mathf.Lerp(-ez, ez, total == 1 ? 0.5f : (float)i / (total - 1))
                    + Rn(r, -0.1f, 0.1f);
                float d = Rn(r, 0.13f, 0.18f);
                bool lying = r.NextDouble() < 0.4;
                var q = lying
                    ? Quaternion.Euler(Rn(r, 70f, 90f), Rn(r, 0f, 360f), 0f)
                    : Quaternion.Euler(Rn(r, -8f, 8f), Rn(r, 0f, 360f), 0f);
                // A standing egg's half-height is 0.65d, and a tipped egg rests on its 0.5d
                // half-width, so both sit on y = 0.
                float restY = d * (lying ? 0.5f : 0.65f);
                // x runs from -0.41 to -0.59, in front of the shelf.
                float x = -0.31f - Rn(r, 0.1f, 0.28f);
                PaintedEgg(b, new(x, restY, z), d, q, r);
            }
        }
    }

    // Normalized egg shell point: height01 runs 0 (bottom) .. 1 (top), angle is the
    // longitude. The upper half narrows by up to 22%; lift pushes the point outward.
    private static Vector3 Shell(float d, float height01, float angle, float lift)
    {
        // height01 maps linearly onto cos(lat) = 2h - 1, so y runs from -0.5 to 0.5 and h = 0.5 is
        // the equator.
        float lat = Mathf.Acos(Mathf.Clamp(height01 * 2f - 1f, -1f, 1f));
        float y = Mathf.Cos(lat) * 0.5f;
        // The taper grows with y in the upper half only. At h = 0.75, lat is 60°, so the base
        // girth is 0.433, and 1 - 0.22 × 0.5 = 0.89 brings it to about 0.385. At h = 0.5 the girth
        // is 0.5.
        float girth = Mathf.Sin(lat) * 0.5f * (1f - 0.22f * Mathf.Max(0f, y * 2f))
            * (1f + lift);
        // Height is stretched by 1.3 to match the egg mesh scale. Lift widens the girth by (1 +
        // lift) but the height only by half as much.
        return new(Mathf.Cos(angle) * girth * d, y * d * 1.3f * (1f + lift * 0.5f),
            Mathf.Sin(angle) * girth * d);
    }

    // Width of the shell at a height, so bands follow the egg's shape.
    private static float ShellWidth(float d, float height01)
    {
        // This is Shell's girth at lift 0, doubled, so it gives the full shell width rather than
        // its radius.
        float lat = Mathf.Acos(Mathf.Clamp(height01 * 2f - 1f, -1f, 1f));
        float y = Mathf.Cos(lat) * 0.5f;
        return Mathf.Sin(lat) * (1f - 0.22f * Mathf.Max(0f, y * 2f)) * d;
    }

    private static void PaintedEgg(Baker b, Vector3 at, float d, Quaternion q, Random r)
    {
        // small means d under 0.1, whatever the egg's rotation.
        bool small = d < 0.1f;
        var egg = EggColors[r.Next(EggColors.Length)];
        var paint = PaintColors[r.Next(PaintColors.Length)];
        var accent = EggColors[r.Next(EggColors.Length)];
        // A matching accent would vanish against the shell, so it falls back to White. Shell,
        // paint and accent each take one random draw before the design roll.
        if (accent == egg) accent = White;
        // The shell mesh is scaled to d by 1.3d by d, the proportions that Shell assumes.
        b.Add(MeshKit.EggShape, Layer.Solid, egg, at, q, new(d, d * 1.3f, d));

        // Designs 0 to 3 are picked with equal odds. Design 4, the flowers, becomes dots on small
        // eggs, so small eggs get dots two times in five.
        int design = r.Next(5);
        if (small && design == 4) design = 1; // small eggs get dots instead of flowers
        switch (design)
        {
            case 0: // a wide band between two thin ones
                Band(b, at, q, d, 0.5f, 0.12f, paint);
                Band(b, at, q, d, 0.34f, 0.05f, accent);
                Band(b, at, q, d, 0.66f, 0.05f, accent);
                break;
            case 1: // rows of dots (one row on small eggs)
                int rows = small ? 1 : 2;
                for (int row = 0; row < rows; row++)
                {
                    var h01 = small ? 0.5f : (row == 0 ? 0.38f : 0.62f);
                    for (int i = 0; i < 7; i++)
                    {
                        // The second row is turned half a step, 360/14 degrees, so its dots fall
                        // between those of the first row.
                        var a = (i + row * 0.5f) * Mathf.PI * 2f / 7f;
                        b.Add(MeshKit.Dot, Layer.Solid, row == 0 ? paint : accent,
                            at + q * Shell(d, h01, a, 0.02f), q,
                            Vector3.one * (d * (small ? 0.2f : 0.16f)));
                    }
                }
                break;
            case 2: // a thin band with a zigzag around it
                Band(b, at, q, d, 0.5f, 0.03f, accent);
                for (int i = 0; i < 10; i++)
                {
                    // The ten zigzag strokes alternate between heights 0.42 and 0.58. Each stroke
                    // runs a tenth of a turn (π/5) to the opposite height, so its end meets the
                    // next stroke's start.
                    float a = i * Mathf.PI * 2f / 10f;
                    float hi = i % 2 == 0 ? 0.42f : 0.58f;
                    var p0 = Shell(d, hi, a, 0.01f);
                    var p1 = Shell(d, i % 2 == 0 ? 0.58f : 0.42f, a + Mathf.PI / 5f, 0.01f);
                    var v = p1 - p0;
                    // Each box is centered on its stroke, with its z axis turned along v. It is
                    // stretched 8% so the corners overlap.
                    b.Box(Layer.Solid, paint, at + q * ((p0 + p1) * 0.5f),
                        new(d * 0.06f, d * 0.06f, v.magnitude * 1.08f), q * Quaternion.LookRotation(v));
                }
                break;
            case 3: // a second, smaller shell raised a little, with a band
                // A 0.9-scale copy of the shell in the accent color is raised 0.08d, so a cap of
                // it shows above the outer shell.
                b.Add(MeshKit.EggShape, Layer.Solid, accent,
                    at + q * new Vector3(0f, d * 0.08f, 0f), q,
                    new(d * 0.9f, d * 1.14f, d * 0.9f));
                Band(b, at, q, d, 0.55f, 0.04f, paint);
                break;
            default: // three dot flowers around the middle, bands near the ends
                for (int i = 0; i < 3; i++)
                {
                    var h01 = 0.5f;
                    var a = i * Mathf.PI * 2f / 3f;
                    // The three flowers are 120° apart on the equator, lifted 2% off the shell.
                    var center = Shell(d, h01, a, 0.02f);
                    var radial = new Vector3(center.x, 0f, center.z).normalized;
                    var yAxis = Vector3.up;
                    // Petals circle in the plane spanned by the up axis and the tangent across
                    // radial, which lies flat against the shell.
                    var zAxis = Vector3.Cross(radial, yAxis);
                    for (int k = 0; k < 5; k++) // five petal dots around the center
                    {
                        float pa = k * Mathf.PI * 2f / 5f;
                        var offset = (yAxis * Mathf.Cos(pa) + zAxis * Mathf.Sin(pa)) * d * 0.09f;
                        b.Add(MeshKit.Dot, Layer.Solid, paint, at + q * (center + offset), q,
                            Vector3.one * (d * 0.1f));
                    }
                    // The yellow center is pushed 0.01d outward so it shows over the petals.
                    b.Add(MeshKit.Dot, Layer.Solid, C(1f, 0.85f, 0.2f),
                        at + q * (center + radial * d * 0.01f), q, Vector3.one * (d * 0.08f));
                }
                Band(b, at, q, d, 0.2f, 0.04f, accent);
                Band(b, at, q, d, 0.8f, 0.04f, accent);
                break;
        }
    }

    // A ring around the egg at a normalized height.
    private static void Band(Baker b, Vector3 at, Quaternion q, float d, float height01, float thick, Color c)
    {
        // 3.5% wider than the shell so the band shows over it
        float girth = ShellWidth(d, height01) * 1.035f;
        // Only Shell's y is used here. The cylinder is centered on the egg axis at that height and
        // turned with the egg.
        var onShell = Shell(d, height01, 0f, 0f);
        // The band's thickness is thick × d, so a 0.12 band on a 0.3 egg is 0.036 thick.
        b.Add(MeshKit.Cylinder, Layer.Solid, c,
            at + q * new Vector3(0f, onShell.y, 0f), q, new(girth, d * thick, girth));
    }

    private static void Nest(Baker b, Vector3 at, Random r)
    {
        var straw = C(0.62f, 0.45f, 0.22f);
        var straw2 = C(0.75f, 0.6f, 0.3f);
        // Every nest size carries the 1.25 factor, so the whole nest scales from one number.
        b.Cyl(Layer.Solid, straw, at + new Vector3(0f, 0.025f, 0f), 0.34f * 1.25f, 0.05f);
        for (int i = 0; i < 18; i++) // straw tufts around the rim
        {
            // There are 18 tufts at 20° steps on a 0.2 circle, each yawed by -a so it lies along
            // the rim.
            float a = i * Mathf.PI * 2f / 18f;
            b.Ball(Layer.Solid, i % 2 == 0 ? straw : straw2,
                at + new Vector3(Mathf.Cos(a) * 0.16f * 1.25f, 0.065f, Mathf.Sin(a) * 0.16f * 1.25f),
                new Vector3(0.1f, 0.08f, 0.08f) * 1.25f, Yaw(-a * Mathf.Rad2Deg));
        }
        // Five eggs rest in the bowl and one sits on top at 0.19. At d = 0.13 they are not small,
        // so all five designs are possible.
        var offs = new[] {
            new Vector3(-0.06f, 0.11f, 0.075f), new Vector3(-0.075f, 0.11f, -0.075f),
            new Vector3(0.06f, 0.12f, 0.085f), new Vector3(0.06f, 0.12f, -0.075f),
            new Vector3(0f, 0.19f, 0f), new Vector3(-0.11f, 0.11f, 0f)
        };
        for (int i = 0; i < offs.Length; i++)
            PaintedEgg(b, at + offs[i], 0.13f,
                Quaternion.Euler(Rn(r, -25f, 25f), Rn(r, 0f, 180f), Rn(r, -25f, 25f)), r);
    }

    private static void Bunny(Baker b, Vector3 at, Random r)
    {
        // a sitting bunny holding a painted egg, built at 1.2x
        var fur = C(0.93f, 0.92f, 0.9f);
        var pink = C(0.98f, 0.65f, 0.72f);
        // Each offset and size is multiplied by 1.2 after being written, so the offsets are
        // unscaled design values.
        b.Ball(Layer.Solid, fur, at + new Vector3(0.02f, 0.16f, 0f) * 1.2f, new Vector3(0.26f, 0.32f, 0.25f) * 1.2f, Quaternion.identity);
        b.Ball(Layer.Solid, fur, at + new Vector3(-0.01f, 0.38f, 0f) * 1.2f, 0.18f * 1.2f);
        for (int side = -1; side <= 1; side += 2)
        {
            // Each ear leans out to its own side by 10° and tips back by 8°.
            var tilt = Quaternion.Euler(side * -10f, 0f, -8f);
            b.Ball(Layer.Solid, fur, at + new Vector3(0f, 0.55f, side * 0.045f) * 1.2f, new Vector3(0.045f, 0.22f, 0.06f) * 1.2f, tilt);
            b.Ball(Layer.Solid, pink, at + new Vector3(-0.018f, 0.55f, side * 0.045f) * 1.2f, new Vector3(0.015f, 0.17f, 0.035f) * 1.2f, tilt);
            b.Ball(Layer.Solid, fur, at + new Vector3(-0.1f, 0.06f, side * 0.08f) * 1.2f, new Vector3(0.14f, 0.05f, 0.07f)* 1.2f, Quaternion.identity);
            b.Ball(Layer.Solid, fur, at + new Vector3(-0.1f, 0.18f, side * 0.07f) * 1.2f, new Vector3(0.06f, 0.08f, 0.05f)* 1.2f, Quaternion.identity);
            // The eyes and the white ball pairs below them face -x, the front.
            b.Ball(Layer.Solid, Black, at + new Vector3(-0.08f, 0.41f, side * 0.04f) * 1.2f, 0.022f * 1.2f);
            b.Ball(Layer.Solid, White, at + new Vector3(-0.085f, 0.36f, side * 0.025f) * 1.2f, 0.045f* 1.2f);
        }
        b.Ball(Layer.Solid, pink, at + new Vector3(-0.1f, 0.375f, 0f) * 1.2f, 0.022f * 1.2f);
        // The tail sits at +x, on the back.
        b.Ball(Layer.Solid, White, at + new Vector3(0.15f, 0.1f, 0f) * 1.2f, 0.08f* 1.2f);
        // The egg's position is scaled by 1.2 but its size of 0.14 is not, and its fixed rotation
        // shows the same face every time.
        PaintedEgg(b, at + new Vector3(-0.17f, 0.2f, 0f) * 1.2f, 0.14f,
            Quaternion.Euler(0f, 20f, 8f), r);
    }
}

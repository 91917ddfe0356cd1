/*
 * Chooses a seasonal theme, either by date or by the player's choice, and builds that theme's
 * shelf dressing through a Baker. Decorate is the entry point: it resets the shared placement
 * state (the _zScale and the Placed list of claimed stage slices), seeds a Random from the shelf
 * seed and the theme, and runs the theme's own builder. It then runs FillStage, which measures the
 * unclaimed gaps and fills them through FillOne. Every stage piece claims its slice through Fit
 * before it is built, so fixed pieces must go in before the filler, and Z and Fit are only
 * meaningful after Decorate has set their state. The date side (Resolve, ByDate, IsOpen,
 * EasterSunday, SpringStart) decides which theme shows and when a chosen one unlocks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShopItems;

internal static partial class Themes
{
    // ---- catalogue --------------------------------------------------------

    internal const int DaysBefore = 14;   // a theme hangs this long before its day
    internal const int DaysAfter = 3;     // ...and this long after

    /// <summary>
    /// World height of the stage surface; Y maps the design height DesignStage onto exactly this
    /// value, and pieces are built standing on it.
    /// </summary>
    private const float Stage = 3f;
    /// <summary>
    /// Depth at which stage pieces stand; FillOne jitters it by up to 0.03 either way.
    /// </summary>
    private const float X = -0.48f;
    /// <summary>
    /// Design half-length of the stage; Decorate scales it onto HalfLength - 0.15, so a design Z of
    /// 3.3 lands 0.15 inside the real end.
    /// </summary>
    private const float DesignHalf = 3.3f;
    private const float DesignStage = 3.05f;
    private const float DesignBody = 3f;
    private const float DesignHeader = 0.85f;
    /// <summary>
    /// Gaps narrower than this are left empty by FillStage.
    /// </summary>
    private const float FillGap = 0.6f;

    /// <summary>
    /// Builds a catalogue entry whose description ends with the theme's title, e.g. " (New Year
    /// theme.)" for NewYear.
    /// </summary>
    private static Piece P(ShelfTheme t, string id, string label, string desc) =>
        new() { Theme = t, Id = id, Label = label, Description = desc + " (" + Title(t) + " theme.)" };

    /// <summary>
    /// Linear scan of Catalog that returns the first entry matching both theme and id, or null when
    /// none does.
    /// </summary>
    internal static Piece Find(ShelfTheme t, string id)
    {
        foreach (var b in Catalog)
            if (b.Theme == t && b.Id == id) return b;
        return null;
    }

    /// <summary>
    /// Only NewYear needs a spaced title; every other theme uses its enum name as is.
    /// </summary>
    internal static string Title(ShelfTheme t) => t == ShelfTheme.NewYear ? "New Year" : t.ToString();

    /// <summary>The theme in force right now: the player's choice when it is
    /// open to be shown, otherwise the theme for today's date.</summary>
    internal static ShelfTheme Resolve(ShelfTheme chosen)
    {
        // The date is read once, so the unlock check and the fallback both use the same instant.
        DateTime now = DateTime.Now;
        // Auto never forces a theme and always falls through to the date; a locked choice does
        // the same.
        if (chosen != ShelfTheme.Auto && IsOpen(chosen, now, out _)) return chosen;
        return ByDate(now);
    }

    /// <summary>The theme for a given date: each occasion shows from two weeks
    /// before its day until three days after. Of those that are due, the one
    /// that ends first wins.</summary>
    internal static ShelfTheme ByDate(DateTime d)
    {
        // The time of day is dropped so a window compares whole days.
        DateTime today = d.Date;
        ShelfTheme best = ShelfTheme.Classic;
        DateTime bestEnd = DateTime.MaxValue;
        // Three years are tried so that windows crossing the turn of the year are found: in early
        // January, last year's New Year (Dec 31 to Jan 1) is the one still due.
        for (int y = today.Year - 1; y <= today.Year + 1; y++)
        {
            DateTime easter = EasterSunday(y), spring = SpringStart(y);
            // Each occasion gives its first and last day; Consider widens that by DaysBefore and
            // DaysAfter. Example: on Dec 24 Christmas (last Dec 26) and New Year (last Jan 1) are
            // both due, and Christmas wins for ending first; from Dec 30 only New Year is left.
            Consider(today, ShelfTheme.Halloween, new DateTime(y, 10, 31), new DateTime(y, 10, 31),
                        ref best, ref bestEnd);
            Consider(today, ShelfTheme.Christmas, new DateTime(y, 12, 25), new DateTime(y, 12, 26),
                        ref best, ref bestEnd);
            Consider(today, ShelfTheme.NewYear, new DateTime(y, 12, 31), new DateTime(y + 1, 1, 1),
                        ref best, ref bestEnd);
            Consider(today, ShelfTheme.Easter, easter, easter.AddDays(1),
                        ref best, ref bestEnd);
            Consider(today, ShelfTheme.Spring, spring, spring, ref best, ref bestEnd);
        }
        return best;
    }

    /// <summary>
    /// Keeps t as the running best when day lies in its widened window and t's last day is strictly
    /// earlier than the best so far, so on a tie the occasion considered first stays.
    /// </summary>
    private static void Consider(DateTime day, ShelfTheme t, DateTime first, DateTime last,
                                ref ShelfTheme best, ref DateTime bestEnd)
    {
        if (day < first.AddDays(-DaysBefore) || day > last.AddDays(DaysAfter)) return;
        if (last >= bestEnd) return;     // the occasion that ends first wins
        best = t;
        bestEnd = last;
    }

    /// <summary>Whether a theme may be picked on a date: it is already on, or it
    /// is time for it. Halloween has no date to unlock: it is always there.</summary>
    internal static bool IsOpen(ShelfTheme t, DateTime now, out DateTime opens)
    {
        // Themes with no unlock date report today as their opening day.
        opens = now.Date;
        switch (t)
        {
            case ShelfTheme.NewYear: opens = NewYearOpens; break;
            case ShelfTheme.Spring:  opens = SpringOpens; break;
            case ShelfTheme.Easter:  opens = EasterOpens; break;
            // Christmas, Halloween and Classic all land here, so they are always open.
            default:                 return true;
        }
        // A theme unlocks at the very instant held in its opening value, not at the start of the
        // next day.
        return now >= opens;
    }

    internal static bool IsOpen(ShelfTheme t) => IsOpen(t, DateTime.Now, out _);

    /// <summary>
    /// Returns null when the theme is open, so a caller can treat null as "no lock message".
    /// </summary>
    internal static string LockText(ShelfTheme t)
    {
        if (IsOpen(t, DateTime.Now, out var opens)) return null;
        // The invariant culture keeps the day and month names in English whatever the machine's
        // locale is.
        return "Locked. " + Title(t) + " opens on "
             + opens.ToString("dddd d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + ".";
    }

    /// <summary>The first day of spring: the local day of the March equinox,
    /// from Meeus' series for the equinox instant.</summary>
    internal static DateTime SpringStart(int year)
    {
        // Millennia counted from the year 2000, the time variable the polynomial below expects.
        double c = (year - 2000) / 1000.0;
        // The spring equinox (Julian day), Meeus 27.1.
        double jde = 2451623.80984 + 365242.37404 * c + 0.05169 * c * c
                   - 0.00411 * c * c * c - 0.00057 * c * c * c * c;
        // The Julian day is turned into a DateTime by adding its offset in days from the Julian
        // day of the epoch built here.
        DateTime utc = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddDays(jde - 2451545.0);
        // Converting to local time can move the day when the equinox falls near midnight UTC.
        return utc.ToLocalTime().Date;        // ...on the local day it falls on
    }

    /// <summary>New Year is written with the year the coming year starts in: a
    /// date in July or later counts toward the next year.</summary>
    internal static int NewYearNumber(DateTime d) => d.Month < 7 ? d.Year : d.Year + 1;

    /// <summary>Easter Sunday for a year (the Gregorian computus).</summary>
    internal static DateTime EasterSunday(int y)
    {
        // Integer-only Gregorian Easter algorithm; every division truncates, and the steps must
        // keep this order because each uses the values before it.
        int a = y % 19, b = y / 100, q = y % 100, c = b / 4, d = b % 4;
        int e = (b + 8) / 25, g = (b - e + 1) / 3, h = (19 * a + b - c - g + 15) % 30;
        int k = q / 4, l = q % 4, m = (32 + 2 * d + 2 * k - h - l) % 7;
        int n = (a + 11 * h + 22 * m) / 451;
        // The final sum is at least 114, so month comes out as 3 or 4 and day is its remainder
        // plus one, for a date in March or April.
        int month = (h + m - 7 * n + 114) / 31;
        int day = (h + m - 7 * n + 114) % 31 + 1;
        return new DateTime(y, month, day);
    }

    // ---- palettes ---------------------------------------------------------

    internal static Palette PaletteOf(ShelfTheme t) => t switch
    {
        ShelfTheme.Christmas => new Palette {
            Frame = C(0.46f, 0.05f, 0.06f), Board = C(0.9f, 0.9f, 0.87f),
            Back = C(0.07f, 0.25f, 0.13f), Trim = C(0.86f, 0.66f, 0.22f),
            Header = C(0.09f, 0.31f, 0.16f), Strip = C(1f, 0.92f, 0.76f),
            Lamp = C(1f, 0.85f, 0.68f), Accent = C(0.95f, 0.36f, 0.34f) },
        ShelfTheme.Halloween => new Palette {
            Frame = C(0.12f, 0.07f, 0.16f), Board = C(0.27f, 0.18f, 0.12f),
            Back = C(0.08f, 0.05f, 0.1f), Trim = C(1f, 0.46f, 0.06f),
            Header = C(0.2f, 0.09f, 0.27f), Strip = C(1f, 0.55f, 0.16f),
            Lamp = C(1f, 0.55f, 0.2f), Accent = C(1f, 0.55f, 0.12f) },
        ShelfTheme.Spring => new Palette {
            Frame = C(0.5f, 0.78f, 0.64f), Board = C(0.86f, 0.77f, 0.6f),
            Back = C(0.86f, 0.93f, 0.84f), Trim = C(0.96f, 0.62f, 0.74f),
            Header = C(0.98f, 0.92f, 0.62f), Strip = C(1f, 0.98f, 0.9f),
            Lamp = C(1f, 0.97f, 0.9f), Accent = C(0.55f, 0.88f, 0.62f) },
        ShelfTheme.Easter => new Palette {
            Frame = C(0.7f, 0.6f, 0.86f), Board = C(0.96f, 0.92f, 0.8f),
            Back = C(1f, 0.95f, 0.76f), Trim = C(0.55f, 0.85f, 0.7f),
            Header = C(0.62f, 0.8f, 0.95f), Strip = C(1f, 0.97f, 0.9f),
            Lamp = C(1f, 0.94f, 0.86f), Accent = C(0.8f, 0.68f, 0.98f) },
        ShelfTheme.NewYear => new Palette {
            Frame = C(0.05f, 0.05f, 0.06f), Board = C(0.2f, 0.2f, 0.22f),
            Back = C(0.06f, 0.07f, 0.15f), Trim = C(0.9f, 0.72f, 0.3f),
            Header = C(0.08f, 0.08f, 0.14f), Strip = C(1f, 0.85f, 0.55f),
            Lamp = C(1f, 0.88f, 0.7f), Accent = C(0.98f, 0.8f, 0.36f) },
        _ => new Palette {                    // Classic
            Frame = C(0.15f, 0.18f, 0.22f), Board = C(0.62f, 0.64f, 0.65f),
            Back = C(0.26f, 0.29f, 0.33f), Trim = C(0.95f, 0.78f, 0.22f),
            Header = C(0.06f, 0.07f, 0.11f), Strip = C(0.45f, 0.95f, 0.95f),
            Lamp = ShelfFrame.LampColor, Accent = C(0.45f, 0.92f, 0.86f) },
    };

    /// <summary>How the theme's lights move.</summary>
    internal static Motion MotionOf(ShelfTheme t) => t switch
    {
        ShelfTheme.Christmas => Motion.Twinkle,
        ShelfTheme.Halloween => Motion.Flicker,
        ShelfTheme.NewYear => Motion.Pulse,
        _ => Motion.None,
    };

    /// <summary>
    /// All palette colours are opaque.
    /// </summary>
    private static Color C(float r, float g, float b) => new(r, g, b, 1f);

    // ---- stage-space mapping ----------------------------------------------
    //
    // Pieces are laid out on a design stage and then scaled along Z to the
    // real one, with one factor for the whole stage.

    private static float Z(float z) => z * _zScale;              // stage Z -> world Z

    /// <summary>
    /// Design heights are measured from DesignStage and stretched by the header's real height over
    /// its design height (0.85), so Y(3.05) equals Stage exactly and Y(3.9) sits one full HeaderH
    /// above it.
    /// </summary>
    private static float Y(float y) =>                           // stage height -> world
        Stage
        + (y - DesignStage) * (ShelfFrame.HeaderH / DesignHeader);

    /// <summary>
    /// Shrinks a design height on the 3-unit body to 2.94 world units, e.g. H(2.95) is about 2.89.
    /// </summary>
    private static float H(float y) => y * ShelfFrame.BodyTop / DesignBody;   // a design height, scaled to the body

    // ---- placement --------------------------------------------------------

    private static float Edge => ShelfFrame.HalfLength - 0.1f;

    /// <summary>Claims the slice [z-half, z+half] of the stage if it is free,
    /// recording it so nothing else lands on it.</summary>
    private static bool Fit(float z, float half)
    {
        // The slice must end at least 0.03 inside the stage end.
        if (Mathf.Abs(z) + half > ShelfFrame.HalfLength - 0.03f) return false;
        // Each Placed entry is (centre, half-width); two slices clash unless their centres are at
        // least both halves plus 0.02 apart. Example: with (0.5, 0.1) placed, z = 0.7 at half 0.1
        // fails (0.2 < 0.22), while z = 0.75 fits.
        foreach (var slot in Placed)
            if (Mathf.Abs(z - slot.x) < half + slot.y + 0.02f) return false;
        Placed.Add(new Vector2(z, half));
        return true;
    }

    // ---- dispatcher -------------------------------------------------------

    internal static void Decorate(Baker b, ShelfLook look, string seed)
    {
        // Must come before the theme builders run, because Z uses it and most fixed positions are
        // given in design units.
        _zScale = (ShelfFrame.HalfLength - 0.15f) / DesignHalf;
        // Claims from the previous shelf or theme are dropped, so each call starts with an empty
        // stage.
        Placed.Clear();
        // Seeded per shelf and per theme, so each keeps its own layout.
        var r = new System.Random(Hash(seed) ^ ((int)look.Theme * 7919));

        // Theme builders run first and claim their fixed spots; the filler only sees what is left
        // afterwards.
        switch (look.Theme)
        {
            case ShelfTheme.Christmas: Christmas(b, look, r); break;
            case ShelfTheme.Halloween: Halloween(b, look, r); break;
            case ShelfTheme.Spring: Spring(b, look, r); break;
            case ShelfTheme.Easter: Easter(b, look, r); break;
            case ShelfTheme.NewYear: NewYear(b, look, r); break;
            default: Classic(b, look, r); break;
        }
        // Shares the same Random, so the fill depends on how many draws the theme builder used
        // before it.
        FillStage(b, look, r);
    }

    /// <summary>Fills the rest of the stage: the gaps the pieces above left are
    /// measured and filled with what that theme likes.</summary>
    private static void FillStage(Baker b, ShelfLook look, System.Random r)
    {
        // With "Fill" off, only the theme's own pieces are shown.
        if (!look.On(look.Theme, "Fill")) return;

        // Claims made outside Fit still have to be fenced off.
        if (look.Theme == ShelfTheme.Classic &&
            (look.On(ShelfTheme.Classic, "Neon") || look.On(ShelfTheme.Classic, "Marquee")))
            Placed.Add(new Vector2(0f, SignZ + 0.05f));
        // The year sign takes the middle ±0.65 of the stage.
        if (look.Theme == ShelfTheme.NewYear && look.On(ShelfTheme.NewYear, "Year"))
            Placed.Add(new Vector2(0f, 0.65f));

        // The sweep below runs from one end of the stage to the other, 0.05 inside each end.
        float reach = ShelfFrame.HalfLength - 0.05f;
        var slots = new List<Vector2>(Placed);
        // A sorted copy, so the sweep sees the claims from left to right while Fit can still
        // append to Placed during filling.
        slots.Sort((p, q) => p.x.CompareTo(q.x));
        var gaps = new List<Vector2>();      // open intervals, (z0, z1)
        float last = -reach;
        foreach (var pc in slots)
        {
            // last is the furthest right edge reached so far, so overlapping claims count as one.
            // Example: with reach 2.95 and one claim (0, 0.5), the gaps are (-2.95, -0.5) and
            // (0.5, 2.95).
            if (pc.x - pc.y - last >= FillGap) gaps.Add(new Vector2(last, pc.x - pc.y));
            last = Mathf.Max(last, pc.x + pc.y);
        }
        if (reach - last >= FillGap) gaps.Add(new Vector2(last, reach));

        // Amount 1 spaces fillers 0.55 apart and Amount 4 spaces them 0.275 apart; anything at or
        // below 0.5 is treated as 0.5, giving about 0.78.
        float spacing = 0.55f / Mathf.Sqrt(Mathf.Max(0.5f, look.Amount));

        // Each variant starts the piece cycle three places further on; v keeps counting across
        // gaps, and globes counts snow globes over the whole stage.
        int v = look.Variant * 3, globes = 0;
        foreach (var gap in gaps)
        {
            // The gap is shrunk by 0.03 at each end and split into n equal cells, each holding one
            // piece at its centre. Example: a 2.45-wide gap at spacing 0.55 gives len 2.39 and n
            // 4, so cells are about 0.6 wide and half is about 0.28.
            float len = gap.y - gap.x - 0.06f;
            int n = Mathf.Max(1, Mathf.FloorToInt(len / spacing));
            for (int i = 0; i < n; i++)
                FillOne(b, look.Theme, r, gap.x + 0.03f + len * (i + 0.5f) / n, v++,
                        len / n * 0.5f - 0.02f,
                        ref globes);
        }
    }

    /// <summary>One filling piece for its theme. `k` cycles through the pieces
    /// that theme has, so neighbours differ.</summary>
    private static void FillOne(Baker b, ShelfTheme theme, System.Random r,
                                float z, int k, float half, ref int globes)
    {
        // The piece stands at stage height, pushed a little forward or back at random.
        Vector3 c = new(X + Rn(r, -0.03f, 0.03f), Stage, z);
        switch (theme)
        {
            case ShelfTheme.Christmas:
            {
                Color red = C(0.8f, 0.08f, 0.1f);
                Color[] wraps = { red, C(0.12f, 0.45f, 0.22f), C(0.2f, 0.35f, 0.8f),
                                  C(0.85f, 0.7f, 0.25f), C(0.9f, 0.9f, 0.9f) };
                // The cycle is: 0 a single gift, 1 a snow globe, 2 a pair of gifts.
                int pick = k % 3;
                // A third globe, or one in a cell narrower than its 0.1 half-width, turns into a
                // single gift.
                if (pick == 1 && (globes >= 2 || half < 0.1f)) pick = 0;
                if (pick == 2 && half < 0.17f) pick = 0;
                // If the chosen piece does not fit, the code falls through to the single gift's
                // smaller claim.
                if (pick == 1 && Fit(z, 0.1f))
                {
                    SnowGlobe(b, c, k % 2 == 0, red);
                    globes++;
                }
                else if (pick == 2 && Fit(z, 0.17f))
                {
                    // A red gift gets a gold ribbon; any other colour gets a red one.
                    Color col = wraps[r.Next(wraps.Length)];
                    Gift(b, c + new Vector3(0f, 0f, 0.08f), 0.2f,
                         col, col == wraps[0] ? Gold : red, Rn(r, -15f, 15f));
                    Gift(b, c + new Vector3(0.03f, 0f, -0.1f), 0.14f,
                         wraps[(k + 2) % wraps.Length], Gold, Rn(r, -25f, 25f));
                }
                else if (Fit(z, 0.12f))
                {
                    float s = Rn(r, 0.17f, 0.22f);
                    Color col = wraps[r.Next(wraps.Length)];
                    // Gold and white wraps get red ribbons, the rest gold; odd k stacks a smaller
                    // gift on top, raised by the lower gift's size s.
                    Gift(b, c, s, col, col == wraps[3] || col == wraps[4] ? red : Gold, Rn(r, -20f, 20f));
                    if (k % 2 == 1)
                        Gift(b, c + new Vector3(0f, s, 0f), s * 0.6f,
                             wraps[(k + 1) % wraps.Length], Gold, Rn(r, -30f, 30f));
                }
                break;
            }

            case ShelfTheme.Halloween:
            {
                int pick = k % 3;                      // 0 pumpkin, 1 bucket, 2 skull
                // The bucket needs a cell at least 0.13 half-wide; a bucket that cannot go in, or
                // a skull that does not fit, becomes a pumpkin.
                if (pick == 1 && half >= 0.13f && Fit(z, 0.13f)) CandyBucket(b, c, r);
                else if (pick == 2 && Fit(z, 0.1f)) Skull(b, c);
                else
                {
                    float s = Rn(r, 0.2f, 0.26f);
                    // The pumpkin claims 0.42 of its size; if even that does not fit, the cell
                    // stays empty.
                    if (!Fit(z, s * 0.42f)) break;
                    Pumpkin(b, c, s, C(0.95f, 0.45f, 0.05f), C(0.25f, 0.35f, 0.1f),
                            C(1f, 0.75f, 0.2f), Rn(r, -25f, 25f));
                }
                break;
            }

            case ShelfTheme.Spring:
                // The cycle is: 1 a watering can (wide cells only), 2 a sunflower pot turned by
                // which half of the stage it sits in, otherwise a tulip pot.
                if (k % 3 == 1 && half >= 0.15f && Fit(z, 0.15f))
                    WateringCan(b, c, k % 2 == 0 ? C(0.35f, 0.75f, 0.45f) : C(0.4f, 0.65f, 0.95f),
                                Rn(r, -20f, 20f));
                else if (k % 3 == 2 && Fit(z, 0.12f))
                    SunflowerPot(b, c, z > 0f ? 1f : -1f);
                else if (Fit(z, 0.12f))
                    TulipPot(b, c, r);
                break;

            case ShelfTheme.Easter:
                // The cycle is: 1 a nest, 2 an egg basket, otherwise two chicks of different
                // sizes; nest and basket both need 0.14 of half-width.
                if (k % 3 == 1 && half >= 0.14f && Fit(z, 0.14f)) Nest(b, c, r);
                else if (k % 3 == 2 && half >= 0.14f && Fit(z, 0.14f)) EggBasket(b, c, r);
                else if (Fit(z, 0.12f))
                {
                    Chick(b, c + new Vector3(0f, 0f, 0.06f), Rn(r, -25f, 25f), 1.4f);
                    Chick(b, c + new Vector3(0.05f, 0f, -0.08f), Rn(r, -40f, 40f), 1.05f);
                }
                break;

            case ShelfTheme.NewYear:
            {
                // Balloon colours, cycled by k.
                Color[] cols = { Gold, C(0.82f, 0.84f, 0.9f), C(0.1f, 0.1f, 0.12f),
                                 C(1f, 0.35f, 0.3f) };
                // Champagne only where the gap is wide enough for it.
                if (k % 2 == 1 && half >= 0.17f && Fit(z, 0.17f))
                    Champagne(b, c, z > 0f ? 1 : -1);
                else if (Fit(z, 0.1f))
                    Balloon(b.Floating, c + new Vector3(-0.03f, 0f, 0f), cols[k % cols.Length],
                            false, Rn(r, 0.4f, 0.52f));
                break;
            }

            // The cycle over k % 6 is: 1 plant, 3 gold bars, 4 gumball machine, 5 trophy, and 0
            // and 2 bots. A plant or gold bars that cannot go in become a bot instead, while a
            // gumball or trophy that does not fit leaves the cell empty.
            default:                                  // Classic
                if (k % 6 == 1 && half >= 0.15f && Fit(z, 0.15f))
                    Plant(b, c, r);
                else if (k % 6 == 3 && half >= 0.14f && Fit(z, 0.14f))
                    GoldBars(b, c);
                else if (k % 6 == 4)
                {
                    if (Fit(z, 0.1f)) Gumball(b, c, r);
                }
                else if (k % 6 == 5)
                {
                    if (Fit(z, 0.11f)) Trophy(b, c);
                }
                else if (Fit(z, 0.1f))
                    Bot(b, c, Team[(k * 7 + 1) % Team.Length], Rn(r, -40f, 40f),
                        k % 4 == 0 ? BotPose.Wave : BotPose.Stand);
                break;
        }
    }

    /// <summary>
    /// 32-bit FNV-1a over the string's UTF-16 chars. A null seed hashes the same as an empty one,
    /// and the multiply is left to wrap.
    /// </summary>
    private static int Hash(string s)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char ch in s ?? "")
                h = (h ^ ch) * 16777619;
            return h;
        }
    }

    // ---- small helpers ----------------------------------------------------

    /// <summary>
    /// Rn returns a uniform value from a up to b.
    /// </summary>
    private static float Rn(System.Random r, float a, float b) => a + (float)r.NextDouble() * (b - a);
    private static Quaternion Yaw(float deg) => Quaternion.Euler(0f, deg, 0f);
    /// <summary>
    /// Turns a piece a quarter turn about Y so it faces the front of the shelf.
    /// </summary>
    private static Quaternion FaceFront => Quaternion.Euler(0f, 90f, 0f);

    /// <summary>Half the width of the sign: at most 1.55, and never more than
    /// 55% of the stage's half length.</summary>
    private static float SignZ => Mathf.Min(1.55f, ShelfFrame.HalfLength * 0.55f);

    /// <summary>
    /// Bottom and top of the sign slab, in design heights mapped through Y.
    /// </summary>
    private static float SignY0 => Y(3.17f);
    private static float SignY1 => Y(3.8f);

    // ---- themes -----------------------------------------------------------

    private static void Classic(Baker b, ShelfLook look, System.Random r)
    {
        // Price tags go along every board of every column, not on the stage, so they claim nothing
        // through Fit.
        if (look.On(ShelfTheme.Classic, "Tags"))
        {
            Color[] labels = { C(0.85f, 0.15f, 0.12f), C(0.15f, 0.55f, 0.85f), C(0.2f, 0.7f, 0.3f) };
            float x = -0.314f;
            for (int c = 0; c < ShelfFrame.ColumnCount; c++)
            {
                ShelfFrame.ColumnZ(c, out var z0, out var z1);
                foreach (float board in ShelfFrame.BoardsOf(c))
                {
                    // Tags run from 0.12 inside z0 down towards z1 and stop 0.08 short of it; the
                    // step is 0.44 at Amount 1 and 0.22 at Amount 2.
                    float z = z0 - 0.12f;
                    while (z >= z1 + 0.08f)
                    {
                        b.Box(Layer.Solid, White, new Vector3(x, board + 0.02f, z), new Vector3(0.008f, 0.04f, 0.07f));
                        b.Box(Layer.Solid, labels[r.Next(labels.Length)], new Vector3(x - 0.0055f, board + 0.02f, z + 0.02f), new Vector3(0.004f, 0.015f, 0.015f));
                        z -= 0.44f / Mathf.Max(0.5f, look.Amount);
                    }
                }
            }
        }

        bool neon = look.On(ShelfTheme.Classic, "Neon");
        bool marquee = look.On(ShelfTheme.Classic, "Marquee");
        if (neon || marquee)
        {
            // Depth of the slab; the letters and the bulbs stand slightly in front of it, at -0.36
            // and -0.35.
            float plane = -0.328f;

            // the slab behind the letters, and the frame round it
            b.Box(Layer.Solid, C(0.03f, 0.03f, 0.05f), new Vector3(plane, (SignY0 + SignY1) * 0.5f, 0f),
                  new Vector3(0.03f, SignY1 - SignY0, SignZ * 2f));
            // Thin shiny rails along the top and bottom edges, a little longer than the slab.
            b.Box(Layer.Shiny, C(0.75f, 0.77f, 0.8f), new Vector3(plane - 0.002f, SignY1 + 0.008f, 0f),
                  new Vector3(0.034f, 0.016f, SignZ * 2f + 0.03f));
            b.Box(Layer.Shiny, C(0.75f, 0.77f, 0.8f), new Vector3(plane - 0.002f, SignY0 - 0.008f, 0f),
                  new Vector3(0.034f, 0.016f, SignZ * 2f + 0.03f));
        }

        if (neon)
        {
            // "EXTRA SHOP" in neon tubes, its two lines sized to the slab they are
            // written on so a narrower stage still gets both of them
            float scale = Mathf.Min(Mathf.Min(1f, (SignZ * 2f - 0.16f) / 2.46f), (SignY1 - SignY0 - 0.1f) / 0.3f);
            // At scale 1, "EXTRA" is 1.236 wide, the gap 0.22 and "SHOP" 0.972, 2.428 in all,
            // which fits the 2.46 allowance. A narrower slab or a shorter one scales all three
            // down together.
            float height = 0.3f * scale;
            float depth = -0.36f;
            float wEXTRA = NeonWidth("EXTRA", height), wSHOP = NeonWidth("SHOP", height);
            float gap = 0.22f * scale;
            // Text runs from zLeft towards -Z, so starting half the line's width to +Z centres it
            // on zero.
            float zLeft = (wEXTRA + gap + wSHOP) * 0.5f;      // the line centred on the stage
            float yBase = (SignY0 + SignY1) * 0.5f - height * 0.5f;
            NeonText(b, "EXTRA", depth, zLeft, yBase, height, NeonCyan);
            NeonText(b, "SHOP", depth, zLeft - wEXTRA - gap, yBase, height, NeonPink);
            // An underline a quarter of the letter height below the baseline, spanning both words.
            NeonTube(b, new Vector3(depth, yBase - height * 0.25f, zLeft),
                        new Vector3(depth, yBase - height * 0.25f, zLeft - wEXTRA - gap - wSHOP), NeonPink, 0.014f);
        }

        if (marquee)
        {
            // Bulbs around the sign, lit by segments so the chase travels round
            float depth = -0.35f;
            float step = 0.105f;
            float top = SignY1 - 0.04f;
            float bottom = SignY0 + 0.04f;
            // n numbers the bulbs in one unbroken order around the frame, which is what makes the
            // chase run round it.
            int n = 0;
            // top edge, down one end, along the bottom and up the other end
            for (float z = SignZ; z >= -SignZ - 0.001f; z -= step)
                b.Light(new Vector3(depth, top, z), 0.042f, BulbWarm, Blinky.Chase, n++, 0f, 1f, 0f);
            for (float y = top - step; y > bottom + 0.03f; y -= step)
                b.Light(new Vector3(depth, y, -SignZ), 0.042f, BulbWarm, Blinky.Chase, n++, 0f, 1f, 0f);
            for (float z = -SignZ; z <= SignZ + 0.001f; z += step)
                b.Light(new Vector3(depth, bottom, z), 0.042f, BulbWarm, Blinky.Chase, n++, 0f, 1f, 0f);
            for (float y = bottom + step; y < top - 0.03f; y += step)
                b.Light(new Vector3(depth, y, SignZ), 0.042f, BulbWarm, Blinky.Chase, n++, 0f, 1f, 0f);
            // a ring of bulbs on each side, halfway to the stage's edge
            float edge = SignZ + (ShelfFrame.HalfLength - SignZ) * 0.5f;
            for (int s = -1; s <= 1; s += 2)
            {
                // The same test applies to both sides, so a gap under 0.42 skips both rings.
                if (ShelfFrame.HalfLength - SignZ < 0.42f) break;
                Vector3 c = new(-0.33f, Y(3.6f), s * edge);
                b.Cyl(Layer.Solid, C(0.03f, 0.03f, 0.05f), c, 0.36f, 0.02f, Quaternion.Euler(0f, 0f, 90f));
                b.Cyl(Layer.Shiny, C(0.75f, 0.77f, 0.8f), c + new Vector3(0.003f, 0f, 0f), 0.375f, 0.012f, Quaternion.Euler(0f, 0f, 90f));
                for (int seg = 0; seg < 18; seg++)
                {
                    float a = seg * Mathf.PI * 2f / 18f;
                    // Multiplying by s mirrors the -Z ring, so the two chases turn in opposite
                    // directions.
                    b.Light(c + new Vector3(-0.02f, Mathf.Sin(a) * 0.15f, Mathf.Cos(a) * 0.15f * s), 0.038f,
                            BulbYellow, Blinky.Chase, seg, 0f, 1f, 0f);
                }
                if (look.Variant == 0)
                    b.Add(MeshKit.Star, Layer.Glow, s > 0 ? NeonCyan : NeonPink, c + new Vector3(-0.03f, 0f, 0f), FaceFront, Vector3.one * 0.17f);
                else if (s > 0)
                    DollarIcon(b, c + new Vector3(-0.03f, 0f, 0f), NeonCyan);
                else
                    BoltIcon(b, c + new Vector3(-0.03f, 0f, 0f), NeonPink);
            }
        }

        // Vertical tubes at both ends of the body, joined by one tube along the top.
        if (look.On(ShelfTheme.Classic, "Trim"))
        {
            for (int s = -1; s <= 1; s += 2)
            {
                float z = s * (ShelfFrame.HalfLength - 0.02f);
                float x = -0.335f;
                NeonTube(b, new Vector3(x, H(0.5f), z), new Vector3(x, H(2.95f), z), NeonCyan, 0.016f);
            }
            NeonTube(b, new Vector3(-0.34f, ShelfFrame.Top - 0.035f, ShelfFrame.HalfLength - 0.04f),
                        new Vector3(-0.34f, ShelfFrame.Top - 0.035f, -ShelfFrame.HalfLength + 0.04f), NeonPink, 0.014f);
        }

        if (look.On(ShelfTheme.Classic, "Gumball"))
        {
            // The variant swaps a gumball machine for a cash register on the same spot; each is
            // claimed first, so the filler steers around it.
            if (look.Variant == 0)
            {
                if (Fit(Z(2.12f), 0.1f)) Gumball(b, new Vector3(X, Stage, Z(2.12f)), r);
            }
            else if (Fit(Z(2.12f), 0.14f))
                CashRegister(b, new Vector3(X, Stage, Z(2.12f)));
        }
        if (look.On(ShelfTheme.Classic, "Plant"))
        {
            if (look.Variant == 0)
            {
                if (Fit(Z(-3.05f), 0.15f)) Plant(b, new Vector3(X, Stage, Z(-3.05f)), r);
            }
            else
            {
                if (Fit(Z(-3.05f), 0.11f)) Trophy(b, new Vector3(X, Stage, Z(-3.05f)));
                if (Fit(Z(-2.62f), 0.14f)) GoldBars(b, new Vector3(X, Stage, Z(-2.62f)));
            }
        }
        // Bots are placed through BotAt, so any that clash with something already placed are
        // skipped.
        if (look.On(ShelfTheme.Classic, "Bots"))
        {
            Color[] tees = { C(0.9f, 0.2f, 0.2f), C(0.2f, 0.5f, 0.95f), C(0.25f, 0.8f, 0.3f),
                             C(0.95f, 0.8f, 0.2f), C(0.7f, 0.35f, 0.9f), C(1f, 0.55f, 0.15f) };
            // A random start rotates the shirt colours, so neighbouring bots always get different
            // colours.
            int start = r.Next(tees.Length);
            // Two bots either way, two more with a full amount; each only where
            // nothing stands yet.
            if (look.Variant == 0)
            {
                BotAt(b, X, -1.86f, tees[start % tees.Length], -35f, BotPose.Wave);
                BotAt(b, X, -2.2f, tees[(start + 1) % tees.Length], 35f, BotPose.Stand);
                if (look.Amount >= 1f)
                {
                    BotAt(b, X - 0.07f, 2.62f, tees[(start + 2) % tees.Length], -15f, BotPose.Sit);
                    BotAt(b, X, 3.02f, tees[(start + 3) % tees.Length], -40f, BotPose.Wave);
                }
            }
            else
            {
                BotAt(b, X - 0.07f, -1.9f, tees[(start + 3) % tees.Length], 15f, BotPose.Sit);
                BotAt(b, X, -2.25f, tees[(start + 4) % tees.Length], 30f, BotPose.Wave);
                if (look.Amount >= 1f)
                {
                    BotAt(b, X, 2.6f, tees[(start + 5) % tees.Length], -35f, BotPose.Stand);
                    BotAt(b, X, 2.95f, tees[start % tees.Length], 35f, BotPose.Wave);
                }
            }
        }
    }

    /// <summary>A glowing tube from a to c: a cylinder with a ball at each end.</summary>
    private static void NeonTube(Baker b, Vector3 a, Vector3 c, Color col, float thick)
    {
        // Zero-length tubes are skipped before d is divided by its length.
        Vector3 d = c - a;
        float length = d.magnitude;
        if (length < 0.001f) return;
        // Euler(90,0,0) turns the mesh's local Y, which is scaled to the tube's length, onto
        // forward, and LookRotation then points forward along a to c.
        b.Add(MeshKit.Cylinder, Layer.Glow, col, (a + c) * 0.5f,
              Quaternion.LookRotation(d / length) * Quaternion.Euler(90f, 0f, 0f), new Vector3(thick, length, thick));
        // The balls round off the tube's ends so joined strokes meet without seams.
        b.Ball(Layer.Glow, col, a, thick);
        b.Ball(Layer.Glow, col, c, thick);
    }

    /// <summary>The width a line set in NeonText takes: a letter is 0.6 of the
    /// height wide, and they are kept 0.28 of it apart.</summary>
    private static float NeonWidth(string text, float h) => text.Length * 0.6f * h + (text.Length - 1) * 0.28f * h;

    /// <summary>
    /// Strokes are laid out as (z0, y0, z1, y1) in units of h, with z running from the letter's
    /// left edge towards -Z; x is the depth plane.
    /// </summary>
    private static void NeonText(Baker b, string text, float x, float zLeft, float yBase, float h, Color col)
    {
        // Each glyph is a list of strokes, four numbers each, in units of the height.
        const float advance = 0.6f, space = 0.28f;
        float z = zLeft;
        foreach (char c in text)
        {
            // A character with no glyph (such as a space) still takes up its width, just without a
            // tube.
            if (Glyphs.TryGetValue(c, out float[] strokes))
                for (int i = 0; i + 3 < strokes.Length; i += 4)
                {
                    var o = new Vector3(x, yBase + strokes[i + 1] * h, z - strokes[i] * h);
                    var e = new Vector3(x, yBase + strokes[i + 3] * h, z - strokes[i + 2] * h);
                    NeonTube(b, o, e, col, h * 0.085f);
                }
            // The same advance that NeonWidth assumes, so the measured and drawn widths match.
            z -= advance * h + space * h;
        }
    }

    /// <summary>
    /// Takes a design Z, claims a 0.1 half-width around its world position, and builds the bot only
    /// if that claim succeeds.
    /// </summary>
    private static bool BotAt(Baker b, float x, float z, Color col, float yaw, BotPose pose)
    {
        float wz = Z(z);
        if (!Fit(wz, 0.1f)) return false;
        Bot(b, new Vector3(x, Stage, wz), col, yaw, pose);
        return true;
    }
}

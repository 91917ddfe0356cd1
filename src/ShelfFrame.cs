/*
 * Turns a short shelf code into a cached FrameLayout, then builds the shelf from whichever layout
 * is current. Layout reads the leading capitals as column kinds, plus optional @ length, h header
 * height and g gable height. It sizes each column along z, stacks its boards up from the footboard
 * and fills each row with item spots spaced to fit the column. Use sets the shared Current layout,
 * and every property and Build method reads it, so Use must run before BuildFrame, BuildBody,
 * BuildVolumes and BuildLamps. Fill and WithTop write codes for Layout, while Holds and WidthOf
 * read a layout without changing Current.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ExtraShopItems
{
    // Encodes a shop's shelf as column letters U W B T: the props each row holds.
    static class ShelfFrame
    {
        // A prop that fits an opening is cut when the wood seats inside it. Gap is what the kit asks
        // for, Edge is the setback it leaves when it cannot.
        const float Gap = 0.04f, Edge = 0.025f;

        /// <summary>
        /// Depth is measured along x, with Front and Back as the two faces, so Depth = Back -
        /// Front. Negative x is the open front, where the lips, strips and ledge sit.
        /// </summary>
        internal const float Depth = 0.62f;
        internal const float Front = -0.31f;
        internal const float Back = 0.31f;
        /// <summary>
        /// Side is the thickness of an end post and of each divider. Layout counts two ends plus
        /// one per divider into the shelf's length.
        /// </summary>
        internal const float Side = 0.05f;
        internal const float PostW = 0.05f;
        internal const float BoardThick = 0.03f;
        internal const float Base = 0.12f;      // top of the footboard
        internal const float BodyTop = 2.94f;
        internal const float RoofThick = 0.06f;
        /// <summary>
        /// The roof slab runs from HeaderBottom to LedgeTop (2.94 to 3.00), and the header block
        /// stands on LedgeTop.
        /// </summary>
        internal const float LedgeTop = 3.00f;
        internal const float LedgeOut = 0.34f;
        internal const float LedgeFront = -0.65f;
        internal const float StageX = -0.48000002f;

        /// <summary>
        /// The posts stop here, and so does the topmost row of every column.
        /// </summary>
        internal const float HeaderBottom = 2.94f;
        /// <summary>
        /// A code's h value is clamped to MinHeader..MaxHeader. Without one, DefaultHeader gives
        /// Top = 3.00 + 0.85 = 3.85.
        /// </summary>
        internal const float MinHeader = 0.5f, DefaultHeader = 0.85f, MaxHeader = 1.6f;
        // The bar that keeps a tall item from falling out of its bay.
        internal const float GuardBar = 0.58f;
        internal const float LampIntensity = 1.15f;

        /// <summary>
        /// Column codes for two to five columns. Pattern returns these, and longer mixes for six to
        /// eight.
        /// </summary>
        internal const string Small = "UB";
        internal const string Normal = "UBT";
        internal const string Long = "UWBT";
        internal const string Longest = "UWBTT";
        internal const int MinColumns = 2;
        internal const int MaxColumns = 8;

        /// <summary>
        /// The widest a column's share grows when an @ length asks for more than the letters' own
        /// widths.
        /// </summary>
        const float MaxColumnWidth = 1.45f;
        /// <summary>
        /// AwningOut and AwningDrop set the slant of the awning. StripeW is the target stripe
        /// width.
        /// </summary>
        const float AwningOut = 0.36f, AwningDrop = 0.22f, StripeW = 0.24f;

        /// <summary>
        /// Bounding box of a prop of each volume kind, with x across the shelf, y up and z along it
        /// when not turned sideways. Any kind not listed falls to the last, largest box.
        /// </summary>
        internal static Vector3 BoxOf(SemiFunc.itemVolume t)
        {
            switch (t)
            {
                case SemiFunc.itemVolume.small: return new Vector3(0.27f, 0.27f, 0.27f);
                case SemiFunc.itemVolume.medium: return new Vector3(0.46f, 0.46f, 0.46f);
                case SemiFunc.itemVolume.large: return new Vector3(0.94f, 0.94f, 0.94f);
                case SemiFunc.itemVolume.large_wide: return new Vector3(1.57f, 0.86f, 2.11f);
                case SemiFunc.itemVolume.power_crystal: return new Vector3(0.18f, 0.32f, 0.17f);
                case SemiFunc.itemVolume.large_high: return new Vector3(1.12f, 1.53f, 0.49f);
                case SemiFunc.itemVolume.upgrade: return new Vector3(0.20f, 0.29f, 0.10f);
                case SemiFunc.itemVolume.healthPack: return new Vector3(0.43f, 0.36f, 0.33f);
                case SemiFunc.itemVolume.large_plus: return new Vector3(1.3f, 1.3f, 1.3f);
                default: return new Vector3(1.45f, 1.0f, 3.12f);
            }
        }

        /// <summary>
        /// Half the prop's height, which is the distance from its base to its centre.
        /// </summary>
        internal static float HalfHeightOf(SemiFunc.itemVolume t) { return BoxOf(t).y * 0.5f; }

        internal static float HeaderH { get { return Current.HeaderH; } }
        /// <summary>
        /// Top is the top of the header. CapBottom is the underside of the cap slab that finishes
        /// it.
        /// </summary>
        internal static float Top { get { return LedgeTop + Current.HeaderH; } }
        internal static float CapBottom { get { return Top - RoofThick; } }
        // The highest the finished shelf gets, including a gabled roof's point over the middle.
        internal static float MaxHeight { get { return Top + 0.10f + Current.Gable; } }

        /// <summary>
        /// A null layout falls back to Normal, so Current is never null.
        /// </summary>
        internal static void Use(FrameLayout l) { Current = l ?? Layout(Normal); }
        internal static float HalfLength { get { return Current.HalfLength; } }
        internal static float Inner { get { return Current.Inner; } }
        internal static float[] Dividers { get { return Current.Dividers; } }
        internal static List<SpotDef> Spots { get { return Current.Spots; } }
        internal static List<Bay> Bays { get { return Current.Bays; } }

        // The guard runs the full post height, end to end, under the header.
        internal static Vector3 GuardCenter { get { return new Vector3(0f, (Base + HeaderBottom) * 0.5f, 0f); } }
        /// <summary>
        /// These are half extents. x = Back gives the full depth because Front is -Back, y is half
        /// the post height, and z reaches the inner face of the end posts.
        /// </summary>
        internal static Vector3 GuardHalf { get { return new Vector3(Back, (HeaderBottom - Base) * 0.5f, Inner); } }

        /// <summary>
        /// Scales red, green and blue by k and forces alpha to 1. For example, k = 0.75 gives a
        /// shade a quarter darker.
        /// </summary>
        internal static Color Darker(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, 1f); }

        /// <summary>
        /// An out-of-range column index is clamped to the first or last column rather than
        /// throwing.
        /// </summary>
        internal static float[] BoardsOf(int column) { return Current.Columns[Mathf.Clamp(column, 0, Current.Columns.Count - 1)].Boards; }
        internal static int ColumnCount { get { return Current.Columns.Count; } }
        internal static void ColumnZ(int column, out float z0, out float z1)
        {
            var c = Current.Columns[Mathf.Clamp(column, 0, Current.Columns.Count - 1)];
            z0 = c.Z0; z1 = c.Z1;
        }

        // How many machines of a kind a shop holds, so the purchase window reports the truth.
        internal static int Holds(SemiFunc.itemVolume t, string code = Long)
        {
            // Counts spots in the code's layout. This builds and caches that layout if needed but
            // leaves Current as it is.
            int n = 0;
            foreach (var s in Layout(code).Spots) if (s.Type == t) n++;
            return n;
        }

        // How wide a shelf of that code is, end to end.
        internal static float WidthOf(string code) { return Layout(code).HalfLength * 2f; }

        /// <summary>
        /// The width each letter starts at before any @ length is spread: U is 1.00, T is 1.20, and
        /// W, B or any other letter is 1.04.
        /// </summary>
        static float WidthOfKind(char k)
        {
            switch (k)
            {
                case 'U': return 1.00f;
                case 'T': return 1.20f;
                default: return 1.04f;
            }
        }

        // The rows of one column as a code letter is expanded, standing from the footboard.
        static RowDef[] RowsOf(char k)
        {
            // Each RowDef gives the volume kind, the bay height above its board and whether the
            // prop stands sideways. Any letter other than U, W or B builds the T column.
            switch (k)
            {
                case 'U': return new[] { new RowDef(SemiFunc.itemVolume.healthPack, 0.42f, false), new RowDef(SemiFunc.itemVolume.healthPack, 0.42f, false),
                                         new RowDef(SemiFunc.itemVolume.upgrade, 0.35f, false), new RowDef(SemiFunc.itemVolume.upgrade, 0.35f, false),
                                         new RowDef(SemiFunc.itemVolume.upgrade, 0.35f, false), new RowDef(SemiFunc.itemVolume.upgrade, 0.35f, false),
                                         new RowDef(SemiFunc.itemVolume.power_crystal, 0f, false) };
                case 'W': return new[] { new RowDef(SemiFunc.itemVolume.medium, 0.55f, true), new RowDef(SemiFunc.itemVolume.medium, 0.55f, true), new RowDef(SemiFunc.itemVolume.small, 0.37f, false), new RowDef(SemiFunc.itemVolume.small, 0.37f, false), new RowDef(SemiFunc.itemVolume.small, 0.37f, false), new RowDef(SemiFunc.itemVolume.small, 0f, false) };
                case 'B': return new[] { new RowDef(SemiFunc.itemVolume.large, 1.02f, true), new RowDef(SemiFunc.itemVolume.medium, 0.55f, true), new RowDef(SemiFunc.itemVolume.small, 0.37f, false), new RowDef(SemiFunc.itemVolume.small, 0.37f, false), new RowDef(SemiFunc.itemVolume.small, 0f, false) };
                // For T, boards land at 0.12, 1.77, 2.17 and 2.57. The 1.62 bay gives the
                // 1.53-high large_high prop its 0.01 margin.
                default: return new[] { new RowDef(SemiFunc.itemVolume.large_high, 1.62f, false), new RowDef(SemiFunc.itemVolume.small, 0.37f, false), new RowDef(SemiFunc.itemVolume.small, 0.37f, false), new RowDef(SemiFunc.itemVolume.small, 0f, false) };
            }
        }

        // A number after a letter in a width code.
        static float Number(string code, char key, float fallback)
        {
            // Reads from the first occurrence of key, taking the digits and dots that follow. A
            // missing key, or text that does not parse (such as an h with nothing after it),
            // returns fallback. The pattern's capitals never clash with the lowercase keys.
            int start = code.IndexOf(key);
            if (start < 0) return fallback;
            int end = start + 1;
            while (end < code.Length && (char.IsDigit(code[end]) || code[end] == '.')) end++;
            float v;
            return float.TryParse(code.Substring(start + 1, end - start - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        // A width code with its top grown, for when a row above the cap's reach turned up.
        internal static string WithTop(string code, float header, float gable)
        {
            int cut = 0;
            while (cut < code.Length && code[cut] != 'h' && code[cut] != 'g') cut++;
            var inv = CultureInfo.InvariantCulture;
            return code.Substring(0, cut) + "h" + header.ToString("0.00", inv) + (gable > 0.05f ? "g" + gable.ToString("0.00", inv) : "");
        }

        // A shelf's column letters, from its count.
        internal static string Pattern(int n)
        {
            // Counts outside 2..8 are clamped, so 1 gives Small and 12 gives the eight-column mix.
            n = Mathf.Clamp(n, MinColumns, MaxColumns);
            switch (n)
            {
                case 2: return Small;
                case 3: return Normal;
                case 4: return Long;
                case 5: return Longest;
                case 6: return "TUWBUT";
                case 7: return "TUWBUTT";
                default: return "TUWBUWTT";
            }
        }

        // The narrowest a bay of this pattern can be, every opening at a column's minimum width.
        internal static float MinWidth(string pattern)
        {
            // Example: UBT gives 0.10 for the two end posts, plus 0.05 for each of its 2 dividers,
            // plus 1.00 + 1.04 + 1.20, for 3.44 in all.
            float w = 0f;
            foreach (var ch in pattern) w += WidthOfKind(ch);
            return 0.10f + Side * (pattern.Length - 1) + w;
        }

        /// <summary>
        /// Uses the same frame allowance with every column at MaxColumnWidth, so UBT gives 0.20 +
        /// 4.35 = 4.55.
        /// </summary>
        internal static float MaxWidth(string pattern) { return 0.10f + Side * (pattern.Length - 1) + MaxColumnWidth * pattern.Length; }

        internal static string Fill(float length)
        {
            int best = MaxColumns;
            while (best > MinColumns && MinWidth(Pattern(best)) > length) best--;
            string pattern = Pattern(best);
            if (MinWidth(pattern) > length) return null;
            float width = Mathf.Min(length, MaxWidth(pattern));
            return pattern + "@" + width.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal static FrameLayout Layout(string code)
        {
            // A null or empty code is treated as Normal, and the result is cached under UBT.
            if (string.IsNullOrEmpty(code)) code = Normal;

            FrameLayout cached;
            if (Cache.TryGetValue(code, out cached)) return cached;

            // The leading run of capitals is the pattern. A code starting with anything else uses
            // Normal for its columns but still reads @, h and g.
            int i = 0;
            while (i < code.Length && code[i] >= 'A' && code[i] <= 'Z') i++;
            string pattern = i > 0 ? code.Substring(0, i) : Normal;

            // @n, the length of the shelf.
            float length = Number(code, '@', 0f);
            // Header and gable are clamped to 0.5..1.6 and 0..1.4, whatever the code says.
            float header = Mathf.Clamp(Number(code, 'h', DefaultHeader), MinHeader, MaxHeader);
            float gable = Mathf.Clamp(Number(code, 'g', 0f), 0f, 1.4f);

            var lengths = new float[pattern.Length];
            float total = 0f;
            for (int k = 0; k < pattern.Length; k++) { lengths[k] = WidthOfKind(pattern[k]); total += lengths[k]; }
            // The frame allowance is 0.05 for each end post plus 0.05 per divider.
            float baseLength = 0.10f + Side * (pattern.Length - 1);
            // A length at or under the letters' widths plus frame leaves every column at its
            // minimum, so a missing or too-short @ never shrinks the shelf.
            if (length > baseLength + total)
            {
                float extra = Mathf.Min(length - baseLength - total, MaxColumnWidth * pattern.Length - total);
                for (int k = 0; k < pattern.Length; k++) lengths[k] += extra / pattern.Length;
                total += extra;
            }

            var l = new FrameLayout { Code = code, HeaderH = header, Gable = gable };
            // HalfLength reaches from the centre to an end post's outer face. Inner is that post's
            // inner face, where the first column starts. For UBT these are 1.72 and 1.67.
            l.HalfLength = (baseLength + total) * 0.5f;
            l.Inner = l.HalfLength - Side;
            l.Dividers = new float[pattern.Length - 1];
            // Columns are laid from +Inner toward -Inner, with each divider taking Side between
            // them. For UBT: U spans 1.67 to 0.67, a divider is centred at 0.645, B spans 0.62 to
            // -0.42, a divider is centred at -0.445, and T spans -0.47 to -1.67.
            float z = l.Inner;
            for (int k = 0; k < pattern.Length; k++)
            {
                char kind = pattern[k];
                var col = new Column { Kind = kind, Z0 = z, Z1 = z - lengths[k], Rows = RowsOf(kind) };
                col.Boards = new float[col.Rows.Length];
                // Each board's top sits at y, starting on the footboard. The next board sits the
                // row's bay plus one board thickness higher.
                float y = Base;
                for (int r = 0; r < col.Rows.Length; r++)
                {
                    col.Boards[r] = y;
                    y += col.Rows[r].Bay + BoardThick;
                }
                l.Columns.Add(col);
                z = col.Z1;
                if (k < pattern.Length - 1) { l.Dividers[k] = z - Edge; z -= Side; }
            }

            for (int c = 0; c < l.Columns.Count; c++)
            {
                var col = l.Columns[c];
                for (int r = 0; r < col.Rows.Length; r++)
                {
                    float boardY = col.Boards[r];
                    // A bay ends under the next board, or at HeaderBottom for the top row. This is
                    // why the top RowDef's own bay value never matters.
                    float top = r + 1 < col.Boards.Length ? col.Boards[r + 1] - BoardThick : HeaderBottom;
                    l.Bays.Add(new Bay { Column = c, Z0 = col.Z0, Z1 = col.Z1, Y0 = boardY, Y1 = top });
                    Row(l, c, col, boardY, top, col.Rows[r]);
                }
            }
            // The layout is cached only after every column, bay and spot is filled in.
            Cache[code] = l;
            return l;
        }

        static void Row(FrameLayout l, int c, Column col, float y0, float y1, RowDef row)
        {
            Vector3 box = BoxOf(row.Type);
            // A sideways prop turns so its z depth runs along the shelf. across is the room it
            // takes from front to back.
            float along = row.Sideways ? box.z : box.x;
            float across = row.Sideways ? box.x : box.z;
            // The bay stays in Bays even when this drops all of its spots.
            if (box.y + 0.01f > y1 - y0) return;           // higher than the cap, nothing fits

            // The usable span is the column less one Side of wood. As many props fit as the span
            // holds with a Gap between each, and never fewer than one. Example: a 1.20 T column
            // has 1.15, and small props (0.27) give floor(1.19 / 0.31) = 3 at a pitch of 0.383.
            float span = col.Z0 - col.Z1 - Side;
            int count = Mathf.Max(1, Mathf.FloorToInt((span + Gap) / (along + Gap)));
            float pitch = span / count;
            float rim = RimOf(row.Type);

            // At the opening, nearest the player, so a tall machine only covers what is behind it.
            float x = -0.26f + across * 0.5f;
            // The prop's front face sits at x = -0.26, and when its back would pass 0.28 it moves
            // to a fixed x instead. A small prop (0.27 deep) centres at -0.125. A large one (0.94)
            // would reach 0.68, so it moves.
            if (x + across * 0.5f > 0.28f) x = 0.010000006f;  // a deep machine keeps its clearance from the back
            for (int i = 0; i < count; i++)
            {
                // Spots are centred in equal pitches, starting Edge in from the column's +z end.
                // The prop's centre is lifted half its height plus 12 mm above the board. Yaw is
                // 180 for sideways props and -90 otherwise.
                float z = col.Z0 - Edge - pitch * (i + 0.5f);
                l.Spots.Add(new SpotDef { Type = row.Type, Column = c, Yaw = row.Sideways ? 180f : -90f, Pos = new Vector3(x, y0 + box.y * 0.5f + 0.012f, z) });
            }
        }

        /// <summary>
        /// Example: a small prop (0.27 high) gets 0.054. A large one would get 0.188, which is
        /// clamped to 0.07.
        /// </summary>
        internal static float RimOf(SemiFunc.itemVolume t)
        {
            // A fifth of the prop's height, between 3.5 and 7 cm.
            return Mathf.Clamp(BoxOf(t).y * 0.2f, 0.035f, 0.07f);
        }

        static float RimOfRow(Column col, int r) { return RimOf(col.Rows[r].Type); }

        internal static void BuildFrame(Baker b, Palette pal, ShelfLook look)
        {
            // Everything is drawn from Current. Colours come from the palette, except the fixed
            // steel of the guard rails.
            var l = Current;
            Color frame = pal.Frame, board = pal.Board, back = pal.Back, trim = pal.Trim, header = pal.Header;
            var steel = new Color(0.78f, 0.8f, 0.84f, 1f);
            float length = l.HalfLength * 2f;
            float bodyY = (Base + HeaderBottom) * 0.5f, bodyH = HeaderBottom - Base;

            // Plinth, footboard and back panel. The footboard's top lands on Base, since 0.095 +
            // 0.05 / 2 = 0.12.
            b.Box(Layer.Solid, Darker(frame, 0.75f), new Vector3(0.025f, 0.035f, 0f), new Vector3(0.57f, 0.07f, length - BoardThick));
            b.Box(Layer.Solid, frame, new Vector3(0f, 0.095f, 0f), new Vector3(Depth, Base - 0.07f, length));
            b.Box(Layer.Solid, back, new Vector3(Back - BoardThick * 0.5f, bodyY, 0f), new Vector3(BoardThick, bodyH, length - 0.1f));

            // End posts stand at ±(HalfLength - Edge) and run the full HeaderBottom height. The
            // dividers below start at Base.
            for (int side = -1; side <= 1; side += 2)
            {
                float z = side * (l.HalfLength - Edge);
                b.Box(Layer.Solid, frame, new Vector3(0f, HeaderBottom * 0.5f, z), new Vector3(Depth, HeaderBottom, Side));
                b.Box(Layer.Solid, trim, new Vector3(-0.314f, HeaderBottom * 0.5f, z), new Vector3(0.008f, 2.92f, PostW - 0.02f));
            }
            foreach (float z in l.Dividers)
            {
                b.Box(Layer.Solid, frame, new Vector3(0f, bodyY, z), new Vector3(Depth - BoardThick, bodyH, Side));
                b.Box(Layer.Solid, trim, new Vector3(-0.314f, bodyY, z), new Vector3(0.008f, bodyH - 0.02f, PostW - 0.02f));
            }

            for (int c = 0; c < l.Columns.Count; c++)
            {
                var col = l.Columns[c];
                float mid = (col.Z0 + col.Z1) * 0.5f;
                float w = col.Z0 - col.Z1;
                for (int r = 0; r < col.Boards.Length; r++)
                {
                    float y = col.Boards[r];
                    float rim = RimOfRow(col, r);
                    // The lowest row stands on the footboard, so only higher rows get a board and
                    // the glow strip under that board's front edge.
                    if (r > 0)
                    {
                        b.Box(Layer.Solid, board, new Vector3(0.015f, y - 0.015f, mid), new Vector3(Depth - BoardThick, BoardThick, w));
                        b.Box(Layer.Glow, pal.Strip, new Vector3(-0.275f, y - BoardThick - 0.003f, mid), new Vector3(0.018f, 0.006f, w - RoofThick));
                    }
                    // Every row gets a trim lip RimOf tall along its board's front edge.
                    b.Box(Layer.Solid, trim, new Vector3(-0.295f, y + rim * 0.5f - 0.004f, mid), new Vector3(BoardThick, rim + 0.008f, w));
                    // Tall large_high bays also get a steel rail GuardBar above the board, with an
                    // upright at each end of the column.
                    if (col.Rows[r].Type == SemiFunc.itemVolume.large_high)
                    {
                        b.Cyl(Layer.Shiny, steel, new Vector3(-0.29f, y + GuardBar, mid), 0.028f, w, Quaternion.Euler(90f, 0f, 0f));
                        for (int side = -1; side <= 1; side += 2)
                            b.Box(Layer.Shiny, steel, new Vector3(-0.29f, y + 0.29f, mid + side * (w * 0.5f - 0.02f)), new Vector3(0.024f, GuardBar, 0.024f));
                    }
                }
            }

            // The roof slab runs from the ledge front at -0.65 to the back, between 2.94 and 3.00,
            // with trim and a glow strip under its front edge.
            float roofX = (Back + LedgeFront) * 0.5f, roofW = Back - LedgeFront;
            b.Box(Layer.Solid, frame, new Vector3(roofX, 2.97f, 0f), new Vector3(roofW, RoofThick, length + RoofThick));
            b.Box(Layer.Solid, trim, new Vector3(LedgeFront - 0.006f, 2.97f, 0f), new Vector3(0.012f, 0.072f, length + 0.072f));
            b.Box(Layer.Glow, pal.Strip, new Vector3(LedgeFront + 0.05f, 2.936f, 0f), new Vector3(BoardThick, 0.008f, length - 0.1f));

            // The awning is drawn only for the Christmas theme with its Awning option on. The
            // gable is drawn only above 0.05, the same cutoff WithTop uses.
            if (look.Theme == ShelfTheme.Christmas && look.On(ShelfTheme.Christmas, "Awning")) Awning(b, pal, length);
            if (l.Gable > 0.05f) GableRoof(b, pal, length, l.Gable);

            // The header block fills LedgeTop to CapBottom, and the slightly deeper and longer cap
            // finishes it to Top.
            b.Box(Layer.Solid, header, new Vector3(0f, (LedgeTop + CapBottom) * 0.5f, 0f), new Vector3(Depth, CapBottom - LedgeTop, length));
            b.Box(Layer.Solid, frame, new Vector3(-0.01f, (CapBottom + Top) * 0.5f, 0f), new Vector3(0.66f, Top - CapBottom, length + Gap));
            b.Box(Layer.Solid, trim, new Vector3(-0.342f, CapBottom - 0.008f, 0f), new Vector3(0.012f, 0.016f, length + 0.02f));
        }

        static void Awning(Baker b, Palette pal, float w)
        {
            var red = new Color(0.8f, 0.07f, 0.09f, 1f);
            var white = new Color(0.96f, 0.95f, 0.92f, 1f);
            // slant and angle are the length and tilt of a strip running down from the ledge
            // front: sqrt(0.36² + 0.22²) ≈ 0.42 long at about 31.4°. pivot is that strip's
            // midpoint.
            float slant = Mathf.Sqrt(AwningOut * AwningOut + AwningDrop * AwningDrop);
            float angle = Mathf.Atan2(AwningDrop, AwningOut) * Mathf.Rad2Deg;
            var pivot = new Vector3(LedgeFront - AwningOut * 0.5f, 2.97f - AwningDrop * 0.5f, 0f);
            var tilt = Quaternion.Euler(0f, 0f, angle);
            // There are at least two stripes, sized to divide the length exactly. A 3.44 shelf
            // gives round(14.33) = 14 stripes of 0.246, alternating and starting red at the +z
            // end.
            int count = Mathf.Max(2, Mathf.RoundToInt(w / StripeW));
            float stripe = w / count;
            for (int i = 0; i < count; i++)
            {
                float z = w * 0.5f - stripe * (i + 0.5f);
                Color color = i % 2 == 0 ? red : white;
                b.Box(Layer.Solid, color, pivot + new Vector3(0f, 0f, z), new Vector3(slant, 0.012f, stripe), tilt);
                // Each stripe also gets a thin disc at a fixed point near the awning's lower edge.
                var scallop = new Vector3(-0.996f, 2.746f, z);
                b.Add(MeshKit.Cylinder, Layer.Solid, color, scallop, Quaternion.Euler(0f, 0f, 90f - angle), new Vector3(stripe * 0.9f, 0.008f, stripe * 0.9f));
            }
            Color rail = Darker(pal.Trim, 0.9f);
            // One rail runs along the lower edge, and one runs along the slant at each end.
            b.Cyl(Layer.Shiny, rail, new Vector3(-1.01f, 2.75f, 0f), 0.02f, w + Gap, Quaternion.Euler(90f, 0f, 0f));
            for (int side = -1; side <= 1; side += 2)
                b.Box(Layer.Shiny, rail, new Vector3(pivot.x, pivot.y, side * (w * 0.5f + 0.012f)), new Vector3(slant + 0.02f, 0.02f, 0.02f), tilt);
        }

        static void GableRoof(Baker b, Palette pal, float w, float g)
        {
            float top = Top;
            float half = w * 0.5f;
            float overhang = 0.12f;
            Color face = pal.Header, shade = Darker(pal.Header, 0.82f), frame = pal.Frame, trim = pal.Trim;

            // At least six slices of about 16 cm each, stepped in height to form a triangle that
            // peaks at g over the middle. A 4.0 shelf has 25 slices of 0.16: the centre one is g
            // tall and the end ones 0.04 g, which are skipped when under 2 cm.
            int slices = Mathf.Max(6, Mathf.RoundToInt(w / 0.16f));
            float slice = w / slices;
            for (int i = 0; i < slices; i++)
            {
                float z = half - slice * (i + 0.5f);
                float h = g * (1f - Mathf.Abs(z) / half);
                if (h >= 0.02f)
                    b.Box(Layer.Solid, i % 2 == 0 ? face : shade, new Vector3(0f, top + h * 0.5f, z), new Vector3(Depth, h, slice + 0.002f));
            }

            // Each roof plank spans the run from ridge to overhang and the rise of gable plus
            // slab. It is tilted about x by that slope's angle and centred halfway along the run.
            float run = half + overhang;
            float rise = g + RoofThick;
            float slant = Mathf.Sqrt(run * run + rise * rise);
            float angle = Mathf.Atan2(rise, run) * Mathf.Rad2Deg;
            float x = -0.19f, depth = 1.08f;
            for (int side = -1; side <= 1; side += 2)
            {
                var pos = new Vector3(x, top + g - rise * 0.5f + 0.03f, side * run * 0.5f);
                b.Box(Layer.Solid, frame, pos, new Vector3(depth, 0.05f, slant), Quaternion.Euler(side * angle, 0f, 0f));
                b.Box(Layer.Solid, trim, pos + new Vector3(-depth * 0.5f - 0.008f, 0f, 0f), new Vector3(0.016f, 0.07f, slant), Quaternion.Euler(side * angle, 0f, 0f));
            }
            // The ridge cylinder lies along x at the peak, just above the planks.
            b.Cyl(Layer.Shiny, trim, new Vector3(x, top + g + 0.05f, 0f), 0.035f, depth + 0.02f, Quaternion.Euler(0f, 0f, 90f));

            // Gables over 0.45 get a round glowing badge at 42% of their height, with a radius of
            // a fifth of g up to 0.16. For example, g = 0.6 gives 0.12.
            if (g > 0.45f)
            {
                float y = top + g * 0.42f;
                float radius = Mathf.Min(0.16f, g * 0.2f);
                b.Add(MeshKit.Cylinder, Layer.Solid, trim, new Vector3(-0.316f, y, 0f), Quaternion.Euler(0f, 0f, 90f), new Vector3(radius * 2f + Gap, 0.01f, radius * 2f + Gap));
                b.Add(MeshKit.Cylinder, Layer.Glow, pal.Lamp, new Vector3(-0.322f, y, 0f), Quaternion.Euler(0f, 0f, 90f), new Vector3(radius * 2f, 0.01f, radius * 2f));
            }
        }

        internal static void BuildBody(Transform root)
        {
            // The colliders follow the drawn frame: footboard, back, end posts, dividers, boards,
            // lips, guard rails, roof slab and one box for header and cap. The awning and gable
            // get none.
            var l = Current;
            var body = new GameObject("ESI Body");
            body.transform.SetParent(root, false);
            float length = l.HalfLength * 2f;
            float bodyY = (Base + HeaderBottom) * 0.5f, bodyH = HeaderBottom - Base;

            Col(body, new Vector3(0f, Base * 0.5f, 0f), new Vector3(Depth, Base, length));
            Col(body, new Vector3(Back - BoardThick * 0.5f, HeaderBottom * 0.5f, 0f), new Vector3(BoardThick, HeaderBottom, length));
            for (int side = -1; side <= 1; side += 2)
                Col(body, new Vector3(0f, HeaderBottom * 0.5f, side * (l.HalfLength - Edge)), new Vector3(Depth, HeaderBottom, Side));
            foreach (float z in l.Dividers)
                Col(body, new Vector3(0f, bodyY, z), new Vector3(Depth, bodyH, Side));

            foreach (var col in l.Columns)
            {
                float mid = (col.Z0 + col.Z1) * 0.5f;
                float w = col.Z0 - col.Z1;
                for (int r = 0; r < col.Boards.Length; r++)
                {
                    float y = col.Boards[r];
                    float rim = RimOf(col.Rows[r].Type);
                    // Board colliders span the full Depth, where the drawn board is one board
                    // thickness shallower. The guard becomes a square bar BoardThick wide.
                    if (r > 0) Col(body, new Vector3(0f, y - 0.015f, mid), new Vector3(Depth, BoardThick, w));
                    Col(body, new Vector3(-0.295f, y + rim * 0.5f, mid), new Vector3(BoardThick, rim, w));
                    if (col.Rows[r].Type == SemiFunc.itemVolume.large_high)
                        Col(body, new Vector3(-0.29f, y + GuardBar, mid), new Vector3(BoardThick, BoardThick, w));
                }
            }

            float roofX = (Back + LedgeFront) * 0.5f, roofW = Back - LedgeFront;
            Col(body, new Vector3(roofX, 2.97f, 0f), new Vector3(roofW, RoofThick, length + RoofThick));
            Col(body, new Vector3(0f, (LedgeTop + Top) * 0.5f, 0f), new Vector3(Depth, Top - LedgeTop, length + Gap));
        }

        /// <summary>
        /// Each call adds another BoxCollider to the same GameObject, so the whole body is one
        /// object with many colliders.
        /// </summary>
        static void Col(GameObject go, Vector3 center, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        internal static void BuildVolumes(Transform root)
        {
            var holder = new GameObject("ESI Spots");
            holder.transform.SetParent(root, false);
            // Creates one ItemVolume per spot in Current, placed at its position, turned by its
            // Yaw about y, with the secret-shop type set to none.
            foreach (var spot in Current.Spots)
            {
                var go = new GameObject("Item Volume " + spot.Type.ToString());
                go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = spot.Pos;
                go.transform.localRotation = Quaternion.Euler(0f, spot.Yaw, 0f);
                var volume = go.AddComponent<ItemVolume>();
                volume.itemVolume = spot.Type;
                volume.itemSecretShopType = SemiFunc.itemSecretShopType.none;
            }
        }

        internal static Light[] BuildLamps(Transform root, Color color)
        {
            // Two to four lamps, one per 1.4 of HalfLength rounded. UBT's 1.72 gives 1, which is
            // raised to 2. They spread evenly between ±0.6 HalfLength near the ledge front, which
            // is ±1.03 for UBT.
            int count = Mathf.Clamp(Mathf.RoundToInt(Current.HalfLength / 1.4f), 2, 4);
            var lamps = new Light[count];
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject("ESI Lamp " + i.ToString());
                go.transform.SetParent(root, false);
                float z = count == 1 ? 0f : Mathf.Lerp(Current.HalfLength * 0.6f, -Current.HalfLength * 0.6f, (float)i / (count - 1));
                go.transform.localPosition = new Vector3(-0.43f, 2.86f, z);
                var lamp = go.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = color;
                lamp.range = 2.6f;
                lamp.intensity = LampIntensity;
                lamp.shadows = LightShadows.None;
                lamp.renderMode = LightRenderMode.Auto;
                lamps[i] = lamp;
            }
            return lamps;
        }

        internal static readonly Color LampColor = new Color(1f, 0.95f, 0.85f, 1f);

        /// <summary>
        /// Cache must stay declared above Current, because static initializers run in textual order
        /// and Current's initializer calls Layout, which reads Cache.
        /// </summary>
        static readonly Dictionary<string, FrameLayout> Cache = new Dictionary<string, FrameLayout>();

        /// <summary>
        /// Starts as the Normal layout, so the properties above work before any call to Use.
        /// </summary>
        internal static FrameLayout Current { get; private set; } = Layout(Normal);
    }
}

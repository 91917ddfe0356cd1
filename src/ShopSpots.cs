/*
 * Picks wall positions for extra shop shelves from the rooms present at call time. Find gathers
 * the game's item spots and keep-clear points, then Scan turns each N or DE shop room into a 60 by
 * 60 grid of cell kinds. Candidates, Run and AddFixed grade possible spots from that grid, and
 * Find sorts them by score and tests each in turn with Fits, then KeepsWayOpen. Fits leaves its
 * failure text in _failed and the cart spots it would shift in Moves, and Find reads both straight
 * after each call. FloorSpots and Elevated are refilled at the start of Find and read by Fits, so
 * Fits only makes sense inside a Find pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ExtraShopItems
{
    // Picks the shelves for one shop from the rooms that are there right then.

    internal static class ShopSpots
    {
        /// <summary>
        /// A hand-placed target in a named room; Score adds a bonus to candidates that face roughly
        /// its way and sit near it.
        /// </summary>
        private struct Mark
        {
            public string Room;          // the room it was drawn for
            public float X;              // local to the room
            public float Z;
            public float Yaw;
            public int MaxColumns;       // 0 for any width

            public Mark(string room, float x, float z, float lookYaw, int maxColumns = 0)
            {
                Room = room;
                X = x;
                Z = z;
                // Yaw is stored as lookYaw minus 90 so Score can compare it with YawOf of a
                // candidate's direction; for example -90 becomes -180, which DeltaAngle puts 0
                // degrees from YawOf(1) = 180.
                Yaw = lookYaw - 90f;
                MaxColumns = maxColumns;
            }
        }

        // One shelf each, read off the map (EXTRA_SHOP_ITEMS_places.txt).
        private struct Pinned
        {
            /// <summary>
            /// Room is compared with the grid's cleaned name, so an entry only counts for an exact
            /// name match.
            /// </summary>
            public string Room;
            public int Dir;          // 0 +x 1 -x 2 +z 3 -z, toward the room
            public float Wall;       // where the wall's face is along that axis
            public float From;       // the wall's extent along the other one
            public float To;

            public Pinned(string room, int dir, float wall, float from, float to)
            {
                Room = room;
                Dir = dir;
                Wall = wall;
                From = from;
                To = to;
            }
        }

        /// <summary>
        /// Read by every Score call; an entry adds nothing in rooms whose cleaned name differs from
        /// its Room.
        /// </summary>
        private static readonly Mark[] Marks =
        {
            new Mark("Module - Shop - N - Middle Stands", -4.9f, 4.91f, -90f),
            new Mark("Module - Shop - N - Corner Stands", -2.43f, -5.78f, 180f)
        };

        /// <summary>
        /// AddFixed turns each entry into up to two candidates scored 1000 minus the entry's index,
        /// so earlier entries sort ahead of later ones.
        /// </summary>
        private static readonly Pinned[] Fixed =
        {
            new Pinned("Module - Shop - N - Middle Stands", 1, -7.25f, -0.05f, 4.48f),

            new Pinned("Module - Shop - N - Corner Stands", 2, 7.25f, -2.15f, 2.38f),

            new Pinned("Module - Shop - N - Corner Stands", 3, -7.25f, -6.64f, -2.11f)
        };

        // One spot graded: its footprint in columns, what is already standing
        // along it and the open space around it.
        private struct Candidate
        {
            /// <summary>
            /// The module whose transform all local coordinates refer to; Find also uses it as the
            /// key into its grids.
            /// </summary>
            public Module Room;
            public string Layout;
            public float Cx;             // local metres of the mount point
            public float Cz;
            public int Dir;
            public float Score;
            /// <summary>
            /// X0..X1 and Z0..Z1 are inclusive cell indices of the footprint, read by Clashes,
            /// Block, Centred, OpenView and Dump.
            /// </summary>
            public int X0;
            public int X1;
            public int Z0;
            public int Z1;
            public int Props;            // cells of small things the game put in the spot
            public int Mode;             // the room's mode, 2 for a pinned spot
        }

        /// <summary>
        /// An item volume found standing on the floor, with the box ShelfFrame.BoxOf gives for it;
        /// Fits may move it out in front of a shelf.
        /// </summary>
        private struct FloorSpot
        {
            public Transform T;
            public Vector3 Box;
        }

        /// <summary>
        /// FloorSpots and Elevated are cleared and refilled at the start of each Find; Moves holds
        /// the moves of the last Fits that got past its checks and is applied and cleared by Find.
        /// </summary>
        private static readonly List<FloorSpot> FloorSpots = new List<FloorSpot>();
        private static readonly List<KeyValuePair<Transform, Vector3>> Moves = new List<KeyValuePair<Transform, Vector3>>();
        private static readonly List<Vector3> Elevated = new List<Vector3>();
        /// <summary>
        /// Set by Fits on each failure path and read by Find only to build the log line.
        /// </summary>
        private static string _failed = "";

        /// <summary>
        /// True only when the plugin options exist and their Log setting is on; Find then collects
        /// reasons and calls Dump.
        /// </summary>
        private static bool Dumping => ShopItemsPlugin.Options != null && ShopItemsPlugin.Options.Log.Value;

        private static string Describe(Grid g, Candidate c)
        {
            // Dir indexes the four labels, so it must be 0 to 3; the score is printed rounded to a
            // whole number.
            return g.Name.Replace("Module - Shop - ", "") + " wall " + "+x -x +z -z".Split(' ')[c.Dir] +
                   " at (" + c.Cx.ToString("0.00") + ", " + c.Cz.ToString("0.00") + ") " + c.Layout +
                   " score " + c.Score.ToString("0");
        }

        /// <summary>
        /// Appends one text floor plan per scanned grid, preceded by the reason lines Find gathered
        /// for each tested candidate.
        /// </summary>
        private static void Dump(Dictionary<Module, Grid> grids, List<Candidate> all, List<Candidate> taken,
                                 List<string> why)
        {
            try
            {
                var plan = new StringBuilder();
                plan.AppendLine();
                plan.AppendLine("=== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " +
                                (RunManager.instance != null && RunManager.instance.levelCurrent != null
                                    ? RunManager.instance.levelCurrent.name : "?"));
                foreach (string line in why)
                    plan.AppendLine("  " + line);
                foreach (Grid g in grids.Values)
                {
                    // Maps each cell kind to one character; only Free cells reach the last test,
                    // showing ',' when Near marks them as kept free.
                    var ch = new char[N, N];
                    for (int a = 0; a < N; a++)
                        for (int b = 0; b < N; b++)
                            ch[a, b] = g.C[a, b] == NoFloor ? ' ' :
                                g.C[a, b] == Loose ? 'o' :
                                g.C[a, b] == Door ? 'D' :
                                g.C[a, b] == Prop ? 'p' :
                                g.C[a, b] == Solid ? '#' :
                                g.Near[a, b] ? ',' : '.';

                    // Candidate footprints only overwrite '.' and 'p' cells so walls and doors
                    // stay visible; taken shelves then overwrite every cell they cover.
                    foreach (Candidate c in all)
                        if (c.Room == g.Room)
                            for (int a = c.X0; a <= c.X1; a++)
                                for (int b = c.Z0; b <= c.Z1; b++)
                                    if (ch[a, b] == '.' || ch[a, b] == 'p') ch[a, b] = '-';
                    foreach (Candidate c in taken)
                        if (c.Room == g.Room)
                            for (int a = c.X0; a <= c.X1; a++)
                                for (int b = c.Z0; b <= c.Z1; b++)
                                    ch[a, b] = '=';

                    Transform tr = g.Room.transform;
                    plan.AppendLine("ROOM " + g.Name + " | pos " + tr.position.ToString("F2") +
                                    " yaw " + tr.eulerAngles.y.ToString("0") + " | columns = x from -7.5, rows = z from +7.5 down");
                    plan.AppendLine("  key: # wall/fixed  p small thing (may go)  D door  o loose  . free  , free but kept free  - possible shelf  = shelf");
                    var line = new StringBuilder();
                    // Rows print from r = N - 1 down, so the top line is the +z side; the label is
                    // the row's centre, e.g. r = 59 gives -7.5 + 59.5 * 0.25 = 7.375.
                    for (int r = N - 1; r >= 0; r--)
                    {
                        line.Length = 0;
                        for (int w = 0; w < N; w++)
                            line.Append(ch[w, r]);
                        plan.AppendLine("  " + (-Half + (r + 0.5f) * Cell).ToString("0.00").PadLeft(6) + " |" + line + "|");
                    }
                }
                // Appends rather than overwrites, so each run adds to the same file under the
                // BepInEx root.
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "EXTRA_SHOP_ITEMS_places.txt"), plan.ToString());
            }
            catch (Exception e)
            {
                // A write failure only produces a warning; Find still returns its plans.
                ShelfEnv.Warn?.Invoke("[SHELF] could not write the floor plan: " + e.Message);
            }
        }

        /// <summary>
        /// Per-room scan result indexed [x, z]; Floor is only set where C is not NoFloor, and Near
        /// marks cells no shelf may cover.
        /// </summary>
        private class Grid
        {
            public Module Room;
            public string Name;
            public int Mode;             // 0 for an N room, 1 for a DE room
            public byte[,] C = new byte[N, N];
            public float[,] Floor = new float[N, N];
            public bool[,] Near = new bool[N, N];
        }

        // 60 x 60 cells over 7.5 m each way of the room's centre.
        private const float Cell = 0.25f;
        /// <summary>
        /// Half and Cell give N = 15 / 0.25 = 60, so the grid covers exactly 7.5 m each side of the
        /// room's origin.
        /// </summary>
        private const float Half = 7.5f;
        private const int N = 60;
        /// <summary>
        /// Shared non-alloc buffers used by Scan, Fits and FirstFixed; those methods null or reset
        /// the entries they read.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];
        private static readonly RaycastHit[] Rays = new RaycastHit[16];
        private static readonly RaycastHit[] WallRays = new RaycastHit[16];
        private const float Walk = 1.2f;              // free walking beside a spot
        private const float FromDoor = 0.35f;         // from a door that can open
        private const float FromExtraction = 2f;      // from the extraction point
        private const float FromSpot = 0.5f;          // from a spot on the game's own shelves
        private const float FromOpening = 1f;         // from a wall's open edge
        private const float FromShopKeeper = 2f;      // from the shop keeper
        private const float FromButton = 0.6f;        // from a reward or unlock button
        /// <summary>
        /// Cell kinds stored in Grid.C: a shelf may only cover Free or Prop cells, and only Free
        /// and Loose count as walkable.
        /// </summary>
        private const byte Free = 0, Solid = 1, Prop = 2, Door = 3, Loose = 4, NoFloor = 5;
        private const float CeilingLook = 2f;
        /// <summary>
        /// Upper clamp for the header height Fits passes to ShelfFrame.WithTop.
        /// </summary>
        private const float MaxHeader = 1.4f;

        // One shelf per room.
        private static int RoomCap(string room)
        {
            // Every room gets 1, so Find accepts at most one shelf per room.
            return 1;
        }

        // Where a value lands on the column lines; the clamp only matters past the wall.
        private static int CellOf(float v)
        {
            // For example -0.05 gives floor(7.45 / 0.25) = 29, while 7.6 gives 60, which the clamp
            // pulls back to 59.
            return Mathf.Clamp(Mathf.FloorToInt((v + Half) / Cell), 0, N - 1);
        }

        // The pinned spots: each once at the opening's middle and once centred
        // on the free run along its wall.
        private static void AddFixed(Grid g, List<Candidate> all)
        {
            // Entries are matched to this grid by cleaned name, so one room can yield several
            // pinned spots.
            for (int i = 0; i < Fixed.Length; i++)
            {
                Pinned f = Fixed[i];
                if (f.Room != g.Name) continue;
                // Fill gets the opening's width plus a small margin; a null layout means nothing
                // fits and the entry is skipped.
                string layout = ShelfFrame.Fill(f.To - f.From + 0.001f);
                if (layout == null) continue;
                float along = (f.From + f.To) * 0.5f;   // the opening's middle
                // sign points from the wall face into the room, so across lies 0.33 m inside the
                // wall and lo..hi is the 0.62 m depth band.
                float sign = (f.Dir == 0 || f.Dir == 2) ? -1f : 1f;
                float across = f.Wall + sign * 0.33f;
                float lo = Mathf.Min(f.Wall, f.Wall + sign * 0.62f);
                float hi = Mathf.Max(f.Wall, f.Wall + sign * 0.62f);
                var c = new Candidate { Room = g.Room, Layout = layout, Dir = f.Dir, Mode = 2, Score = 1000f - i };

                // The ±0.01 keeps edges on exact cell lines inside the span; for Middle Stands,
                // -0.05..4.48 gives cells 29..47 and depth -7.25..-6.63 gives cells 1..3.
                int a0 = CellOf(f.From + 0.01f), a1 = CellOf(f.To - 0.01f);
                int k0 = CellOf(lo + 0.01f), k1 = CellOf(hi - 0.01f);
                // Dir 0 and 1 have their wall across x, so the run lies along z; Dir 2 and 3 swap
                // the axes.
                if (f.Dir < 2) { c.Cx = across; c.Cz = along; c.X0 = k0; c.X1 = k1; c.Z0 = a0; c.Z1 = a1; }
                else { c.Cx = along; c.Cz = across; c.X0 = a0; c.X1 = a1; c.Z0 = k0; c.Z1 = k1; }
                all.Add(c);

                int s0;
                // The first candidate is always added; the centred copy is only added when Centre
                // finds a start.
                if (!Centre(g, f.Dir, a0, a1, k0, k1, out s0)) continue;
                Candidate ce = c;
                // The copy keeps the opening's length in cells, so only its position along the
                // wall changes.
                int s1 = s0 + (a1 - a0);
                // Centre of the copied span in metres; for s0 = 29 and s1 = 47 this is -7.5 + 77 *
                // 0.5 * 0.25 = 2.125.
                float world = -Half + (s0 + s1 + 1) * 0.5f * Cell;
                if (f.Dir < 2) { ce.Cz = world; ce.Z0 = s0; ce.Z1 = s1; }
                else { ce.Cx = world; ce.X0 = s0; ce.X1 = s1; }
                // Half a point higher than the plain pinned spot, so after sorting the centred
                // copy is tried first.
                ce.Score = c.Score + 0.5f;
                all.Add(ce);
            }
        }

        // Widens the span along the wall as far as the wall stays solid behind a
        // free row, then walks from the run's middle back toward the spot's own
        // start until the cells it adds are not kept free.
        private static bool Centre(Grid g, int dir, int a0, int a1, int u0, int u1, out int s0)
        {
            // a0..a1 is the spot's span along the wall and u0..u1 its depth; s0 stays a0 whenever
            // the method returns false.
            s0 = a0;
            bool wallHigh = dir == 0 || dir == 2;
            // The wall cell sits just past the depth band on its high side for Dir 0 and 2, and
            // just below it for Dir 1 and 3; row is the band's cell next to that wall.
            int wall = wallHigh ? u1 + 1 : u0 - 1;
            int row = wallHigh ? u1 : u0;
            if (wall < 0 || wall >= N) return false;
            int lo = a0, hi = a1;
            // Widening stops 3 m (12 cells) past either end or at the first cell that Stretch
            // rejects.
            int reach = Mathf.RoundToInt(3f / Cell);
            while (lo - 1 >= 0 && a0 - (lo - 1) <= reach && Stretch(g, dir, lo - 1, row, wall))
                lo--;
            while (hi + 1 < N && hi + 1 - a1 <= reach && Stretch(g, dir, hi + 1, row, wall))
                hi++;
            int len = a1 - a0 + 1;
            // Start that puts the span in the middle of lo..hi; e.g. lo 25, hi 55 and len 19 give
            // (25 + 55 + 1 - 19) / 2 = 31.
            int mid = (lo + hi + 1 - len) / 2;
            int step = mid > a0 ? -1 : 1;
            // Tries starts from mid back toward a0, excluding a0 itself; when mid equals a0 the
            // loop never runs and there is no centred copy.
            for (int s = mid; s != a0; s += step)
            {
                bool ok = true;
                for (int i = s; i < s + len && ok; i++)
                    if ((i < a0 || i > a1) && NearAt(g, dir, i, row)) ok = false;
                if (ok)
                {
                    s0 = s;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A column continues the run when the wall cell behind it is Solid and the row cell in
        /// front is Free, Prop or Loose.
        /// </summary>
        private static bool Stretch(Grid g, int dir, int a, int row, int wall)
        {
            byte k = At(g, dir, a, row);
            if (At(g, dir, a, wall) != Solid) return false;
            return k == Free || k == Prop || k == Loose;
        }

        /// <summary>
        /// Returns at most max plans; each accepted plan has already had its floor spots moved out
        /// in front.
        /// </summary>
        internal static List<ShelfPlan> Find(int max)
        {
            var plans = new List<ShelfPlan>();
            // Returns before any shared list is cleared, so a call with max 0 leaves the last
            // state as it was.
            if (max <= 0) return plans;
            long started = Stopwatch.GetTimestamp();
            // Called before any grid is scanned, so every HideableRoot result in this pass comes
            // after it.
            PropRules.Forget();
            FloorSpots.Clear();
            Elevated.Clear();
            int mask = LayerMask.GetMask("Default");
            foreach (ItemVolume v in Object.FindObjectsByType<ItemVolume>(FindObjectsSortMode.None))
            {
                // Volumes under an ItemAttributes are skipped, so only empty spots are collected.
                if (v == null || v.GetComponentInParent<ItemAttributes>() != null) continue;
                Vector3 pos = v.transform.position;
                Module room = v.GetComponentInParent<Module>();
                float roomY = room != null ? room.transform.position.y : 0f;
                RaycastHit hit;
                // A spot counts as on the floor if it is not a secret-shop spot, has an
                // upward-facing hit within 1.6 m below, that hit lies within 0.3 m of the room's
                // origin height, and the spot is less than 1 m above it; every other spot is
                // elevated.
                bool onFloor = v.itemSecretShopType == SemiFunc.itemSecretShopType.none
                    && Physics.Raycast(pos, Vector3.down, out hit, 1.6f, mask, QueryTriggerInteraction.Ignore)
                    && hit.normal.y > 0.9f
                    && Mathf.Abs(hit.point.y - roomY) < 0.3f
                    && pos.y - hit.point.y < 1f;
                if (onFloor)
                {
                    FloorSpots.Add(new FloorSpot { T = v.transform, Box = ShelfFrame.BoxOf(v.itemVolume) });
                }
                else
                {
                    // Elevated feeds the keep-clear list below, and Fits later checks a shelf's
                    // volume against it.
                    Elevated.Add(pos);
                }
            }

            // Each entry is a world point with a radius in metres; Scan turns it into a square of
            // Near cells.
            var keep = new List<KeyValuePair<Vector3, float>>();
            if (ShopManager.instance != null && ShopManager.instance.extractionPoint != null)
                keep.Add(new KeyValuePair<Vector3, float>(ShopManager.instance.extractionPoint.position, FromExtraction));
            foreach (ShopKeeper keeper in Object.FindObjectsByType<ShopKeeper>(FindObjectsSortMode.None))
                keep.Add(new KeyValuePair<Vector3, float>(keeper.transform.position, FromShopKeeper));
            foreach (StaticGrabObject button in Object.FindObjectsByType<StaticGrabObject>(FindObjectsSortMode.None))
                keep.Add(new KeyValuePair<Vector3, float>(button.transform.position, FromButton));
            foreach (Vector3 spot in Elevated)
                keep.Add(new KeyValuePair<Vector3, float>(spot, FromSpot));

            var all = new List<Candidate>();
            var grids = new Dictionary<Module, Grid>();
            foreach (Module room in Object.FindObjectsByType<Module>(FindObjectsSortMode.None))
            {
                if (room == null) continue;
                // Only rooms whose name has " - N - " or " - DE - " are scanned; the rest get no
                // grid and no candidates.
                if (!room.name.Contains(" - N - ") && !room.name.Contains(" - DE - ")) continue;
                Grid g = Scan(room, keep);
                grids[room] = g;
                Candidates(g, all);
                AddFixed(g, all);
            }
            // Highest score first; List.Sort is unstable, so equal scores may come in any order.
            all.Sort((a, b) => b.Score.CompareTo(a.Score));

            var taken = new List<Candidate>();
            List<string> why = Dumping ? new List<string>() : null;
            int tried = 0;
            foreach (Candidate c in all)
            {
                if (plans.Count >= max) break;
                // At most 120 candidates reach Fits; candidates skipped by Clashes or RoomCap do
                // not count toward this.
                if (tried >= 120) break;
                if (Clashes(c, taken) || InRoom(taken, c.Room) >= RoomCap(grids[c.Room].Name)) continue;
                tried++;
                Grid g = grids[c.Room];
                ShelfPlan plan;
                if (!Fits(g, c, out plan))
                {
                    why?.Add(Describe(g, c) + " -> " + _failed);
                }
                else if (!KeepsWayOpen(g, c, taken))
                {
                    why?.Add(Describe(g, c) + " -> would close a way through");
                }
                else
                {
                    why?.Add(Describe(g, c) + " -> TAKEN" +
                             (Moves.Count > 0 ? " (" + Moves.Count + " floor spot(s) moved out in front)" : ""));
                    // Moves are applied only for a candidate that passed both tests; destroyed
                    // transforms are skipped.
                    foreach (KeyValuePair<Transform, Vector3> move in Moves)
                        if (move.Key != null) move.Key.position = move.Value;
                    Moves.Clear();
                    taken.Add(c);
                    plans.Add(plan);
                }
            }

            // Elapsed time in milliseconds from Stopwatch ticks.
            ShelfEnv.Log?.Invoke("[SHELF] places: " + all.Count + " possible in " + grids.Count + " room(s), " +
                                 plans.Count + " taken (" +
                                 ((Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency).ToString("0.0") + " ms)");
            if (why != null)
                Dump(grids, all, taken, why);
            return plans;
        }

        private static Grid Scan(Module m, List<KeyValuePair<Vector3, float>> keepWorld)
        {
            // Dropping "(Clone)" lets the name match the Room strings in Marks and Fixed.
            var g = new Grid { Room = m, Name = m.name.Replace("(Clone)", "").Trim() };
            g.Mode = g.Name.Contains(" - DE - ") ? 1 : 0;
            Transform tr = m.transform;
            int solid = LayerMask.GetMask("Default");
            int doors = LayerMask.GetMask("PhysGrabObjectHinge");
            int loose = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "StaticGrabObject");
            // Half extents of each cell's probe box: 0.225 m square, slightly under a cell, and
            // 2.3 m tall when centred 1.3 m above the floor.
            var size = new Vector3(0.1125f, 1.15f, 0.1125f);
            for (int x = 0; x < N; x++)
            {
                for (int z = 0; z < N; z++)
                {
                    Vector3 p = tr.TransformPoint(new Vector3(-Half + (x + 0.5f) * Cell, 0f, -Half + (z + 0.5f) * Cell));
                    // The ray starts 3.2 m above the room's origin and runs 3.6 m down, so it
                    // reaches 0.4 m below the origin.
                    int count = Physics.RaycastNonAlloc(new Vector3(p.x, tr.position.y + 3.2f, p.z), Vector3.down, Rays, 3.6f, solid, QueryTriggerInteraction.Ignore);
                    float floor = float.NaN;
                    for (int i = 0; i < count; i++)
                    {
                        RaycastHit hit = Rays[i];
                        // The lowest upward-facing hit no more than 0.35 m below the origin is the
                        // floor; a cell with no such hit becomes NoFloor and is never probed for
                        // content.
                        if (hit.normal.y > 0.7f && hit.point.y >= tr.position.y - 0.35f &&
                            (float.IsNaN(floor) || hit.point.y < floor))
                            floor = hit.point.y;
                    }
                    if (float.IsNaN(floor))
                    {
                        g.C[x, z] = NoFloor;
                        continue;
                    }
                    g.Floor[x, z] = floor;
                    var centre = new Vector3(p.x, floor + 1.3f, p.z);
                    // Kinds take precedence in order: a hinge makes Door, then any loose or grab
                    // object makes Loose, and only otherwise are Default colliders checked.
                    if (Physics.CheckBox(centre, size, tr.rotation, doors, QueryTriggerInteraction.Ignore))
                    {
                        g.C[x, z] = Door;
                    }
                    else if (Physics.CheckBox(centre, size, tr.rotation, loose, QueryTriggerInteraction.Ignore))
                    {
                        g.C[x, z] = Loose;
                    }
                    else
                    {
                        int hits = Physics.OverlapBoxNonAlloc(centre, size, Hits, tr.rotation, solid, QueryTriggerInteraction.Ignore);
                        byte kind = Free;
                        for (int i = 0; i < hits; i++)
                        {
                            // Any collider for which HideableRoot returns null makes the cell
                            // Solid; Prop is only kept while every hit has a hideable root.
                            if (PropRules.HideableRoot(Hits[i], g.Mode) == null) kind = Solid;
                            else if (kind == Free) kind = Prop;
                            Hits[i] = null;
                        }
                        g.C[x, z] = kind;
                    }
                }
            }

            // doorCells = ceil(0.35 / 0.25) = 2 and edgeCells = ceil(1 / 0.25) = 4.
            int doorCells = Mathf.CeilToInt(FromDoor / Cell);
            int edgeCells = Mathf.CeilToInt(FromOpening / Cell);
            for (int x = 0; x < N; x++)
            {
                for (int z = 0; z < N; z++)
                {
                    byte k = g.C[x, z];
                    if (k == Door) KeepAway(g, x, z, doorCells);
                    // A border cell that is Free, Prop or Door marks an open edge, so shelves keep
                    // 4 cells away from room exits.
                    if ((x == 0 || z == 0 || x == N - 1 || z == N - 1) && (k == Free || k == Prop || k == Door))
                        KeepAway(g, x, z, edgeCells);
                }
            }

            foreach (KeyValuePair<Vector3, float> kv in keepWorld)
            {
                // Points are turned into room-local cells without clamping; KeepAway clamps its
                // loops, so a point outside the grid only marks cells within its radius.
                Vector3 local = tr.InverseTransformPoint(kv.Key);
                int cx = Mathf.FloorToInt((local.x + Half) / Cell);
                int cz = Mathf.FloorToInt((local.z + Half) / Cell);
                KeepAway(g, cx, cz, Mathf.CeilToInt(kv.Value / Cell));
            }
            return g;
        }

        /// <summary>
        /// Marks a square of side 2r + 1 around the cell, clipped to the grid; e.g. the shop
        /// keeper's 2 m gives r = 8, a 17 by 17 square.
        /// </summary>
        private static void KeepAway(Grid g, int cx, int cz, int r)
        {
            for (int x = Mathf.Max(0, cx - r); x <= Mathf.Min(N - 1, cx + r); x++)
                for (int z = Mathf.Max(0, cz - r); z <= Mathf.Min(N - 1, cz + r); z++)
                    g.Near[x, z] = true;
        }

        private static void Candidates(Grid g, List<Candidate> all)
        {
            // deep = ceil(0.66 / 0.25) = 3 cells of shelf depth and walk = ceil(1.2 / 0.25) = 5
            // cells of walkway; least is the cell count of the narrowest two-column layout plus
            // 0.1 m.
            int deep = Mathf.CeilToInt(0.66f / Cell);
            int walk = Mathf.CeilToInt(Walk / Cell);
            int least = Mathf.CeilToInt((ShelfFrame.MinWidth(ShelfFrame.Pattern(2)) + 0.1f) / Cell);
            for (int dir = 0; dir < 4; dir++)
            {
                // b is the low row of the depth band in the rotated frame; b + deep <= N keeps the
                // band inside the grid.
                for (int b = 0; b + deep <= N; b++)
                {
                    int a = 0;
                    while (a < N)
                    {
                        int start = a;
                        float floor = float.NaN;
                        int props = 0;
                        // floor and props carry over from column to column, so a whole run stays
                        // within 0.05 m of its first column's floor.
                        while (a < N && Cross(g, dir, a, b, deep, walk, ref floor, ref props))
                            a++;
                        if (a - start >= least)
                            Run(g, all, dir, b, deep, start, a - 1, props);
                        // Moves past the column that ended the run; when the run is empty this
                        // still advances by one.
                        a = Mathf.Max(a, start) + 1;
                    }
                }
            }
        }

        private static byte At(Grid g, int dir, int a, int u)
        {
            // For Dir 2 and 3, a is the x index and u the z index; for Dir 0 and 1 the two are
            // swapped.
            return dir >= 2 ? g.C[a, u] : g.C[u, a];
        }

        private static float FloorAt(Grid g, int dir, int a, int u)
        {
            return dir >= 2 ? g.Floor[a, u] : g.Floor[u, a];
        }

        private static bool NearAt(Grid g, int dir, int a, int u)
        {
            return dir >= 2 ? g.Near[a, u] : g.Near[u, a];
        }

        // One column across the wall: solid wall behind, free flat floor for the
        // shelf's depth and mostly walkable floor in front of it.
        private static bool Cross(Grid g, int dir, int a, int b, int deep, int walk, ref float floor, ref int props)
        {
            // Dir 0 and 2 have the wall on the high side of the band, Dir 1 and 3 on the low side.
            bool wallHigh = dir == 0 || dir == 2;
            int wall = wallHigh ? b + deep : b - 1;
            if (wall < 0 || wall >= N || At(g, dir, a, wall) != Solid) return false;
            for (int u = b; u < b + deep; u++)
            {
                byte k = At(g, dir, a, u);
                // Every depth cell must be Free or Prop, not kept free, and level with the run's
                // floor to within 0.05 m.
                if ((k != Free && k != Prop) || NearAt(g, dir, a, u)) return false;
                float f = FloorAt(g, dir, a, u);
                if (float.IsNaN(floor)) floor = f;
                else if (Mathf.Abs(f - floor) > 0.05f) return false;
                if (k == Prop) props++;
            }
            int open = 0;
            for (int i = 1; i <= walk; i++)
            {
                // Walkway cells run outward from the band's edge away from the wall.
                int u = wallHigh ? b - i : b + deep - 1 + i;
                bool ok = u >= 0 && u < N && Walkable(At(g, dir, a, u));
                // The three cells nearest the shelf must be walkable; overall at least half of
                // walk must be, which with walk = 5 means three.
                if (!ok && i <= 3) return false;
                if (ok) open++;
            }
            return open * 2 >= walk;
        }

        private static void Run(Grid g, List<Candidate> all, int dir, int b, int deep, int start, int end, int props)
        {
            // Fill gets the run's length minus 0.1 m; e.g. 20 cells gives 4.9 m, and a null layout
            // yields nothing.
            string full = ShelfFrame.Fill((end - start + 1) * Cell - 0.1f);
            if (full == null) return;
            // The index of '@' in the full layout is used as its column count, as in Score; with
            // no '@' it is -1 and the loop below never runs.
            int cols = full.IndexOf('@');
            float fullWidth = ShelfFrame.WidthOf(full);
            var layouts = new List<string>();
            for (int n = cols; n >= 2; n--)
            {
                layouts.Clear();
                if (n == cols)
                {
                    layouts.Add(full);
                    string plain = ShelfFrame.Pattern(n);
                    float min = ShelfFrame.MinWidth(plain);
                    if (fullWidth - min > 0.5f)
                        layouts.Add(plain + "@" + ((fullWidth + min) * 0.5f).ToString("0.00", CultureInfo.InvariantCulture));
                    if (fullWidth - min > 0.1f)
                        layouts.Add(plain);
                }
                else
                {
                    layouts.Add(ShelfFrame.Pattern(n));
                }

                foreach (string layout in layouts)
                {
                    float width = ShelfFrame.WidthOf(layout);
                    // Footprint in whole cells, e.g. 3.6 m needs ceil(14.4) = 15 cells; slack is
                    // the spare cells left in the run.
                    int span = Mathf.CeilToInt(width / Cell);
                    int slack = end - start + 1 - span;
                    if (slack < 0) continue;
                    // With slack the spot is tried centred, flush at the start and flush at the
                    // end; new int[1] holds one zero shift.
                    foreach (int shift in slack == 0 ? new int[1] : new[] { slack / 2, 0, slack })
                    {
                        int from = start + shift;
                        int to = from + span - 1;
                        int x0, x1, z0, z1;
                        if (dir < 2) { z0 = from; z1 = to; x0 = b; x1 = b + deep - 1; }
                        else { x0 = from; x1 = to; z0 = b; z1 = b + deep - 1; }
                        var c = new Candidate
                        {
                            Room = g.Room, Layout = layout, Dir = dir,
                            Cx = -Half + (x0 + x1 + 1) * 0.5f * Cell,
                            Cz = -Half + (z0 + z1 + 1) * 0.5f * Cell,
                            X0 = x0, X1 = x1, Z0 = z0, Z1 = z1, Props = props, Mode = g.Mode
                        };
                        // Off-centre shifts lose 3 points and narrowing a full-column layout loses
                        // 2 per metre; e.g. x0 = 10, x1 = 24 gives Cx = -7.5 + 35 * 0.125 =
                        // -3.125.
                        c.Score = Score(g, c) - (shift == slack / 2 ? 0f : 3f) - (n == cols ? (fullWidth - width) * 2f : 0f);
                        all.Add(c);
                    }
                }
            }
        }

        private static bool WallBehind(Grid g, int dir, int x0, int x1, int z0, int z1)
        {
            int solid = 0, total = 0;
            switch (dir)
            {
                case 0:
                    if (x1 + 1 >= N) return false;
                    for (int z = z0; z <= z1; z++, total++)
                        if (g.C[x1 + 1, z] == Solid) solid++;
                    break;
                case 1:
                    if (x0 - 1 < 0) return false;
                    for (int z = z0; z <= z1; z++, total++)
                        if (g.C[x0 - 1, z] == Solid) solid++;
                    break;
                case 2:
                    if (z1 + 1 >= N) return false;
                    for (int x = x0; x <= x1; x++, total++)
                        if (g.C[x, z1 + 1] == Solid) solid++;
                    break;
                default:
                    if (z0 - 1 < 0) return false;
                    for (int x = x0; x <= x1; x++, total++)
                        if (g.C[x, z0 - 1] == Solid) solid++;
                    break;
            }
            return solid >= total * 0.85f;
        }

        private static bool Place(Grid g, int x0, int x1, int z0, int z1, out int props)
        {
            props = 0;
            float floor = g.Floor[(x0 + x1) / 2, (z0 + z1) / 2];
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    byte k = g.C[x, z];
                    if ((k != Free && k != Prop) || g.Near[x, z] || Mathf.Abs(g.Floor[x, z] - floor) > 0.05f)
                        return false;
                    if (k == Prop) props++;
                }
            }
            return true;
        }

        private static bool Walkway(Grid g, int dir, int x0, int x1, int z0, int z1, int walk)
        {
            int open = 0, total = 0;
            for (int i = 1; i <= walk; i++)
            {
                switch (dir)
                {
                    case 0:
                        if (x0 - i < 0) return false;
                        for (int z = z0; z <= z1; z++, total++)
                            if (Walkable(g.C[x0 - i, z])) open++;
                        break;
                    case 1:
                        if (x1 + i >= N) return false;
                        for (int z = z0; z <= z1; z++, total++)
                            if (Walkable(g.C[x1 + i, z])) open++;
                        break;
                    case 2:
                        if (z0 - i < 0) return false;
                        for (int x = x0; x <= x1; x++, total++)
                            if (Walkable(g.C[x, z0 - i])) open++;
                        break;
                    default:
                        if (z1 + i >= N) return false;
                        for (int x = x0; x <= x1; x++, total++)
                            if (Walkable(g.C[x, z1 + i])) open++;
                        break;
                }
            }
            return open >= total * 0.9f;
        }

        /// <summary>
        /// Props are not walkable but loose objects are, since loose ones can be pushed aside.
        /// </summary>
        private static bool Walkable(byte k)
        {
            return k == Free || k == Loose;
        }

        /// <summary>
        /// Yaw after which the shelf's local +x points at the wall: Dir 0 keeps +x, and Dir 2 at
        /// -90 turns +x to +z, matching the high-side wall in Cross.
        /// </summary>
        private static float YawOf(int dir)
        {
            switch (dir)
            {
                case 0: return 0f;
                case 1: return 180f;
                case 2: return -90f;
                default: return 90f;
            }
        }

        private static float Score(Grid g, Candidate c)
        {
            // Column count is the index of '@' when present, otherwise the layout's whole length.
            int cols = c.Layout.IndexOf('@') > 0 ? c.Layout.IndexOf('@') : c.Layout.Length;
            // For example 4 columns, 2 prop cells, Centred 3 and OpenView 10 give 80 - 12 + 2.4 +
            // 6 = 76.4.
            float s = cols * 20f
                - c.Props * 6f
                + Centred(g, c) * 0.8f
                + OpenView(g, c) * 0.6f;
            float yaw = YawOf(c.Dir);
            foreach (Mark m in Marks)
            {
                if (m.Room != g.Name) continue;
                if (Mathf.Abs(Mathf.DeltaAngle(m.Yaw, yaw)) > 30f) continue;
                if (m.MaxColumns > 0 && cols > m.MaxColumns) continue;
                // along is the distance along the wall and depth the distance across it, chosen by
                // which axis the wall runs on.
                float along = c.Dir < 2 ? Mathf.Abs(m.Z - c.Cz) : Mathf.Abs(m.X - c.Cx);
                float depth = c.Dir < 2 ? Mathf.Abs(m.X - c.Cx) : Mathf.Abs(m.Z - c.Cz);

                float width = ShelfFrame.WidthOf(c.Layout);
                // A mark within half the width plus 0.6 m along the wall and 4.5 m across adds up
                // to 100, minus 10 per metre along.
                if (along < width * 0.5f + 0.6f && depth < 4.5f)
                    s += 100f - along * 10f;
            }
            return s;
        }

        // Cells of clear floor either side of the spot, along its own run.
        private static int Centred(Grid g, Candidate c)
        {
            int left = 0, right = 0;
            bool alongZ = c.Dir < 2;
            // line is the footprint's cell row next to the wall: X1 for Dir 0, X0 for Dir 1, Z1
            // for Dir 2 and Z0 for Dir 3.
            int line = c.Dir == 0 ? c.X1 : (c.Dir == 1 ? c.X0 : (c.Dir == 2 ? c.Z1 : c.Z0));
            // Counts up to 8 Free or Prop cells past each end along that row; taking the smaller
            // side favours spots with room on both ends.
            for (int i = 1; i <= 8; i++)
            {
                int along = (alongZ ? c.Z0 : c.X0) - i;
                if (along < 0) break;
                int x = alongZ ? line : along;
                int z = alongZ ? along : line;
                if (!Open(g, x, z)) break;
                left++;
            }
            for (int i = 1; i <= 8; i++)
            {
                int along = (alongZ ? c.Z1 : c.X1) + i;
                if (along >= N) break;
                int x = alongZ ? line : along;
                int z = alongZ ? along : line;
                if (!Open(g, x, z)) break;
                right++;
            }
            return Mathf.Min(left, right);
        }

        // Walkable cells straight out in front of the spot.
        private static int OpenView(Grid g, Candidate c)
        {
            // Starts at the middle of the footprint's front edge, the side away from the wall, and
            // steps outward.
            int midX = (c.X0 + c.X1) / 2, midZ = (c.Z0 + c.Z1) / 2;
            int dx = c.Dir == 0 ? -1 : c.Dir == 1 ? 1 : 0;
            int dz = c.Dir == 2 ? -1 : c.Dir == 3 ? 1 : 0;
            int x = dx < 0 ? c.X0 : dx > 0 ? c.X1 : midX;
            int z = dz < 0 ? c.Z0 : dz > 0 ? c.Z1 : midZ;
            int n = 0;
            // Counts up to 24 walkable cells (6 m) and stops at the first blocked cell or the grid
            // edge.
            for (int i = 1; i <= 24; i++)
            {
                int nx = x + dx * i, nz = z + dz * i;
                if (nx < 0 || nz < 0 || nx >= N || nz >= N || !Walkable(g.C[nx, nz])) break;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Cells a shelf could stand on, used by Centred to measure the clear wall run.
        /// </summary>
        private static bool Open(Grid g, int x, int z)
        {
            return g.C[x, z] == Free || g.C[x, z] == Prop;
        }

        /// <summary>
        /// Counts the shelves already taken in the room, which Find compares with RoomCap.
        /// </summary>
        private static int InRoom(List<Candidate> taken, Module room)
        {
            int n = 0;
            foreach (Candidate c in taken)
                if (c.Room == room) n++;
            return n;
        }

        private static bool Clashes(Candidate c, List<Candidate> taken)
        {
            foreach (Candidate t in taken)
            {
                if (t.Room != c.Room) continue;
                // d = ceil(1.2 / 0.25) = 5 cells; each footprint grows by d, so the test below
                // holds when the gap is at most 10 cells (2.5 m).
                int d = Mathf.CeilToInt(Walk / Cell);
                if (c.X0 - d <= t.X1 + d && t.X0 - d <= c.X1 + d && c.Z0 - d <= t.Z1 + d && t.Z0 - d <= c.Z1 + d)
                {
                    // Overlapping or edge-adjacent footprints always clash; within 2.5 m only
                    // footprints facing different ways clash.
                    if (c.X0 <= t.X1 + 1 && t.X0 <= c.X1 + 1 && c.Z0 <= t.Z1 + 1 && t.Z0 <= c.Z1 + 1)
                        return true;
                    if (c.Dir != t.Dir)
                        return true;
                }
            }
            return false;
        }

        // Every cell that could be reached from the room's edges before the
        // shelves stood there must still be reachable or be next to something.
        private static bool KeepsWayOpen(Grid g, Candidate c, List<Candidate> taken)
        {
            // The starting blockers are walls, cells without floor and props; loose objects and
            // doors are treated as passable.
            var blocked = new bool[N, N];
            for (int x = 0; x < N; x++)
            {
                for (int z = 0; z < N; z++)
                {
                    byte k = g.C[x, z];
                    blocked[x, z] = k == Solid || k == NoFloor || k == Prop;
                }
            }
            bool[,] before;
            // Before is reached from the room's edges after growing every blocker by one cell,
            // which leaves a margin for the player's width.
            int reached = Reach(Grow(blocked), out before);
            foreach (Candidate t in taken)
                if (t.Room == g.Room) Block(blocked, t);
            Block(blocked, c);
            bool[,] grown = Grow(blocked);
            bool[,] after;
            Reach(grown, out after);
            for (int x = 0; x < N; x++)
                for (int z = 0; z < N; z++)
                    if (before[x, z] && !grown[x, z] && !after[x, z]) return false;
            // A room where no cell can be reached from its edges never takes a shelf.
            return reached > 0;
        }

        /// <summary>
        /// Marks a candidate's inclusive footprint as blocked.
        /// </summary>
        private static void Block(bool[,] blocked, Candidate c)
        {
            for (int x = c.X0; x <= c.X1; x++)
                for (int z = c.Z0; z <= c.Z1; z++)
                    blocked[x, z] = true;
        }

        /// <summary>
        /// Dilates by one cell in all eight directions, clipped at the grid's edges.
        /// </summary>
        private static bool[,] Grow(bool[,] b)
        {
            var grown = new bool[N, N];
            for (int x = 0; x < N; x++)
            {
                for (int z = 0; z < N; z++)
                {
                    if (!b[x, z]) continue;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            int nx = x + dx, nz = z + dz;
                            if (nx >= 0 && nz >= 0 && nx < N && nz < N)
                                grown[nx, nz] = true;
                        }
                    }
                }
            }
            return grown;
        }

        /// <summary>
        /// Breadth-first flood from every unblocked border cell over four neighbours; returns how
        /// many cells were visited.
        /// </summary>
        private static int Reach(bool[,] blocked, out bool[,] seen)
        {
            seen = new bool[N, N];
            var queue = new Queue<int>();
            for (int i = 0; i < N; i++)
            {
                Seed(blocked, seen, queue, i, 0);
                Seed(blocked, seen, queue, i, N - 1);
                Seed(blocked, seen, queue, 0, i);
                Seed(blocked, seen, queue, N - 1, i);
            }
            int count = 0;
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue();
                int x = cell / N, z = cell % N;
                count++;
                Seed(blocked, seen, queue, x + 1, z);
                Seed(blocked, seen, queue, x - 1, z);
                Seed(blocked, seen, queue, x, z + 1);
                Seed(blocked, seen, queue, x, z - 1);
            }
            return count;
        }

        /// <summary>
        /// Cells are marked seen when queued, so each is queued at most once; x * N + z encodes the
        /// pair.
        /// </summary>
        private static void Seed(bool[,] blocked, bool[,] seen, Queue<int> q, int x, int z)
        {
            if (x < 0 || z < 0 || x >= N || z >= N || blocked[x, z] || seen[x, z]) return;
            seen[x, z] = true;
            q.Enqueue(x * N + z);
        }

        // The nearest hit that is not a prop the room may hide (any hit for a negative mode).
        private static bool FirstFixed(Vector3 from, Vector3 dir, float dist, int mask, int mode, out float d)
        {
            // RaycastNonAlloc returns hits in no set order, so every hit is scanned for the
            // smallest distance.
            int n = Physics.RaycastNonAlloc(from, dir, WallRays, dist, mask, QueryTriggerInteraction.Ignore);
            d = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (WallRays[i].distance < d &&
                    (mode < 0 || PropRules.HideableRoot(WallRays[i].collider, mode) == null))
                    d = WallRays[i].distance;
                // Entries are reset after reading so no stale collider stays in the shared buffer.
                WallRays[i] = default(RaycastHit);
            }
            return d < float.MaxValue;
        }

        private static bool Fits(Grid g, Candidate c, out ShelfPlan plan)
        {
            plan = default(ShelfPlan);
            Transform tr = c.Room.transform;
            // Room rotation plus YawOf gives the shelf frame: back is local +x toward the wall and
            // side is local +z along it.
            Quaternion rot = tr.rotation * Quaternion.Euler(0f, YawOf(c.Dir), 0f);
            Vector3 back = rot * Vector3.right;
            int mask = LayerMask.GetMask("Default");
            Vector3 foot = tr.TransformPoint(new Vector3(c.Cx, 0f, c.Cz));
            foot.y = g.Floor[(c.X0 + c.X1) / 2, (c.Z0 + c.Z1) / 2];
            RaycastHit hit;
            // Snaps the foot to the real floor: a ray from 0.3 m above down 0.8 m must hit,
            // otherwise "no floor".
            if (!Physics.Raycast(foot + Vector3.up * 0.3f, Vector3.down, out hit, 0.8f, mask, QueryTriggerInteraction.Ignore))
            {
                _failed = "no floor";
                return false;
            }
            foot.y = hit.point.y;

            float reach = ShelfFrame.WidthOf(c.Layout) * 0.5f - 0.15f;
            Vector3 side = rot * Vector3.forward;
            float near = float.MaxValue;
            float far = float.MinValue;
            var along = new List<float>();
            // Probes run along the wall from -reach to reach at most 1.2 m apart, at least 2
            // intervals; e.g. width 3.6 gives reach 1.65 and probes at -1.65, -0.55, 0.55 and
            // 1.65.
            int steps = Mathf.Max(2, Mathf.CeilToInt(reach * 2f / 1.2f));
            for (int i = 0; i <= steps; i++)
                along.Add(Mathf.Lerp(-reach, reach, (float)i / steps));
            int missed = 0;
            foreach (float s in along)
            {
                foreach (float h in new[] { 0.5f, 2.8400002f })
                {
                    float d;
                    // Each ray starts 0.6 m in front of the foot and looks 2 m toward the wall, so
                    // d - 0.6 is the wall's distance from the foot line.
                    if (!FirstFixed(foot + side * s + Vector3.up * h - back * 0.6f, back, 2f, mask, c.Mode, out d))
                    {
                        // High rays may miss while missed * 3 stays within the probe count; with 4
                        // probes one miss passes and a second fails.
                        if (h > 1f && ++missed * 3 <= along.Count) continue;
                        _failed = "no wall behind at " + s.ToString("0.0") + " m, height " + h.ToString("0.0");
                        return false;
                    }
                    near = Mathf.Min(near, d - 0.6f);
                    far = Mathf.Max(far, d - 0.6f);
                }
            }
            // The nearest wall must lie within 1 m and all hits within 0.12 m of each other.
            if (near > 1f || far - near > 0.12f)
            {
                _failed = "wall not flat (" + near.ToString("0.00") + " .. " + far.ToString("0.00") + " m)";
                return false;
            }

            // The shelf origin stands 0.325 m in front of the nearest wall hit.
            Vector3 pos = foot + back * (near - 0.31f - 0.015f);
            float halfWidth = ShelfFrame.WidthOf(c.Layout) * 0.5f;
            Vector3 body = pos + rot * new Vector3(0f, 1.5f, 0f);
            var bodyHalf = new Vector3(0.29f, 1.44f, halfWidth - 0.02f);
            int count = Physics.OverlapBoxNonAlloc(body, bodyHalf, Hits, rot,
                mask | LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject"),
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider col = Hits[i];
                Hits[i] = null;
                // Every collider in the body box must have a hideable root lying inside the box
                // per PropRules; anything else fails the spot.
                if (PropRules.HideableRoot(col, c.Mode) == null ||
                    !PropRules.Inside(PropRules.HideableRoot(col, c.Mode), body, bodyHalf, rot, c.Mode))
                {
                    _failed = "something fixed in the way: " + (col != null ? col.name : "?");
                    return false;
                }
            }

            Vector3 top = pos + rot * new Vector3(-0.16999999f, 3.27f, 0f);
            var topHalf = new Vector3(0.45999998f, 0.30999994f, halfWidth + 0.02f);
            // Any Default collider in the box above the body fails the spot.
            if (Physics.CheckBox(top, topHalf, rot, mask, QueryTriggerInteraction.Ignore))
            {
                _failed = "something above the shelf (ledge / header)";
                return false;
            }

            // 5.05 m is the ceiling height used when no probe hits anything; probes start 3.05 m
            // up and take any hit, since mode -1 skips the hideable test.
            float ceiling = 5.05f;
            foreach (float s in along)
            {
                foreach (float depth in new[] { -0.48000002f, -0.27f, 0f, 0.27f })
                {
                    Vector3 probe = pos + rot * new Vector3(depth, 3.05f, s);
                    float d;
                    if (!FirstFixed(probe, Vector3.up, CeilingLook, mask, -1, out d)) continue;
                    // The probe nearest the room (-0.48) must have at least 0.85 m clear above it.
                    if (depth == -0.48000002f && d < 0.85f)
                    {
                        _failed = "ceiling too low for the decoration";
                        return false;
                    }
                    ceiling = Mathf.Min(ceiling, probe.y - pos.y + d);
                }
            }
            float space = ceiling - 3f - 0.04f;
            // Header fills the space above 3 m minus 0.04, clamped to 0.5..1.4; e.g. a ceiling at
            // 4.2 gives 1.16.
            float header = Mathf.Clamp(space, 0.5f, MaxHeader);
            float extra = 0f;
            // In Car Service rooms with over 1.15 m of space the header is fixed at 0.85 and extra
            // takes the rest, up to 1.2; space 1.16 gives extra 0.29.
            if (c.Room.name.Contains("Car Service") && space > 1.1500001f)
            {
                header = 0.85f;
                extra = Mathf.Min(space - header - 0.02f, 1.2f);
            }

            Quaternion inverse = Quaternion.Inverse(rot);
            foreach (Vector3 spot in Elevated)
            {
                Vector3 local = inverse * (spot - pos);
                // Any game spot in the shelf's depth band, within its width plus 0.1 m and below
                // its top fails the spot.
                if (local.x > -0.41f && local.x < 0.31f && Mathf.Abs(local.z) < halfWidth + 0.1f && local.y < 3f + header)
                {
                    _failed = "a spot of the game's own shelves is there";
                    return false;
                }
            }

            Moves.Clear();
            foreach (FloorSpot f in FloorSpots)
            {
                if (f.T == null) continue;
                Vector3 local = inverse * (f.T.position - pos);
                Quaternion turn = inverse * f.T.rotation;
                Vector3 extent = f.Box * 0.5f;
                // Rotates the spot's half box into the shelf frame and sums the absolute parts to
                // get its extent along x and z.
                Vector3 ax = turn * new Vector3(extent.x, 0f, 0f);
                Vector3 ay = turn * new Vector3(0f, extent.y, 0f);
                Vector3 az = turn * new Vector3(0f, 0f, extent.z);
                float ex = Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x);
                float ez = Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z);
                // Spots clear of the shelf's width or outside the -0.39..0.31 depth band are left
                // where they are.
                if (Mathf.Abs(local.z) - ez > halfWidth || local.x - ex > 0.31f || local.x + ex < -0.39f) continue;
                // Shifts the spot so its far edge ends 0.43 m in front of the shelf origin,
                // keeping its height and position along the wall.
                float push = local.x + ex + 0.43f;
                Vector3 to = pos + rot * new Vector3(local.x - push, local.y, local.z);
                // The target is checked with a box shrunk to 90%, 80% and 90% and raised 0.08 m,
                // so the floor and close neighbours do not count as hits.
                if (Physics.CheckBox(to + Vector3.up * 0.08f, Vector3.Scale(extent, new Vector3(0.9f, 0.8f, 0.9f)),
                                     f.T.rotation, mask, QueryTriggerInteraction.Ignore))
                {
                    _failed = "a cart spot has no room in front of the shelf";
                    Moves.Clear();
                    return false;
                }
                Moves.Add(new KeyValuePair<Transform, Vector3>(f.T, to));
            }

            var result = default(ShelfPlan);
            result.Pos = pos;
            result.Yaw = rot.eulerAngles.y;
            result.Layout = ShelfFrame.WithTop(c.Layout, header, extra);
            result.Clear = c.Mode;
            // Id joins the room name with its prefix and spaces removed, the direction and the
            // centre in quarter metres; e.g. Cx -6.92 gives -28.
            result.Id = c.Room.name.Replace("(Clone)", "").Replace("Module - Shop - N - ", "").Replace(" ", "") +
                        "-" + c.Dir + "-" + Mathf.RoundToInt(c.Cx * 4f) + "_" + Mathf.RoundToInt(c.Cz * 4f);
            plan = result;
            return true;
        }
    }
}

/*
 * Keeps the list of live shelves, places each shelf after clearing the props in its footprint, and
 * turns a whole build into one text string and back for the room property. Pack writes a token, a
 * theme and the shelf plans, joined by '|', ';' and ','. Parse reverses it and gives up on the
 * whole string at the first bad number or theme. ShopSnow draws one camera-following snowfall, and
 * SnowFx draws per-shelf snow, globe flakes and embers. Each effect is one dynamic mesh of tiny
 * octahedra, rewritten at most thirty times a second. Every mesh and material made here is added
 * to the caller's owned list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ExtraShopItems
{
    /// <summary>
    /// The host's record of what is in the shop right now, and the one place a shelf is placed.
    /// </summary>
    internal static class ShelfYard
    {
        /// <summary>The room property the build rides on.</summary>
        internal const string RoomKey = "ESI.shelves";

        /// <summary>
        /// Every shelf made by Place, in placement order. An entry stays until Forget, Prune or
        /// Clear removes it, so a destroyed shelf can linger here as a Unity-null entry until the
        /// next Prune.
        /// </summary>
        internal static readonly List<Shelf> Live = new List<Shelf>();
        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark on every machine. A comma decimal would
        /// collide with the ',' field separator in Pack and Parse.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Clears the props in the plan's box, then creates the shelf and registers it in Live. The
        /// shelf goes under the level's parent transform when the level generator and its parent
        /// exist, and at the scene root otherwise.
        /// </summary>
        internal static Shelf Place(ShelfPlan p, ShelfLook look, bool host, int index)
        {
            var parent = LevelGenerator.Instance != null && LevelGenerator.Instance.LevelParent != null
                ? LevelGenerator.Instance.LevelParent.transform : null;
            // Only the frame's HalfLength is used here, to size the clearance box along the
            // shelf's length.
            var frame = ShelfFrame.Layout(p.Layout);
            // The standard-height footprint, cleared of props.
            Quaternion rot = Quaternion.Euler(0f, p.Yaw, 0f);
            // The box is centred 1.495 up from the plan position, rotated by the plan's yaw, and
            // measures 0.31 by 1.445 by HalfLength. The plan's Clear mode is passed through
            // unchanged. This call comes before Shelf.Create, so the new shelf is not yet in the
            // scene when the box is cleared.
            PropRules.Clear(
                p.Pos + rot * new Vector3(0f, 1.495f, 0f),
                new Vector3(ShelfFrame.Back, 1.445f, frame.HalfLength),
                rot, p.Clear);
            // The rotation is rebuilt from the same yaw, so the shelf faces the same way as the
            // cleared box.
            var s = Shelf.Create(parent, p.Pos, Quaternion.Euler(0f, p.Yaw, 0f), p.Id, p.Layout, look, host, index);
            Live.Add(s);
            return s;
        }

        /// <summary>
        /// Removes one shelf from the record without destroying it. The caller still owns the
        /// GameObject.
        /// </summary>
        internal static void Forget(Shelf s)
        {
            Live.Remove(s);
        }

        /// <summary>
        /// Unity's overloaded null check also matches destroyed shelves, so this drops shelves that
        /// have been destroyed as well as real nulls.
        /// </summary>
        internal static void Prune()
        {
            Live.RemoveAll(s => s == null);
        }

        /// <summary>
        /// Pruning first keeps Restyle from being called on a shelf that was destroyed elsewhere.
        /// </summary>
        internal static void RestyleAll(ShelfLook look)
        {
            Prune();
            foreach (var s in Live) s.Restyle(look);
        }

        /// <summary>Destroy every live shelf. Rebuilding the yard is always all or nothing.</summary>
        internal static void Clear()
        {
            Prune();
            // The loop walks a copy of the list. Destroy is deferred to the end of the frame, so
            // Live.Clear forgets every shelf at once, even though the objects disappear slightly
            // later.
            foreach (var s in Live.ToArray())
                if (s != null) UnityEngine.Object.Destroy(s.gameObject);
            Live.Clear();
        }

        // ---- the build as a string, for the room properties ---------------------------------

        internal static string Pack(string token, ShelfTheme theme, List<ShelfPlan> plans)
        {
            // Layout: token|Theme|shelf;shelf;... and each shelf is x,y,z,yaw,id,layout with an
            // optional clear flag. For example, pos (1.5, 0, -2.25), yaw 90, id "a", layout UBT
            // and Clear 1 pack as "1.5,0,-2.25,90,a,UBT,b".
            var sb = new StringBuilder();
            sb.Append(token).Append('|').Append(theme).Append('|');
            for (int i = 0; i < plans.Count; i++)
            {
                ShelfPlan p = plans[i];
                if (i > 0) sb.Append(';');
                // Positions keep at most three decimals and the yaw keeps one, so 12.34 degrees
                // comes back from Parse as 12.3. Separator characters are stripped from the id so
                // it cannot split a field. A null id becomes empty and a null layout becomes UBT.
                sb.Append(p.Pos.x.ToString("0.###", Inv)).Append(',')
                  .Append(p.Pos.y.ToString("0.###", Inv)).Append(',')
                  .Append(p.Pos.z.ToString("0.###", Inv)).Append(',')
                  .Append(p.Yaw.ToString("0.#", Inv)).Append(',')
                  .Append((p.Id ?? "").Replace(";", "").Replace(",", "").Replace("|", "")).Append(',')
                  .Append(p.Layout ?? "UBT")
                  .Append(p.Clear == PropRules.Back ? ",b"
                        : p.Clear == PropRules.Forced ? ",f" : "");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns false on anything malformed, including a wrong number of '|' sections, an
        /// unknown theme name or an unreadable number. The exception is caught, so callers only see
        /// the bool. Plans may already be partly filled when it returns false.
        /// </summary>
        internal static bool Parse(string raw, out string token, out ShelfTheme theme, out List<ShelfPlan> plans)
        {
            token = null; theme = ShelfTheme.Classic; plans = new List<ShelfPlan>();
            try
            {
                var outer = raw.Split('|');
                if (outer.Length != 3) return false;
                token = outer[0];
                // The theme is written as the enum's name by Pack, so it is read back by name. An
                // unknown name throws and lands in the catch.
                theme = (ShelfTheme)Enum.Parse(typeof(ShelfTheme), outer[1]);
                if (theme == ShelfTheme.Auto) theme = ShelfTheme.Classic;
                // Empty entries are dropped, so an empty plan section gives an empty list and
                // still returns true.
                foreach (var entry in outer[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var f = entry.Split(',');
                    // An entry with fewer than four fields (no yaw) is skipped silently rather
                    // than failing the whole parse.
                    if (f.Length < 4) continue;
                    // A missing id falls back to "shelf" plus the count of plans kept so far. A
                    // missing layout falls back to UBT, matching Pack's default.
                    plans.Add(new ShelfPlan
                    {
                        Pos = new Vector3(float.Parse(f[0], Inv), float.Parse(f[1], Inv), float.Parse(f[2], Inv)),
                        Yaw = float.Parse(f[3], Inv),
                        Id = f.Length > 4 ? f[4] : "shelf" + plans.Count,
                        Layout = f.Length > 5 ? f[5] : "UBT",
                        // The flag is optional; without it the mode is 0.
                        Clear = f.Length > 6 ? (f[6] == "b" ? 1 : f[6] == "f" ? 2 : 0) : 0,
                    });
                }
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>Falling snowflakes over the whole shop, in one mesh that follows the camera.</summary>
    internal sealed class ShopSnow : MonoBehaviour
    {
        /// <summary>
        /// Both effect classes update their vertices at most this often, whatever the frame rate.
        /// </summary>
        private const float Every = 1f / 30f;   // 30 Hz, not 60
        private const float Size = 16f;         // side of the square column of snow
        private const float Height = 4.4f;      // how tall that column is
        private const float Flake = 0.018f;     // half the width of one snowflake

        // A snowflake is a tiny octahedron: six vertices, two pyramids nose to nose.
        private static readonly Vector3[] Octa =
        {
            new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0),
            new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1),
        };
        /// <summary>
        /// Eight triangles of three indices each, one per face of the octahedron. Each index is
        /// offset by the flake's first vertex when the mesh is built.
        /// </summary>
        private static readonly int[] OctaTris =
        {
            0, 2, 4, 0, 5, 2, 0, 4, 3, 0, 3, 5, 1, 4, 2, 1, 2, 5, 1, 3, 4, 1, 5, 3,
        };

        /// <summary>
        /// Only one snowfall exists at a time. Ensure replaces it, and OnDestroy clears it only if
        /// it is still the current one.
        /// </summary>
        private static ShopSnow _instance;
        /// <summary>
        /// _home holds each flake's place as fractions in [0,1) of the column's width, height and
        /// depth. _speed and _phase are per-flake fall rate and phase.
        /// </summary>
        private Vector3[] _home; private float[] _speed, _phase;
        private Vector3[] _verts; private Mesh _mesh; private float _next;
        private Transform _owner;   // the root whose lifetime the snowfall follows

        /// <summary>One snowfall over the whole shop, not one per shelf.</summary>
        internal static void Ensure(Transform owner, ShelfLook look, List<UnityEngine.Object> owned)
        {
            // Always restart: tear down any earlier snowfall, then build anew if wanted.
            if (_instance != null) { Destroy(_instance.gameObject); _instance = null; }
            // When animation is off, the earlier snowfall is still torn down, so switching it off
            // removes the snow.
            if (!look.Animate) return;

            // The flake count follows the amount.
            const int baseFlakes = 420;
            // The amount is clamped before scaling, so even amount 0 gives 210 flakes (0.5 × 420),
            // 1 gives 420, and 1.6 gives 672. At 672 flakes that is 4032 vertices, well within the
            // 65,535-vertex limit of Unity's default 16-bit index format.
            int count = Mathf.RoundToInt(baseFlakes * Mathf.Clamp(look.Amount, 0.5f, 1.6f));
            var go = new GameObject("ESI Shop Snow");
            var fx = go.AddComponent<ShopSnow>();
            // The object is not parented to the owner. UpdateFx destroys it once the owner is
            // gone.
            fx._owner = owner;
            _instance = fx;

            // Seeded from the count, so the same amount always gives the same flakes.
            var r = new System.Random(count * 31 + 7);
            fx._home = new Vector3[count];
            fx._speed = new float[count];
            fx._phase = new float[count];
            for (int i = 0; i < count; i++)
            {
                fx._home[i] = new Vector3((float)r.NextDouble(), (float)r.NextDouble(), (float)r.NextDouble());
                // Fall speeds are 0.35 to 0.65 per second, and sway phases spread over one full
                // turn.
                fx._speed[i] = 0.35f + (float)r.NextDouble() * 0.30f;
                fx._phase[i] = (float)r.NextDouble() * 6.283f;
            }
            fx._verts = new Vector3[count * 6];
            var normals = new Vector3[count * 6];
            var tris = new int[count * 24];
            for (int i = 0; i < count; i++)
            {
                // Normals point straight out from the octahedron's centre and never change. Only
                // positions are rewritten later.
                for (int v = 0; v < 6; v++) normals[i * 6 + v] = Octa[v];
                for (int t = 0; t < 24; t++) tris[i * 24 + t] = i * 6 + OctaTris[t];
            }
            fx._mesh = new Mesh { name = "ESI Shop Snow", hideFlags = HideFlags.DontSave };
            // MarkDynamic tells Unity the vertices will be rewritten often.
            fx._mesh.MarkDynamic();
            fx._mesh.vertices = fx._verts; fx._mesh.normals = normals; fx._mesh.triangles = tris;
            // The mesh and material go into the caller's owned list, and that list is what keeps
            // hold of them.
            owned.Add(fx._mesh);
            go.AddComponent<MeshFilter>().sharedMesh = fx._mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var snowMat = Materials.Snow(look);
            owned.Add(snowMat);
            mr.sharedMaterial = snowMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private void Update()
        {
            long t = ShelfPerf.Begin(); try { UpdateFx(); } finally { ShelfPerf.End(t); }
        }

        /// <summary>Not gated on visibility: the column follows the camera, so it is always in view.</summary>
        private void UpdateFx()
        {
            float time = Time.time;
            if (time < _next) return;
            _next = time + Every;
            // Losing the owner or the mesh ends the snowfall. This check runs before the camera
            // check, so it happens even with no camera.
            if (_owner == null || _mesh == null) { Destroy(gameObject); return; }
            var cam = Camera.main;
            if (cam == null) return;
            // The column follows the camera horizontally, so the snowfall is endless and never seen
            // to end at the edges of the shop.
            Vector3 cp = cam.transform.position;
            // The column spans from 1.7 below the camera to 2.7 above it (4.4 tall).
            float floor = cp.y - 1.7f;
            float ceiling = floor + Height;
            float half = Size * 0.5f;
            for (int i = 0; i < _home.Length; i++)
            {
                Vector3 h = _home[i];
                float sway = Mathf.Sin(time * 0.8f + _phase[i]) * 0.25f;
                // Each flake keeps a fixed world position (h.x × 16 plus sway), wrapped into the
                // 16-wide window that starts at cp.x − 8. For example, with the camera at x = 20,
                // h.x = 0.25 and no sway, Repeat(4 − 12, 16) = 8, so x = 20. As the camera walks
                // on, flakes that leave one edge reappear at the other.
                float x = cp.x - half + Mathf.Repeat(h.x * Size + sway - (cp.x - half), Size);
                float z = cp.z - half + Mathf.Repeat(h.z * Size + sway * 0.6f - (cp.z - half), Size);
                // Fall distance wraps every 4.4, so a flake drops from the ceiling to the floor
                // and starts again at the top. Height is measured from the camera, so the snow
                // rises and falls with it.
                float fall = Mathf.Repeat(h.y * Height + time * _speed[i], Height);
                Vector3 c = new Vector3(x, ceiling - fall, z);
                int vi = i * 6;
                for (int v = 0; v < 6; v++) _verts[vi + v] = c + Octa[v] * Flake;
            }
            _mesh.vertices = _verts;
            // Recomputed from where the flakes are, because the snowfall recentres every update.
            _mesh.bounds = new Bounds(new Vector3(cp.x, (floor + ceiling) * 0.5f, cp.z),
                new Vector3(Size + 1f, Height + 1f, Size + 1f));
        }

        /// <summary>
        /// Ensure has already pointed _instance at the new snowfall before the old one's deferred
        /// destroy runs. This check stops the old one from clearing it.
        /// </summary>
        private void OnDestroy() { if (_instance == this) _instance = null; }
    }

    /// <summary>
    /// Snow falling through a shelf's bays and swirling inside its globes, or embers rising from
    /// its lamps. One mesh per shelf.
    /// </summary>
    internal sealed class SnowFx : MonoBehaviour
    {
        // A flake is a tiny octahedron: six vertices and 24 indices.
        private static readonly Vector3[] Octa =
        {
            new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0),
            new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1),
        };
        private static readonly int[] OctaTris =
        {
            0, 2, 4, 0, 5, 2, 0, 4, 3, 0, 3, 5, 1, 4, 2, 1, 2, 5, 1, 3, 4, 1, 5, 3,
        };

        /// <summary>
        /// For falling flakes and embers, P is a local position and Y0/Y1 are the wrap limits. For
        /// globe flakes (Globe ≥ 0), P is reused as angle, height offset and radius around the
        /// globe's centre.
        /// </summary>
        private struct Flake { public Vector3 P; public float Y0, Y1, Speed, Phase; public int Globe; }

        private Flake[] _flakes;
        private Vector3[] _verts;
        /// <summary>
        /// Each globe is xyz centre and w radius, in the parent's local space. MakeGlass scales the
        /// sphere by w.
        /// </summary>
        private Vector4[] _globes;
        private Mesh _mesh;
        private MeshRenderer _renderer;

        private const float Every = 1f / 30f;
        private const float FlakeSize = 0.016f;
        private float _next, _last;
        private bool _small;   // embers are drawn small, like the flakes in a globe

        /// <summary>
        /// Falling snow in every bay and a handful of flakes in every globe, as one mesh.
        /// Null when there is nothing to draw.
        /// </summary>
        internal static SnowFx Make(Transform parent, float snowfall, List<Vector4> globes,
            ShelfLook look, string seed, List<UnityEngine.Object> owned)
        {
            // The flakes come from the seed, so the same seed draws the same pattern.
            var r = new System.Random(seed.GetHashCode() ^ 0x5A0F);
            var list = new List<Flake>();
            // Falling snow: across each bay, from just above the glass to just below the top rail.
            if (snowfall > 0f) AddFalling(list, snowfall, r);
            // A handful caught against every globe.
            for (int gi = 0; gi < globes.Count; gi++)
                for (int k = 0; k < 18; k++)
                {
                    // The square root spreads flakes evenly over the disc rather than bunching
                    // them at the centre. Radius reaches 0.36 of the globe's radius and height
                    // ±0.26, which keeps them inside the dome.
                    float rad = Mathf.Sqrt((float)r.NextDouble()) * globes[gi].w * 0.36f;
                    float h = ((float)r.NextDouble() * 2f - 1f) * globes[gi].w * 0.26f;
                    list.Add(new Flake
                    {
                        P = new Vector3((float)r.NextDouble() * 6.283f, h, rad),
                        Speed = 0.5f + (float)r.NextDouble() * 1.1f,
                        Phase = (float)r.NextDouble() * 6.283f,
                        Globe = gi,
                    });
                }
            // With no snowfall and no globes there is nothing to draw, so no GameObject is made.
            if (list.Count == 0) return null;
            var go = new GameObject("ESI Snow");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<SnowFx>();
            fx._flakes = list.ToArray();
            fx._globes = globes.ToArray();
            var snowMat = Materials.Snow(look);
            owned.Add(snowMat);
            fx.BuildMesh(snowMat, owned);
            return fx;
        }

        /// <summary>
        /// Embers rising from the given lamp positions.
        /// </summary>
        internal static SnowFx MakeEmbers(Transform parent, List<Vector3> sources,
            ShelfLook look, string seed, List<UnityEngine.Object> owned)
        {
            // Null or empty sources return null before anything is created.
            if (sources == null || sources.Count == 0) return null;
            var r = new System.Random(seed.GetHashCode() ^ 0x0E3B);
            var list = new List<Flake>();
            foreach (var s in sources)
                for (int k = 0; k < 4; k++)
                {
                    // Each lamp gets four embers, jittered ±0.015 sideways and starting up to 0.4
                    // above it.
                    var p = s + new Vector3(((float)r.NextDouble() - 0.5f) * 0.03f,
                        (float)r.NextDouble() * 0.4f, ((float)r.NextDouble() - 0.5f) * 0.03f);
                    // The negative speed makes Step's subtraction raise the ember. It climbs to
                    // 0.42 above the lamp and then drops back to the lamp.
                    list.Add(new Flake { P = p, Y0 = s.y, Y1 = s.y + 0.42f,
                        Speed = -(0.08f + (float)r.NextDouble() * 0.09f), Phase = (float)r.NextDouble() * 6.283f, Globe = -1 });
                }
            var go = new GameObject("ESI Embers");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<SnowFx>();
            fx._flakes = list.ToArray();
            fx._globes = new Vector4[0];
            fx._small = true;
            var m = Materials.Ember(look);
            owned.Add(m);
            fx.BuildMesh(m, owned);
            return fx;
        }

        /// <summary>
        /// Each bay is shrunk by 0.02 at the bottom and 0.03 at the top, and a bay with no height
        /// left is skipped. The flake count is 6 × amount × run with at least two, so a run of 1.2
        /// at amount 1 gives round(7.2) = 7 flakes.
        /// </summary>
        private static void AddFalling(List<Flake> list, float amount, System.Random r)
        {
            const float x0 = -0.26f, x1 = 0.25f;
            foreach (var bay in ShelfFrame.Bays)
            {
                float y0 = bay.Y0 + 0.02f, y1 = bay.Y1 - 0.03f;
                if (y1 <= y0) continue;
                float run = bay.Z0 - bay.Z1;
                int n = Mathf.Max(2, Mathf.RoundToInt(6 * amount * run));
                for (int i = 0; i < n; i++)
                {
                    // Flakes start anywhere in the bay's box and stay 0.04 clear of each end.
                    // Falling speeds are 0.07 to 0.15 per second.
                    var p = new Vector3(Mathf.Lerp(x0, x1, (float)r.NextDouble()),
                        Mathf.Lerp(y0, y1, (float)r.NextDouble()),
                        Mathf.Lerp(bay.Z1 + 0.04f, bay.Z0 - 0.04f, (float)r.NextDouble()));
                    list.Add(new Flake { P = p, Y0 = y0, Y1 = y1,
                        Speed = 0.07f + (float)r.NextDouble() * 0.08f,
                        Phase = (float)r.NextDouble() * 6.283f, Globe = -1 });
                }
            }
        }

        /// <summary>
        /// Expects _flakes and _globes to be set already. Make and MakeEmbers both assign them
        /// before calling this.
        /// </summary>
        private void BuildMesh(Material m, List<UnityEngine.Object> owned)
        {
            int count = _flakes.Length;
            _verts = new Vector3[count * 6];
            var normals = new Vector3[count * 6];
            var tris = new int[count * 24];
            // The shape of a flake never changes, only where it is - so the normals and triangle
            // indices are written once, here, and every update after that rewrites only _verts.
            for (int i = 0; i < count; i++)
            {
                for (int v = 0; v < 6; v++) normals[i * 6 + v] = Octa[v];
                for (int t = 0; t < 24; t++) tris[i * 24 + t] = i * 6 + OctaTris[t];
            }
            // Writing the positions before the first upload means the mesh never starts with every
            // flake at the origin.
            Write(0f);
            _mesh = new Mesh { name = "ESI Snow", hideFlags = HideFlags.DontSave };
            _mesh.MarkDynamic();
            _mesh.vertices = _verts; _mesh.normals = normals; _mesh.triangles = tris;
            // The whole shelf, fixed - the flakes never leave it.
            _mesh.bounds = new Bounds(new Vector3(-0.17f, ShelfFrame.MaxHeight * 0.5f, 0f),
                new Vector3(1.56f, ShelfFrame.MaxHeight + 0.6f, ShelfFrame.HalfLength * 2f + 0.6f));
            // The mesh goes into the caller's owned list, alongside the material added by Make or
            // MakeEmbers.
            owned.Add(_mesh);
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = m;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Starting the clock here keeps the first step small.
            _last = Time.time;
        }

        private void Update()
        {
            // Each update is timed between ShelfPerf.Begin and End, even when UpdateFx returns
            // early.
            long t = ShelfPerf.Begin(); try { UpdateFx(); } finally { ShelfPerf.End(t); }
        }

        private void UpdateFx()
        {
            // _last advances even while the shelf is hidden. A hidden shelf's flakes freeze where
            // they are and resume without a jump when it comes back into view.
            float time = Time.time;
            if (time < _next) return;
            _next = time + Every;
            // Capped: a pause or a hitch must not fling the flakes a whole second in one step.
            float step = Mathf.Min(0.1f, time - _last); _last = time;
            // A shelf that cannot be seen costs nothing to keep up.
            if (_renderer == null || !_renderer.isVisible) return;
            // The order matters: Step moves the flakes, Write turns them into vertices, and only
            // then does the assignment upload them.
            Step(step, time);
            Write(time);
            _mesh.vertices = _verts;
        }

        /// <summary>
        /// Where the flakes have got to, and nothing else. A falling flake wraps back to the top of
        /// its bay, an ember back down to its lamp; a globe flake circles on.
        /// </summary>
        private void Step(float dt, float t)
        {
            // Changes go through a ref to the array element, because copying the struct would lose
            // each move.
            for (int i = 0; i < _flakes.Length; i++)
            {
                ref var f = ref _flakes[i];
                if (f.Globe < 0)
                {
                    f.P.y -= f.Speed * dt;
                    // The wrap snaps to the far limit instead of carrying the overshoot, which at
                    // these speeds is a fraction of a millimetre.
                    if (f.Speed > 0f && f.P.y < f.Y0) f.P.y = f.Y1;
                    else if (f.Speed < 0f && f.P.y > f.Y1) f.P.y = f.Y0;
                }
                else f.P.x += f.Speed * dt;   // around the globe, continuously
            }
        }

        /// <summary>One frame's positions, six vertices a flake - the only place a vertex is ever written.</summary>
        private void Write(float t)
        {
            // Falling flakes and embers are drawn with a small sway. Globe flakes are placed by
            // their angle and radius around the globe's centre, bobbing by up to 8% of its radius.
            // Their angle grows without bound, but Cos and Sin repeat, so that is harmless.
            for (int i = 0; i < _flakes.Length; i++)
            {
                var f = _flakes[i];
                Vector3 c;
                if (f.Globe < 0)
                {
                    // Each flake sways on its own phase, so the column never moves in step.
                    float sway = Mathf.Sin(t * 1.3f + f.Phase);
                    c = new Vector3(f.P.x + sway * 0.025f, f.P.y, f.P.z + Mathf.Cos(t * 0.9f + f.Phase) * 0.03f);
                }
                else
                {
                    var g = _globes[f.Globe];
                    float sw = Mathf.Sin(t * 0.8f + f.Phase) * g.w * 0.08f;
                    c = new Vector3(g.x + Mathf.Cos(f.P.x) * f.P.z, g.y + f.P.y + sw, g.z + Mathf.Sin(f.P.x) * f.P.z);
                }
                // Globe flakes and embers use a half-width of 0.0088, and falling snow uses 0.016.
                float r = (f.Globe >= 0 || _small) ? 0.0088f : FlakeSize;
                int vi = i * 6;
                for (int v = 0; v < 6; v++) _verts[vi + v] = c + Octa[v] * r;
            }
        }

        /// <summary>The domes themselves - clear, so nothing of what is inside is hidden. All the globes are one draw call.</summary>
        internal static void MakeGlass(Transform parent, List<Vector4> globes, List<UnityEngine.Object> owned)
        {
            // With no globes, neither a mesh nor a GameObject is created.
            if (globes.Count == 0) return;
            var s = MeshKit.Ball;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            foreach (var g in globes)
            {
                // Each globe's sphere indices are offset by the vertices already added, so every
                // globe shares one mesh and one draw call.
                int b = verts.Count;
                for (int i = 0; i < s.V.Length; i++)
                {
                    verts.Add(new Vector3(g.x, g.y, g.z) + s.V[i] * g.w);
                    norms.Add(s.N[i]);
                }
                for (int i = 0; i < s.T.Length; i++) tris.Add(b + s.T[i]);
            }
            var mesh = new Mesh { name = "ESI Glass", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetTriangles(tris, 0);
            // Passing true to UploadMeshData frees the CPU copy, so the mesh can no longer be read
            // or edited from script afterwards.
            mesh.RecalculateBounds(); mesh.UploadMeshData(true);
            owned.Add(mesh);
            var go = new GameObject("ESI Glass");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var glassMat = Materials.Glass();
            owned.Add(glassMat);
            mr.sharedMaterial = glassMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        }
    }
}

/*
 * Two independent helpers used by the shelves. NoteFx draws a shelf's floating music notes as one
 * shared dynamic mesh: Make seeds a fixed set of notes from the singer points, Build allocates the
 * mesh, a colour ramp and the renderer once, and Update rewrites only the vertex positions at most
 * thirty times a second while visible. PropRules decides which props around a shelf spot are
 * small, non-gameplay clutter, caching the answer per collider and mode. Its Clear method overlaps
 * a box, resolves each hit to its prop root and deactivates roots whose renderers lie within the
 * box footprint.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace ExtraShopItems
{
    internal sealed class NoteFx : MonoBehaviour
    {
        /// <summary>
        /// One animated note: From is the world-local start point, Cycle the seconds between
        /// appearances, Offset its phase shift within that cycle, and Sway a random phase in
        /// radians for its side-to-side motion.
        /// </summary>
        private struct Note
        {
            public Vector3 From;
            public float Cycle, Offset, Sway;
        }

        /// <summary>
        /// Minimum seconds between vertex rewrites, giving at most 30 updates per second.
        /// </summary>
        private const float Every = 1f / 30f;
        /// <summary>
        /// Seconds a note stays visible per cycle; because Cycle is 6.5 to 10.5 seconds, each note
        /// is hidden for the rest of its cycle.
        /// </summary>
        private const float Life = 3.2f;
        private const float Rise = 0.26f;
        private const float Size = 0.075f;

        /// <summary>
        /// Filled once by Make; index k owns the k-th block of MeshKit.Note vertices in _verts.
        /// </summary>
        private Note[] _notes;
        private Vector3[] _verts;
        private Mesh _mesh;
        private MeshRenderer _renderer;
        private float _next;

        /// <summary>
        /// Returns null and creates nothing when there are no singers. Each singer's w component
        /// scales its cycle into a start phase, so w = 0.5 with a cycle of 8 gives an offset of 4
        /// seconds.
        /// </summary>
        internal static NoteFx Make(Transform parent, List<Vector4> singers, ShelfLook look, string seed,
                                    List<UnityEngine.Object> owned)
        {
            if (singers == null || singers.Count == 0) return null;
            // The random source is seeded from the seed string's hash, so the same seed and
            // singers produce the same note layout.
            System.Random r = new System.Random(seed.GetHashCode() ^ 0x40E5);
            List<Note> notes = new List<Note>();
            foreach (Vector4 s in singers)
            {
                float cycle = 6.5f + (float)r.NextDouble() * 4f;
                float offset = s.w * cycle;
                // Two or three notes per singer, each trailing the previous by 0.55 seconds:
                // offsets 4, 4.55 and 5.1 in the example above.
                int count = 2 + r.Next(2);
                for (int i = 0; i < count; i++)
                    notes.Add(new Note { From = new Vector3(s.x, s.y, s.z), Cycle = cycle,
                                         Offset = offset + i * 0.55f, Sway = (float)r.NextDouble() * 6.283f });
            }
            GameObject o = new GameObject("ESI Notes");
            o.transform.SetParent(parent, false);
            NoteFx fx = o.AddComponent<NoteFx>();
            fx._notes = notes.ToArray();
            fx.Build(look, owned);
            return fx;
        }

        /// <summary>
        /// Builds one mesh holding a copy of the note shape per note, so all notes draw in a single
        /// renderer. Every texture, material and mesh created here is added to owned so the shelf
        /// can destroy them.
        /// </summary>
        private void Build(ShelfLook look, List<UnityEngine.Object> owned)
        {
            Shape blank = MeshKit.Note;
            int notes = _notes.Length, perNote = blank.V.Length;
            _verts = new Vector3[notes * perNote];
            Vector3[] normals = new Vector3[notes * perNote];
            Vector2[] uvs = new Vector2[notes * perNote];
            int[] tris = new int[notes * blank.T.Length];
            Color[] colors = MeshKit.NoteColors;

            for (int n = 0; n < notes; n++)
            {
                // Each note samples the centre of one texel in the point-filtered ramp, cycling
                // through the colours: with 4 colours, note 5 uses texel 1, at u = 1.5 / 4 =
                // 0.375.
                Vector2 uv = new Vector2((n % colors.Length + 0.5f) / colors.Length, 0.5f);
                for (int i = 0; i < perNote; i++)
                {
                    normals[n * perNote + i] = blank.N[i];
                    uvs[n * perNote + i] = uv;
                }
                for (int i = 0; i < blank.T.Length; i++)
                    tris[n * blank.T.Length + i] = n * perNote + blank.T[i];
            }

            Texture2D ramp = new Texture2D(colors.Length, 1, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            ramp.SetPixels(colors);
            ramp.Apply(false, true);
            owned.Add(ramp);
            Material mat = Materials.Make(ramp, Layer.Glow, look);
            owned.Add(mat);

            // Positions are written before the vertices are assigned, so the first frame already
            // shows every note in place.
            Write(Time.time);
            _mesh = new Mesh { name = "ESI Notes", hideFlags = HideFlags.DontSave };
            _mesh.MarkDynamic();
            _mesh.vertices = _verts;
            _mesh.normals = normals;
            _mesh.uv = uvs;
            _mesh.triangles = tris;
            // Fixed bounds are set because the vertices move every update and the bounds are not
            // recomputed; the renderer is culled against this box.
            _mesh.bounds = new Bounds(new Vector3(-0.48f, 3.6f, 0f), new Vector3(1.4f, 1.6f, ShelfFrame.HalfLength * 2 + 0.6f));
            owned.Add(_mesh);

            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = mat;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private void Update()
        {
            long t = ShelfPerf.Begin();
            try { UpdateFx(); } finally { ShelfPerf.End(t); }
        }

        private void UpdateFx()
        {
            float t = Time.time;
            if (t < _next) return;
            _next = t + Every;
            // _next has already advanced, so an off-screen shelf skips this tick without rewriting
            // any vertices.
            if (_renderer == null || !_renderer.isVisible) return;
            Write(t);
            _mesh.vertices = _verts;
        }

        /// <summary>
        /// Places every note for time t. tt is the note's phase in its cycle divided by Life, so tt
        /// runs from 0 to 1 while the note is visible. Example: tt = 0.3 gives a fade-in of
        /// smoothstep(2.5) = 1 and a fade-out term of 0, so the note shows at full Size, 0.26 × 0.3
        /// above its start.
        /// </summary>
        private void Write(float t)
        {
            Vector3[] blank = MeshKit.Note.V;
            int n = blank.Length;
            for (int k = 0; k < _notes.Length; k++)
            {
                Note note = _notes[k];
                int at = k * n;
                float tt = Mathf.Repeat(t + note.Offset, note.Cycle) / Life;
                if (tt >= 1f)
                {
                    // Collapsing every vertex onto one point makes all triangles zero-area, hiding
                    // the note without changing the index buffer.
                    for (int i = 0; i < n; i++) _verts[at + i] = note.From; // collapsed: invisible
                    continue;
                }
                // The note grows over the first 12% of its life and shrinks from 55% to the end.
                float fade = Mathf.SmoothStep(0f, 1f, tt / 0.12f) * (1f - Mathf.SmoothStep(0f, 1f, (tt - 0.55f) / 0.45f));
                float s = Size * fade;
                Vector3 c = note.From + new Vector3(tt * -0.03f, tt * Rise, Mathf.Sin(tt * 5f + note.Sway) * 0.05f);
                // The note rocks up to ±16 degrees about the x axis on a clock that runs
                // independently of its rise.
                Quaternion rot = Quaternion.Euler(Mathf.Sin(t * 2.6f + note.Sway) * 16f, 0f, 0f);
                for (int i = 0; i < n; i++)
                    _verts[at + i] = c + rot * (blank[i] * s);
            }
        }

    }
    /// <summary>
    /// Rules that decide which props around a shelf spot count as clutter and may be hidden.
    /// Props are tracked as the root above the collider, cached per collider and mode.
    /// </summary>
    internal static class PropRules
    {
        /// <summary>
        /// Mode indices into the limit arrays below and part of the cache key, so they must stay
        /// within 0..3.
        /// </summary>
        internal const int Shop = 0, Back = 1, Forced = 2;

        private static readonly float[] MaxHeight = { 1.25f, 2.5f, 2.2f };
        private static readonly float[] MaxSide = { 1.30f, 2.8f, 2.6f };
        private static readonly float[] Margin = { 0.25f, 0.30f, 0.6f };
        /// <summary>
        /// Cache from collider-and-mode key to prop root. Null results are stored too, so rejected
        /// colliders are not walked again until Forget is called.
        /// </summary>
        private static readonly Dictionary<int, Transform> Roots = new Dictionary<int, Transform>();
        /// <summary>
        /// Shared overlap buffer: Clear reports at most 64 colliders per call and nulls each slot
        /// after reading it.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];

        // The root a collider belongs to: the highest small ancestor below its module.
        internal static Transform HideableRoot(Collider c, int mode = Shop)
        {
            if (c == null || c.isTrigger) return null;
            // Multiplying by 4 leaves room for each mode, so one collider is cached separately per
            // mode.
            int key = c.GetInstanceID() * 4 + mode;
            if (Roots.TryGetValue(key, out Transform value)) return value;
            Transform root = Find(c, mode);
            Roots[key] = root;
            return root;
        }

        internal static void Forget() => Roots.Clear();

        private static Transform Find(Collider c, int mode)
        {
            Transform t = c.transform;
            // The hit object itself must already be small and not wall-tagged; otherwise nothing
            // above it is considered.
            if (t.CompareTag("Wall") || !Small(t, mode)) return null;
            // Props outside any Module are never cleared, and the walk stops below the module so
            // the module itself is never returned.
            Module module = t.GetComponentInParent<Module>();
            if (module == null) return null;
            Transform root = t, up = t.parent;
            while (up != null && up != module.transform)
            {
                if (up.CompareTag("Wall") || !Small(up, mode)) break; // wall mounts and rugs are not clutter
                root = up;
                up = up.parent;
            }
            // Unless forced, a root whose next ancestor carries geometry of its own is part of
            // something larger and is left alone.
            if (mode != Forced &&
                up != null && up != module.transform &&
                (up.GetComponent<Renderer>() != null || up.GetComponent<Collider>() != null ||
                 up.GetComponent<LODGroup>() != null))
                return null;
            // Roots containing networked, grabbable, volume or extraction components are rejected
            // in every mode, including Forced.
            return Gameplay(root) ? null : root;
        }

        // Whether the combined bounds of the transform's renderers and solid colliders fit the mode's limits.
        private static bool Small(Transform t, int mode)
        {
            // Renderer and collider bounds are world-axis boxes, so a rotated prop measures larger
            // than its local size. A transform with neither renderers nor solid colliders counts
            // as not small.
            bool any = false;
            Bounds b = new Bounds();
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(false))
            {
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            // Solid colliders count as well, so rendererless collision is measured too.
            foreach (Collider c in t.GetComponentsInChildren<Collider>(false))
            {
                if (c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            // Example in Shop mode: a prop 1.0 tall and 1.2 wide passes, while one 1.4 wide fails
            // the 1.30 side limit.
            return any && b.size.y <= MaxHeight[mode] && b.size.x <= MaxSide[mode] && b.size.z <= MaxSide[mode];
        }

        private static bool Gameplay(Transform t) =>
            t.GetComponentInChildren<PhotonView>(true) != null ||
            t.GetComponentInChildren<PhysGrabObject>(true) != null ||
            t.GetComponentInChildren<StaticGrabObject>(true) != null ||
            t.GetComponentInChildren<ItemVolume>(true) != null ||
            t.GetComponentInChildren<RoomVolume>(true) != null ||
            t.GetComponentInParent<ExtractionPoint>() != null ||
            t.GetComponentInChildren<ExtractionPoint>(true) != null;

        // Hides every prop root in the box that lies inside it; returns how many roots were found.
        internal static int Clear(Vector3 center, Vector3 half, Quaternion rot, int mode)
        {
            // Only Default-layer, non-trigger colliders are considered.
            int hits = Physics.OverlapBoxNonAlloc(center, half, Hits, rot,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            HashSet<Transform> found = new HashSet<Transform>();
            for (int i = 0; i < hits; i++)
            {
                Transform root = HideableRoot(Hits[i], mode);
                Hits[i] = null;
                // A root reached through several colliders is tested once; the count returned
                // includes roots that were found but not hidden because they reach outside the
                // box.
                if (root == null || !found.Add(root)) continue;
                if (Inside(root, center, half, rot, mode)) root.gameObject.SetActive(false);
            }
            return found.Count;
        }

        // True when every renderer corner of the root lies within the box's footprint plus the mode's margin.
        internal static bool Inside(Transform root, Vector3 center, Vector3 half, Quaternion rot, int mode)
        {
            Quaternion inv = Quaternion.Inverse(rot);
            float margin = Margin[mode];
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                Bounds b = r.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, covering all eight corners
                    // of the world-space bounds.
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 local = inv * (corner - center);
                    if (Mathf.Abs(local.x) > half.x + margin || Mathf.Abs(local.z) > half.z + margin) return false;
                }
            }
            return true;
        }
    }
}

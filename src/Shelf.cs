/*
 * Builds and runs one decorated display shelf. Create places the object, selects its layout
 * through ShelfFrame.Use, builds the body and optional item volumes, then calls Restyle. Restyle
 * discards the previous look and bakes a themed frame, decorations, effects and lamps under a
 * single "ESI Look" child, recording every generated object in _owned so DropLook and OnDestroy
 * can free them. Each frame, Update runs two throttled tasks: every 0.3 seconds it switches off
 * the lamps of items held inside the shelf's guard box, and every 0.1 seconds it pulses the
 * emission of two baked materials according to the theme's motion.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExtraShopItems
{
    struct RowDef
    {
        public SemiFunc.itemVolume Type;
        public float Bay;
        public bool Sideways;
        public RowDef(SemiFunc.itemVolume t, float bay, bool sideways = false) { Type = t; Bay = bay; Sideways = sideways; }
    }

    sealed class Column
    {
        public char Kind;
        public float Z0, Z1;
        public float[] Boards;
        public RowDef[] Rows;
    }

    sealed class FrameLayout
    {
        public string Code;
        public float HalfLength, Gable;
        public float HeaderH = ShelfFrame.DefaultHeader;
        public float Inner;
        public float[] Dividers;
        public readonly List<Column> Columns = new List<Column>();
        public readonly List<SpotDef> Spots = new List<SpotDef>();
        public readonly List<Bay> Bays = new List<Bay>();
    }

    /// <summary>
    /// Shelf.Layout is passed to ShelfFrame.Use before any ShelfFrame build call, because those
    /// calls take no layout argument.
    /// </summary>
    sealed class Shelf : MonoBehaviour
    {
        internal string SpotId;
        internal ShelfTheme Theme;
        internal FrameLayout Layout;

        /// <summary>
        /// Every texture, material, mesh and other object created for the current look; all of them
        /// are destroyed when the look is replaced or the shelf is destroyed.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Material slots filled by Baker.Bake; Blink drives slot 3 in phase with its light level
        /// and slot 4 against it.
        /// </summary>
        private readonly Material[] _mats = new Material[5];
        private GameObject _look;
        private Light[] _lamps;
        private Motion _motion;
        private float _glow;
        private float _nextGuard, _nextBlink, _phase;
        private int _variant;
        /// <summary>
        /// Items currently held in the guard box, mapped to the lamp objects found on them when
        /// first seen.
        /// </summary>
        private readonly Dictionary<ItemAttributes, GameObject[]> _dimmed = new Dictionary<ItemAttributes, GameObject[]>();
        /// <summary>
        /// Shared by every shelf; each GuardItemLamps call clears these before use, so no state
        /// carries over between shelves.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[256];
        private static readonly HashSet<ItemAttributes> Seen = new HashSet<ItemAttributes>();
        private static readonly List<ItemAttributes> Gone = new List<ItemAttributes>();
        private static int _itemLayers;
        private static int ItemLayers => _itemLayers != 0 ? _itemLayers
            : (_itemLayers = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge"));
        private const float GuardEvery = 0.3f, BlinkEvery = 0.1f;

        internal static Shelf Create(Transform parent, Vector3 position, Quaternion rotation, string spotId, string layout, ShelfLook look, bool withSpots, int variant)
        {
            GameObject go = new GameObject("ESI Shelf " + spotId);
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(position, rotation);
            go.transform.localScale = Vector3.one;
            Shelf s = go.AddComponent<Shelf>();
            s.SpotId = spotId;
            // Only the lowest bit of variant is kept, so _variant is always 0 or 1.
            s._variant = variant & 1;
            // The animation phase comes from the spot id's length: 5 characters give 1.85 % 1 =
            // 0.85.
            s._phase = (spotId.Length * 0.37f) % 1f;
            s.Layout = ShelfFrame.Layout(layout);
            ShelfFrame.Use(s.Layout);
            ShelfFrame.BuildBody(go.transform);
            if (withSpots) ShelfFrame.BuildVolumes(go.transform);
            s.Restyle(look);
            return s;
        }

        // Discards the generated look and bakes the given design on the existing body.
        internal void Restyle(ShelfLook look)
        {
            // This writes into the caller's look: shelf variant 0 sets look.Variant to 1, and
            // variant 1 sets it to 0.
            look.Variant = 1 - _variant;
            DropLook();
            // The layout is selected again because Restyle can run long after Create, and the
            // frame must be built from this shelf's layout.
            ShelfFrame.Use(Layout);
            Theme = look.Theme;
            Palette p = Themes.PaletteOf(look.Theme);
            Baker b = new Baker();
            ShelfFrame.BuildFrame(b, p, look);
            Themes.Decorate(b, look, SpotId);
            _look = new GameObject("ESI Look");
            _look.transform.SetParent(transform, false);
            b.Bake(_look.transform, look, _owned, _mats);
            // Globes and plain glass are handled by a single glass builder, while globes are also
            // passed to the snowfall builder.
            List<Vector4> glass = new List<Vector4>(b.Globes);
            glass.AddRange(b.Glass);
            SnowFx.MakeGlass(_look.transform, glass, _owned);
            SnowFx.Make(_look.transform, b.Snowfall, b.Globes, look, SpotId, _owned);
            LightsFx.Make(_look.transform, b.Lights, look, _owned);
            if (look.Animate)
            {
                SnowFx.MakeEmbers(_look.transform, b.Embers, look, SpotId, _owned);
                NoteFx.Make(_look.transform, b.Notes, look, SpotId, _owned);
            }
            if (b.ShopSnow) ShopSnow.Ensure(_look.transform, look, _owned);
            if (b.HasFloating)
            {
                // Floating pieces get their own child of the look so they can be animated apart.
                GameObject floatRoot = new GameObject("ESI Float");
                floatRoot.transform.SetParent(_look.transform, false);
                // A fresh material array is used, so floating pieces never land in _mats and are
                // not pulsed by Blink.
                b.Floating.Bake(floatRoot.transform, look, _owned, new Material[5]);
                if (look.Animate) FloatFx.Add(floatRoot, _phase * 6f);
            }
            _lamps = look.Lamps ? ShelfFrame.BuildLamps(_look.transform, p.Lamp) : null;
            // Motion is None unless the look animates and has some glow, so Update then never
            // calls Blink.
            _motion = (look.Animate && look.Glow > 0f) ? Themes.MotionOf(look.Theme) : Motion.None;
            _glow = look.Glow;
            if (look.Log) ShelfEnv.Log?.Invoke("[SHELF] " + SpotId + ": " + Themes.Title(look.Theme) + ", " + b.Pieces + " pieces");
        }

        // Destroys the look and every object it owns.
        private void DropLook()
        {
            foreach (UnityEngine.Object o in _owned) if (o != null) Destroy(o);
            _owned.Clear();
            // The material slots only reference objects already destroyed through _owned, so they
            // are just cleared.
            for (int i = 0; i < _mats.Length; i++) _mats[i] = null;
            if (_look != null) { Destroy(_look); _look = null; }
            _lamps = null;
        }

        private void Update()
        {
            long t = ShelfPerf.Begin();
            try { UpdateFx(); } finally { ShelfPerf.End(t); }
        }

        private void UpdateFx()
        {
            float now = Time.time;
            if (now >= _nextGuard) { _nextGuard = now + GuardEvery; GuardItemLamps(); }
            // The blink timer is checked only while a motion is active.
            if (_motion != Motion.None && now >= _nextBlink) { _nextBlink = now + BlinkEvery; Blink(now); }
        }

        /// <summary>
        /// Computes a light level, mostly between 0 and 1, for the motion. Twinkle ranges from 0.25
        /// to 1. Marquee saturates wherever |sin| exceeds 0.2, giving hard on and off phases. The
        /// neon slot follows the level, with a 0.12 floor for Marquee, while the dark slot does the
        /// opposite.
        /// </summary>
        private void Blink(float t)
        {
            float lit;
            switch (_motion)
            {
                case Motion.Twinkle: lit = 0.25f + 0.75f * (0.5f + 0.5f * Mathf.Sin((t + _phase) * 2.4f)); break;
                case Motion.Flicker: lit = 0.35f + 0.65f * Mathf.PerlinNoise((t + _phase) * 7f, 0.3f); break;
                case Motion.Marquee: lit = Mathf.Clamp01(0.5f + 2.5f * Mathf.Sin((t + _phase) * 5f)); break;
                default:             lit = 0.3f + 0.7f * Mathf.Abs(Mathf.Sin((t + _phase) * 1.7f)); break;
            }
            Material neon = _mats[3];
            if (neon != null) neon.SetColor(Materials.EmissionColor, Color.white * (_glow * (_motion == Motion.Marquee ? 0.12f + 0.88f * lit : lit)));
            Material dark = _mats[4];
            if (dark != null) dark.SetColor(Materials.EmissionColor, Color.white * (_glow * (0.12f + 0.88f * (1f - lit))));
            // Flicker also dims the lamps slightly.
            if (_motion == Motion.Flicker && _lamps != null)
            {
                // Lamp intensity stays between 1.15 × 0.85 ≈ 0.98 and 1.15.
                float intensity = ShelfFrame.LampIntensity * (0.85f + 0.15f * lit);
                for (int i = 0; i < _lamps.Length; i++) if (_lamps[i] != null) _lamps[i].intensity = intensity;
            }
        }

        // Lamps of items held in front of the shelf are switched off while they stay there,
        // and switched back on once the item leaves.
        private void GuardItemLamps()
        {
            Transform t = transform;
            // Fixed width and height; the depth matches the layout's inner half-length.
            Vector3 half = new Vector3(ShelfFrame.Back, 1.41f, Layout.Inner);
            Vector3 center = t.position + t.rotation * ShelfFrame.GuardCenter;
            int hits = Physics.OverlapBoxNonAlloc(center, half, Hits, t.rotation, ItemLayers);
            Seen.Clear();
            for (int i = 0; i < hits; i++)
            {
                Collider c = Hits[i];
                Hits[i] = null;
                if (c == null) continue;
                ItemAttributes it = c.GetComponentInParent<ItemAttributes>();
                // Seen keeps an item with several colliders from being handled twice in one pass.
                if (it == null || !Seen.Add(it)) continue;
                GameObject[] lamps;
                // Lamp objects are looked up once per item visit and reused until the item leaves.
                if (!_dimmed.TryGetValue(it, out lamps)) { lamps = LampsOf(it.transform); _dimmed[it] = lamps; }
                for (int k = 0; k < lamps.Length; k++) if (lamps[k] != null && lamps[k].activeSelf) lamps[k].SetActive(false);
            }
            // Every seen item is also in _dimmed, so equal counts mean no item has left and
            // nothing needs restoring.
            if (_dimmed.Count == Seen.Count) return;
            Gone.Clear();
            foreach (KeyValuePair<ItemAttributes, GameObject[]> kv in _dimmed)
                if (kv.Key == null || !Seen.Contains(kv.Key)) Gone.Add(kv.Key);
            foreach (ItemAttributes it in Gone)
            {
                GameObject[] lamps = _dimmed[it];
                // Every recorded lamp is reactivated before the entry is removed.
                for (int k = 0; k < lamps.Length; k++) if (lamps[k] != null) lamps[k].SetActive(true);
                _dimmed.Remove(it);
            }
        }

        // Every lamp object an item carries, found by name.
        private static GameObject[] LampsOf(Transform root)
        {
            List<GameObject> result = new List<GameObject>();
            // Inactive children are included, so lamps under a switched-off part are still found;
            // a lamp the item has switched off itself is left out, so it stays off when it leaves.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                if ((n == "Item Light" || n == "Light - Small Lamp" || n == "Light") && t.gameObject.activeSelf) result.Add(t.gameObject);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The lamps it switched off come back on and the look is freed before listeners are told
        /// the shelf is gone.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GameObject[] lamps in _dimmed.Values) foreach (GameObject l in lamps) if (l != null) l.SetActive(true);
            DropLook(); ShelfEnv.Removed?.Invoke(this);
        }
    }
}

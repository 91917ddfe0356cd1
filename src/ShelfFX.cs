/*
 * Builds and animates shelf decorations in Unity: bobbing items, a batched string of bulbs, and
 * the materials they draw with. LightsFx.Make bakes every bulb into one mesh and writes each
 * distinct colour into a 16x16 point-filtered sheet at four brightness levels. Animation then only
 * swaps each bulb's UVs to another cell. Both behaviours throttle themselves to a fixed rate and
 * skip work while their renderer is off screen. Materials picks Standard, else a shader captured
 * by Seed, else Legacy Diffuse, so Seed must run before the first material is made for its shader
 * to be used.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ExtraShopItems {

/// <summary>
/// Bobs an object up and down and sways it slightly forward and back, at most 30 times a second,
/// and only while the first renderer found on it or its children is visible.
/// </summary>
internal sealed class FloatFx : MonoBehaviour {
    private const float Every = 1f / 30f;
    private Renderer _renderer;
    private float _next, _phase;

    /// <summary>
    /// Phase offsets the sine time, so items given different phases move out of step.
    /// </summary>
    internal static void Add(GameObject go, float phase) {
        var f = go.AddComponent<FloatFx>();
        f._renderer = go.GetComponentInChildren<Renderer>();
        f._phase = phase;
    }

    private void Update() {
        long t0 = ShelfPerf.Begin();
        // End sits in finally, so the timing is closed even if the update throws.
        try { UpdateFx(); } finally { ShelfPerf.End(t0); }
    }

    private void UpdateFx() {
        float now = Time.time;
        if (now < _next) return;
        // The next slot is booked before the visibility test, so an off-screen object also checks
        // only 30 times a second.
        _next = now + Every;
        if (_renderer == null || !_renderer.isVisible) return;
        float t = now + _phase;
        // The whole local position is replaced, so x is always 0 and the object rests on its
        // parent's origin. y swings ±0.035 with a period of about 4.5 s, and z swings ±0.012 at
        // half that rate.
        transform.localPosition = new Vector3(0f, 0.035f * Mathf.Sin(t * 1.4f),
                                              0.012f * Mathf.Sin(t * 0.7f));
    }
}

/// <summary>
/// Animates a whole string of bulbs through one shared mesh: for each bulb it picks a brightness
/// level and a colour, and points that bulb's UVs at the matching sheet cell.
/// </summary>
internal sealed class LightsFx : MonoBehaviour {
    private const float Every = 1f / 12f;                 // twelve steps a second
    // Full brightness and then a few steps down.
    private static readonly float[] Levels = { 1f, 0.50f, 0.22f, 0.07f };

    private const float ChaseSteps = 9f;                  // default chase steps per second
    private const float BurstCycle = 5.2f;                // seconds per pop

    private LightDot[] _lights;
    private int[] _cell, _cell2;            // from cell 0, in units of 4, each the four levels
    /// <summary>
    /// Last value written per bulb, 0 to 7: the shade, plus 4 when the second colour is showing. A
    /// new array starts at zero, which matches the full-bright UVs Make writes, so unchanged bulbs
    /// are skipped from the first update.
    /// </summary>
    private byte[] _level;
    private int _perBulb;
    private Vector2[] _uv;
    private Mesh _mesh;
    private MeshRenderer _renderer;
    private float _next;

    private static Vector2 Uv(int cell) {
        // Centre of a texel in the 16x16 sheet, at column cell % 16 and row cell / 16; cell 21
        // gives (5.5/16, 1.5/16). Sampling the centre with point filtering keeps neighbouring
        // cells from bleeding in.
        return new Vector2((cell % 16 + 0.5f) / 16f, (cell / 16 + 0.5f) / 16f);
    }

    internal static void Make(Transform parent, List<LightDot> lights, ShelfLook look,
                              List<Object> owned) {
        if (lights == null || lights.Count == 0) return;
        // At most 1100 bulbs are built; further LightDots are ignored by both the mesh and the
        // animation.
        int n = Mathf.Min(lights.Count, 1100);
        var bulb = MeshKit.Bulb;
        var colours = new List<Color32>();
        var cells = new int[n]; var cells2 = new int[n];
        for (int i = 0; i < n; i++) {
            cells[i] = ColourCell(colours, lights[i].Color);
            // A fully transparent Color2 means no second colour, so the bulb reuses its first
            // cell.
            cells2[i] = lights[i].Color2.a > 0 ? ColourCell(colours, lights[i].Color2) : cells[i];
        }
        // Each colour takes four cells, one per brightness level.
        var pix = new Color32[16 * 16];
        for (int c = 0; c < colours.Count; c++)
            for (int l = 0; l < 4; l++) {
                var cv = colours[c]; float k = Levels[l];
                // Level l scales RGB by Levels[l], so a colour of (200,100,40) at level 1 becomes
                // (100,50,20). Alpha is always full.
                pix[c * 4 + l] = new Color32((byte)(cv.r * k), (byte)(cv.g * k), (byte)(cv.b * k), 255);
            }
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
        // Applies with no mipmaps and drops the CPU copy, since the sheet is never edited again.
        tex.hideFlags = HideFlags.DontSave; tex.SetPixels32(pix); tex.Apply(false, true);
        // Every created asset goes into owned; nothing here destroys them.
        owned.Add(tex);

        int per = bulb.V.Length;
        var v = new Vector3[n * per]; var nr = new Vector3[n * per];
        var uv = new Vector2[n * per]; var tris = new int[n * bulb.T.Length];
        for (int i = 0; i < n; i++) {
            var d = lights[i];
            // The cell chosen now is the full-bright one. The flicker rewrites it.
            Vector2 u = Uv(cells[i]);
            for (int k = 0; k < per; k++) {
                var p = bulb.V[k];
                // Template vertices are scaled by Size, with Stretch lengthening only y when it is
                // above zero, and then moved to the bulb's position.
                v[i * per + k] = d.Pos + new Vector3(p.x * d.Size,
                    p.y * d.Size * (d.Stretch > 0 ? d.Stretch : 1f), p.z * d.Size);
                nr[i * per + k] = bulb.N[k];
                uv[i * per + k] = u;
            }
            // Triangle indices are shifted by the bulb's first vertex, so each copy points at its
            // own vertices.
            for (int k = 0; k < bulb.T.Length; k++) tris[i * bulb.T.Length + k] = i * per + bulb.T[k];
        }
        var mesh = new Mesh { name = "ESI Lights", hideFlags = HideFlags.DontSave };
        // Marked dynamic because the UV channel is rewritten during play.
        mesh.MarkDynamic();
        mesh.vertices = v; mesh.normals = nr; mesh.uv = uv; mesh.triangles = tris;
        mesh.RecalculateBounds();
        owned.Add(mesh);

        var go = new GameObject("ESI Lights");
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        var mat = Materials.Make(tex, Layer.Glow, look); owned.Add(mat); mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        mr.lightProbeUsage = LightProbeUsage.Off; mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        var fx = go.AddComponent<LightsFx>();
        // _uv is the same array handed to the mesh, so the update edits it in place and uploads it
        // again.
        fx._lights = lights.GetRange(0, n).ToArray(); fx._cell = cells; fx._cell2 = cells2;
        fx._level = new byte[n]; fx._perBulb = per; fx._uv = uv; fx._mesh = mesh; fx._renderer = mr;
        fx.enabled = look.Animate && look.Glow > 0f;      // static, it costs nothing at all
    }

    /// <summary>
    /// Returns the first cell of a colour, reusing an earlier entry when the RGB matches; alpha is
    /// ignored. A 65th distinct colour and any beyond it fall back to cell 0, the first colour
    /// added.
    /// </summary>
    private static int ColourCell(List<Color32> colours, Color colour) {
        var c = (Color32)colour;
        for (int i = 0; i < colours.Count; i++)
            if (colours[i].r == c.r && colours[i].g == c.g && colours[i].b == c.b) return i * 4;
        if (colours.Count >= 64) return 0;        // the atlas is 16x16
        colours.Add(c); return (colours.Count - 1) * 4;
    }

    private void Update() {
        long t0 = ShelfPerf.Begin();
        // End sits in finally, so the timing is closed even if the update throws.
        try { UpdateFx(); } finally { ShelfPerf.End(t0); }
    }

    private void UpdateFx() {
        float now = Time.time;
        if (now < _next) return;
        _next = now + Every;
        // Off screen, bulbs keep whatever cells they last had.
        if (_renderer == null || !_renderer.isVisible) return;
        bool dirty = false;
        for (int i = 0; i < _lights.Length; i++) {
            bool second;
            int shade = Level(ref _lights[i], now, out second);
            // One write covers brightness and the palette, so a burst can blink while it fades.
            int want = shade + (second ? 4 : 0);
            // Unchanged bulbs are skipped, and the mesh is uploaded only when at least one bulb
            // changed.
            if (want == _level[i]) continue;
            _level[i] = (byte)want;
            Vector2 u = Uv((second ? _cell2[i] : _cell[i]) + shade);
            int baseV = i * _perBulb;
            for (int k = 0; k < _perBulb; k++) _uv[baseV + k] = u;
            dirty = true;
        }
        if (dirty) _mesh.SetUVs(0, _uv);
    }

    // Brightness level 0 (full) to 3 (dimmest) for one bulb at time t.
    private static int Level(ref LightDot d, float t, out bool second) {
        // Only Burst sets second; every other mode keeps the first colour.
        second = false;
        switch (d.Mode) {
            case Blinky.Chase: {
                // For Index 4 at t = 1 with no Speed, step is 9 and ((4 - 9) % 3 + 3) % 3 = 1,
                // giving level 2. The double modulo keeps slot in 0..2 when Index - step is
                // negative, and the bright spot moves one bulb per step.
                int step = (int)(t * (d.Speed > 0f ? d.Speed : ChaseSteps));
                int slot = ((d.Index - step) % 3 + 3) % 3;
                if (slot == 0) return 0;
                if (slot == 1) return 2;
                return 3;
            }
            case Blinky.Burst: {
                float bt = t + d.Phase;
                // Floor keeps the cycle count right for negative times. Each 5.2 s cycle flips
                // second, so bursts alternate between the two colours.
                float cycles = Mathf.Floor(bt / BurstCycle);
                float p = bt - cycles * BurstCycle;
                second = ((int)cycles & 1) == 1;
                // For the first 0.6 s only bulb 0 lights: level 1 at first, then full from 0.4 s.
                if (p < 0.6f) {
                    if (d.Index != 0) return 3;
                    return p < 0.4f ? 1 : 0;
                }
                if (p < 1.9f) {
                    // The front crosses 4.5 bulbs in 1.3 s. At p = 1.25 it has reached 2.25, so
                    // bulb 1 is 1.25 behind it and shows level 1. Bulbs the front has not reached
                    // stay at 3.
                    float front = (p - 0.6f) / 1.3f * 4.5f - d.Index;
                    if (front < 0f) return 3;
                    if (front < 1f) return 0;
                    if (front < 2.2f) return 1;
                    return 2;
                }
                // Afterwards every bulb fades to 2, then to 3, and stays dark until the cycle
                // ends.
                if (p < 2.9f) return p < 2.4f ? 2 : 3;
                return 3;
            }
            case Blinky.Twinkle: {
                // The operators bind left to right, so this is 1.6 + ((Phase * 7.13) % 1) * 2.4,
                // which for a non-negative Phase is a rate from 1.6 to just under 4.
                float rate = 1.6f + d.Phase * 7.13f % 1f * 2.4f;
                float s = 0.5f + 0.5f * Mathf.Sin(t * rate + d.Phase * 6.283f);
                if (s > 0.8f) return 0;
                if (s > 0.5f) return 1;
                if (s > 0.25f) return 2;
                return 3;
            }
            case Blinky.Flame: {
                // f stays between 0.1 and 1.0, so a flame bulb never reaches level 3.
                float f = 0.55f + 0.25f * Mathf.Sin(t * 11f + d.Phase * 40f)
                                + 0.2f * Mathf.Sin(t * 17.3f + d.Phase * 13f);
                if (f > 0.7f) return 0;
                if (f > 0.45f) return 1;
                return 2;
            }
            case Blinky.Wave: {
                // As t grows, bands of brightness travel toward bulbs with larger Phase. Like
                // Flame, Wave never goes below level 2.
                float w = Mathf.Cos((d.Phase - t * 1.3f) * 2.2f);
                if (w > 0.85f) return 0;
                if (w > 0.2f) return 1;
                return 2;
            }
            default:
                // Unknown modes stay at full brightness.
                return 0;
        }
    }
}

/// <summary>
/// Builds the add-on's materials on whichever shader is available, setting each property only where
/// that shader has it.
/// </summary>
internal static class Materials {
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int GlossId = Shader.PropertyToID("_Glossiness");
    private static readonly int MetalId = Shader.PropertyToID("_Metallic");
    private static readonly int EmitColorId = Shader.PropertyToID("_EmissionColor");
    private static readonly int EmitMapId = Shader.PropertyToID("_EmissionMap");

    private static Shader _shader;
    private static Shader _fallback;     // taken from an existing renderer if Standard is missing

    internal static int EmissionColor => EmitColorId;

    internal static void Seed(Transform anchor) {
        // Captures only once; after a fallback is found, later calls do nothing. A shader
        // qualifies only if its material has _MainTex, because the sheet is set as the main
        // texture.
        if (_fallback != null || anchor == null) return;
        var r = anchor.GetComponentInChildren<Renderer>(true);
        if (r != null && r.sharedMaterial != null && r.sharedMaterial.HasProperty("_MainTex"))
            _fallback = r.sharedMaterial.shader;
    }

    private static Shader Pick() {
        // Shader.Find runs again on every call for as long as Standard stays missing.
        if (_shader == null) _shader = Shader.Find("Standard");
        return _shader != null ? _shader : _fallback;
    }

    internal static Material Make(Texture2D palette, Layer layer, ShelfLook look) {
        var sh = Pick();
        // With neither Standard nor a seeded shader, Legacy Diffuse is the last resort.
        var m = sh != null ? new Material(sh) : new Material(Shader.Find("Legacy Shaders/Diffuse"));
        m.hideFlags = HideFlags.DontSave; m.name = "ESI " + layer;
        m.mainTexture = palette;

        // White, so the palette colours come through untinted.
        if (m.HasProperty(ColorId)) m.SetColor(ColorId, Color.white);
        switch (layer) {
            case Layer.Solid:
                Set(m, GlossId, 0.18f); Set(m, MetalId, 0f);
                break;
            case Layer.Shiny:
                Set(m, GlossId, 0.82f); Set(m, MetalId, 0.85f);
                break;
            // Any layer other than Solid and Shiny, Glow included, takes this branch.
            default:
                Set(m, GlossId, 0.35f); Set(m, MetalId, 0f);
                if (m.HasProperty(EmitColorId) && look.Glow > 0f) {
                    m.EnableKeyword("_EMISSION");
                    // GI flags of None keep the emission on the surface only, out of global
                    // illumination.
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                    // Using the sheet as the emission map makes each bulb glow in its own colour,
                    // with dimmer cells glowing less. Glow scales it, so Glow 2 doubles it.
                    if (m.HasProperty(EmitMapId)) m.SetTexture(EmitMapId, palette);
                    m.SetColor(EmitColorId, Color.white * look.Glow);
                }
                break;
        }
        return m;
    }

    internal static Material Snow(ShelfLook look) {
        var sh = Pick();
        var m = new Material(sh != null ? sh : Shader.Find("Legacy Shaders/Diffuse"));
        m.hideFlags = HideFlags.DontSave; m.name = "ESI Snow";
        if (m.HasProperty(ColorId)) m.SetColor(ColorId, new Color(0.96f, 0.97f, 1f));
        Set(m, GlossId, 0.4f); Set(m, MetalId, 0f);
        if (m.HasProperty(EmitColorId) && look.Glow > 0f) {
            m.EnableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            // Glow 1 gives half strength, and the factor is capped at 1 from Glow 2 upward.
            m.SetColor(EmitColorId,
                       new Color(0.55f, 0.60f, 0.68f) * Mathf.Min(1f, look.Glow * 0.5f));
        }
        return m;
    }

    internal static Material Ember(ShelfLook look) {
        var sh = Pick();
        var m = new Material(sh != null ? sh : Shader.Find("Legacy Shaders/Diffuse"));
        m.hideFlags = HideFlags.DontSave; m.name = "ESI Embers";
        if (m.HasProperty(ColorId)) m.SetColor(ColorId, new Color(1f, 0.55f, 0.12f));
        Set(m, GlossId, 0.2f);
        if (m.HasProperty(EmitColorId) && look.Glow > 0f) {
            m.EnableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            // Capped at 1.6 times the base orange.
            m.SetColor(EmitColorId,
                       new Color(1f, 0.45f, 0.08f) * Mathf.Min(1.6f, look.Glow));
        }
        return m;
    }

    internal static Material Glass() {
        var sh = Pick();
        var m = new Material(sh != null ? sh : Shader.Find("Legacy Shaders/Diffuse"));
        m.hideFlags = HideFlags.DontSave; m.name = "ESI Glass";
        if (m.HasProperty(ColorId)) m.SetColor(ColorId, new Color(0.86f, 0.95f, 1f, 0.16f));
        Set(m, GlossId, 0.96f); Set(m, MetalId, 0.1f);
        // Only a shader with _Mode gets Standard's Fade setup; on any other shader the glass stays
        // opaque with its tint.
        if (m.HasProperty("_Mode")) {
            m.SetFloat("_Mode", 2f);          // Standard's "Fade"
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            // With depth writes off, the glass does not hide what is drawn after it.
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000;             // transparent: drawn after the opaque shelves behind it
        }
        return m;
    }

    /// <summary>
    /// Silently skips properties the chosen shader lacks.
    /// </summary>
    private static void Set(Material m, int id, float v) { if (m.HasProperty(id)) m.SetFloat(id, v); }
}
}

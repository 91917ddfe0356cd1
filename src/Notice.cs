/*
 * Shows one self-removing banner at the top centre of the screen. Show creates a hidden GameObject
 * that survives scene loads and sets an expiry in unscaled time. OnGUI draws the text as a
 * clickable box until that time passes or the box is clicked, and OnDestroy frees the background
 * texture.
 */
using UnityEngine;

namespace ExtraShopItems
{
    // One message shown on top of the game for a while. It always belongs to the game, never to a level,
    // and it survives a scene change.
    internal sealed class Notice : MonoBehaviour
    {
        private string _text;
        private float _until;
        private GUIStyle _style;
        private Texture2D _bg;

        internal static void Show(string text, float seconds = 20f)
        {
            GameObject go = new GameObject("ESI Notice");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            Notice n = go.AddComponent<Notice>();
            n._text = text;
            // Unscaled time keeps the countdown running while the game is paused or slowed; each
            // call makes a new banner, so several can overlap at the same spot.
            n._until = Time.unscaledTime + seconds;
        }

        private void OnGUI()
        {
            if (Time.unscaledTime > _until)
            {
                Destroy(gameObject);
                return;
            }
            // The style and its 1x1 background are built on the first OnGUI call, because GUI.skin
            // can only be used inside OnGUI.
            if (_style == null)
            {
                _bg = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                _bg.SetPixel(0, 0, new Color(0.08f, 0.04f, 0.02f, 0.92f));
                _bg.Apply();
                _style = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 16,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter,
                    padding = new RectOffset(18, 18, 12, 12)
                };
                _style.normal.background = _bg;
                _style.normal.textColor = new Color(1f, 0.78f, 0.35f);
            }
            // Width is at most 760 and leaves 20 pixels free on each side of a narrow screen; the
            // height comes from the wrapped text at that width.
            float w = Mathf.Min(760f, Screen.width - 40f);
            GUIContent content = new GUIContent("EXTRA SHOP ITEMS\n" + _text + "\n(click to close)");
            float h = _style.CalcHeight(content, w);
            if (GUI.Button(new Rect((Screen.width - w) * 0.5f, 24f, w, h), content, _style))
                Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (_bg != null) Destroy(_bg);
        }
    }
}

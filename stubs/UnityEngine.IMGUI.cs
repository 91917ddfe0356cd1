/*
 * Stands in for the engine's immediate-mode GUI (IMGUI, namespace UnityEngine): GUI, GUILayout,
 * GUILayoutUtility, GUILayoutOption, GUIStyle, GUIStyleState, GUISkin, GUIContent, GUIUtility, Event and
 * the enums EventType, FocusType, ScaleMode, TextAnchor, TextClipping, FontStyle, plus Font.
 * Nothing is rendered. Controls compute their rects and answer the mouse and the keyboard, and what
 * labels, buttons, fields, styles, windows and textures draw during the last Repaint is recorded, in
 * screen pixels (y down), as this project's screen.
 * GuiLoop is the entry point for the frame driver and the host: BeginFrame and Run feed the queued input
 * through OnGUI, and PressKey / Mouse* / Click / Type / Wheel queue that input. Screen, Find and Dump
 * read what was drawn.
 * Layout is simple and deterministic. Rects stack down a vertical group and across a horizontal one,
 * and widths are known from the top down. A horizontal group's FlexibleSpace shares the room that
 * the group's last Layout pass left free.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12
    }

    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    /// <summary>A font: the stand-ins only ever use the default one (null), so it carries nothing.</summary>
    public sealed class Font { }

    public class GUIContent
    {
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
        public string text { get; set; }
        public static GUIContent none { get; } = new GUIContent("");
    }

    /// <summary>One layout option (Width, Height or ExpandWidth).</summary>
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    /// <summary>
    /// Text metrics are made up but fixed. A character is fontSize × 0.55 wide, a line is
    /// ceil(fontSize × 1.25) high, and fontSize 0 means 13. Padding is added around the text.
    /// </summary>
    public class GUIStyle
    {
        private static GUIStyle _none;

        public GUIStyle()
        {
            normal = new GUIStyleState(); hover = new GUIStyleState(); active = new GUIStyleState();
            focused = new GUIStyleState(); onNormal = new GUIStyleState(); onFocused = new GUIStyleState();
            padding = new RectOffset(0, 0, 0, 0); margin = new RectOffset(0, 0, 0, 0); border = new RectOffset(0, 0, 0, 0);
            richText = true;
        }

        public GUIStyle(GUIStyle other) : this()
        {
            if (other == null) return;
            normal = CopyOf(other.normal); hover = CopyOf(other.hover); active = CopyOf(other.active);
            focused = CopyOf(other.focused); onNormal = CopyOf(other.onNormal); onFocused = CopyOf(other.onFocused);
            padding = CopyOf(other.padding); margin = CopyOf(other.margin); border = CopyOf(other.border);
            alignment = other.alignment; clipping = other.clipping; font = other.font; fontSize = other.fontSize;
            fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap;
            scrollbarWidth = other.scrollbarWidth; name = other.name;
        }

        public GUIStyleState normal { get; set; }
        public GUIStyleState hover { get; set; }
        public GUIStyleState active { get; set; }
        public GUIStyleState focused { get; set; }
        public GUIStyleState onNormal { get; set; }
        public GUIStyleState onFocused { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset margin { get; set; }
        public RectOffset border { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        /// <summary>Width a vertical scroll bar of this style takes (0: none).</summary>
        internal float scrollbarWidth;
        internal string name = "";

        public static GUIStyle none => _none ??= new GUIStyle { name = "none" };

        private static GUIStyleState CopyOf(GUIStyleState s) => s == null ? new GUIStyleState() : s.Copy();
        private static RectOffset CopyOf(RectOffset o) => o == null ? new RectOffset(0, 0, 0, 0) : new RectOffset(o.left, o.right, o.top, o.bottom);

        internal float EffectiveSize => fontSize > 0 ? fontSize : 13f;
        internal float CharWidth => EffectiveSize * 0.55f;
        internal float LineHeight => MathF.Ceiling(EffectiveSize * 1.25f);
        private float PadH => padding == null ? 0 : padding.left + padding.right;
        private float PadV => padding == null ? 0 : padding.top + padding.bottom;

        /// <summary>Longest line × character width, lines × line height, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string t = content?.text ?? "";
            string[] lines = t.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * CharWidth + PadH, lines.Length * LineHeight + PadV);
        }

        /// <summary>With wordWrap, lines are wrapped greedily at spaces to fit width minus padding.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            return WrappedLines(content?.text ?? "", width - PadH) * LineHeight + PadV;
        }

        internal int WrappedLines(string text, float width)
        {
            int max = Math.Max(1, (int)MathF.Floor(width / CharWidth + 1e-4f));
            int lines = 0;
            foreach (string para in text.Split('\n'))
            {
                int n = 1, len = 0;
                foreach (string word in para.Split(' '))
                {
                    int wl = word.Length;
                    if (len > 0 && len + 1 + wl <= max) { len += 1 + wl; continue; }
                    if (len > 0) { n++; len = 0; }
                    while (wl > max) { n++; wl -= max; }
                    len = wl;
                }
                lines += n;
            }
            return lines;
        }

        /// <summary>Records what the style draws (its background and the content's text); Repaint only.</summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (!GuiState.IsRepaint) return;
            GUIStyleState s = StateFor(isHover, isActive, on, hasKeyboardFocus);
            string text = content?.text ?? "";
            Texture2D bg = s.background ?? normal.background;
            if (bg == null && text.Length == 0) return;
            GuiState.Record("draw", position, text, text.Length > 0 ? GuiState.Tint(s.textColor) : GUI.color, bg);
        }

        internal GUIStyleState StateFor(bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (hasKeyboardFocus) return on ? onFocused : focused;
            if (isActive) return active;
            if (isHover) return hover;
            return on ? onNormal : normal;
        }
    }

    /// <summary>The default look. Every style is made when the skin is made, and GUI.skin makes that skin on first use.</summary>
    public sealed class GUISkin
    {
        public GUISkin()
        {
            var light = new Color(0.9f, 0.9f, 0.9f, 1f);
            box = Make("box", light, TextAnchor.UpperCenter, 4, 4, 4, 4, 4, 4, 4, 4);
            label = Make("label", light, TextAnchor.UpperLeft, 2, 2, 1, 2, 4, 4, 2, 2);
            label.wordWrap = true;
            button = Make("button", light, TextAnchor.MiddleCenter, 6, 6, 3, 3, 4, 4, 3, 3);
            textField = Make("textfield", light, TextAnchor.UpperLeft, 3, 3, 3, 3, 4, 4, 2, 2);
            textField.clipping = TextClipping.Clip;
            window = Make("window", light, TextAnchor.UpperCenter, 8, 8, 20, 8, 0, 0, 0, 0);
            window.border = new RectOffset(8, 8, 18, 8);
            horizontalSlider = Make("horizontalslider", light, TextAnchor.UpperLeft, 3, 3, 0, 0, 4, 4, 4, 4);
            horizontalSliderThumb = Make("horizontalsliderthumb", light, TextAnchor.UpperLeft, 7, 7, 0, 0, 0, 0, 0, 0);
            horizontalScrollbar = Make("horizontalscrollbar", light, TextAnchor.UpperLeft, 0, 0, 0, 0, 4, 4, 1, 4);
            verticalScrollbar = Make("verticalscrollbar", light, TextAnchor.UpperLeft, 0, 0, 0, 0, 1, 4, 4, 4);
            verticalScrollbar.scrollbarWidth = 15f;
            scrollView = Make("scrollview", light, TextAnchor.UpperLeft, 0, 0, 0, 0, 0, 0, 0, 0);
        }

        private static GUIStyle Make(string name, Color text, TextAnchor a, int pl, int pr, int pt, int pb, int ml, int mr, int mt, int mb)
        {
            var s = new GUIStyle { name = name, alignment = a, padding = new RectOffset(pl, pr, pt, pb), margin = new RectOffset(ml, mr, mt, mb) };
            s.normal.textColor = text; s.hover.textColor = text; s.active.textColor = text;
            s.focused.textColor = text; s.onNormal.textColor = text; s.onFocused.textColor = text;
            return s;
        }

        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle scrollView { get; set; }
    }

    /// <summary>
    /// The event being processed. mousePosition is in the current GUI space: the screen mouse mapped
    /// through the inverse of GUI.matrix, minus the offsets of the enclosing windows, areas and scroll views.
    /// </summary>
    public sealed class Event
    {
        private EventType _raw;

        public Event() { }
        internal Event(EventType t) { type = t; _raw = t; }

        public static Event current { get; set; }

        public EventType type { get; set; }
        /// <summary>The type the event had when it was sent, even after Use().</summary>
        public EventType rawType => _raw;
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        /// <summary>Scroll amount of a ScrollWheel event, in lines (y &gt; 0 scrolls down).</summary>
        public Vector2 delta { get; set; }

        /// <summary>Where the mouse is on the screen (pixels, y down); mousePosition is made from it.</summary>
        internal Vector2 screenMouse;

        /// <summary>
        /// Layout, Repaint and Used pass unchanged. A mouse event is Ignore for every control but the
        /// hot one while a control is hot. A key event is Ignore for every control but the focused one
        /// while a control has keyboard focus.
        /// </summary>
        public EventType GetTypeForControl(int controlID)
        {
            switch (type)
            {
                case EventType.MouseDown:
                case EventType.MouseUp:
                case EventType.MouseMove:
                case EventType.MouseDrag:
                case EventType.ScrollWheel:
                    return GUIUtility.hotControl == 0 || GUIUtility.hotControl == controlID ? type : EventType.Ignore;
                case EventType.KeyDown:
                case EventType.KeyUp:
                    return GUIUtility.keyboardControl == 0 || GUIUtility.keyboardControl == controlID ? type : EventType.Ignore;
                default:
                    return type;
            }
        }

        /// <summary>Marks the event used (type Used); Layout and Repaint events cannot be used.</summary>
        public void Use()
        {
            if (type == EventType.Layout || type == EventType.Repaint) return;
            type = EventType.Used;
        }
    }

    public static class GUIUtility
    {
        /// <summary>The control that holds the mouse (0: none).</summary>
        public static int hotControl { get; set; }
        /// <summary>The control with keyboard focus (0: none).</summary>
        public static int keyboardControl { get; set; }
        /// <summary>Ids count up from each OnGUI's own base in call order, so they match from pass to pass.</summary>
        public static int GetControlID(FocusType focus) => GuiState.NextId();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color { get => GuiState.Color; set => GuiState.Color = value; }
        public static bool enabled { get => GuiState.Enabled; set => GuiState.Enabled = value; }
        public static Matrix4x4 matrix { get => GuiState.Matrix; set => GuiState.SetMatrix(value); }
        public static GUISkin skin { get => GuiState.Skin ??= GuiState.DefaultSkin; set => GuiState.Skin = value; }

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (!GuiState.IsRepaint) return;
            style ??= skin.label;
            string text = content?.text ?? "";
            if (text.Length == 0 && style.normal.background == null) return;
            GuiState.Record("label", position, text, GuiState.Tint(style.normal.textColor), style.normal.background);
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>True on the MouseUp that ends a press begun on it (MouseDown inside while enabled), still inside.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            if (e == null) return false;
            style ??= skin.button;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && GuiState.Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return enabled && GuiState.Hit(position);
                    }
                    break;
                case EventType.Repaint:
                    {
                        bool hover = enabled && GuiState.Hit(position);
                        GUIStyleState s = style.StateFor(hover, GUIUtility.hotControl == id, false, false);
                        string text = content?.text ?? "";
                        GuiState.Record("button", position, text, text.Length > 0 ? GuiState.Tint(s.textColor) : color, s.background ?? style.normal.background);
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// A one-line field. A click on it gives it keyboard focus. With focus it takes typed
        /// characters (up to maxLength) and Backspace. Focus given by GUI.FocusControl selects all, so
        /// the first character replaces the text.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            text ??= "";
            Event e = Event.current;
            if (e == null) return text;
            style ??= skin.textField;
            bool focus = GUIUtility.keyboardControl == id;
            if (focus && GuiState.FieldFocus != id) { GuiState.FieldFocus = id; GuiState.FieldSelectAll = true; }
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && GuiState.Hit(position))
                    {
                        GUIUtility.keyboardControl = id;
                        GUIUtility.hotControl = id;
                        GuiState.FieldFocus = id;
                        GuiState.FieldSelectAll = false;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!focus || !enabled) break;
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        text = GuiState.FieldSelectAll || text.Length == 0 ? "" : text.Substring(0, text.Length - 1);
                        GuiState.FieldSelectAll = false;
                        e.Use();
                    }
                    else if (e.keyCode == KeyCode.Delete)
                    {
                        if (GuiState.FieldSelectAll) text = "";
                        GuiState.FieldSelectAll = false;
                        e.Use();
                    }
                    else if (e.character >= ' ' && e.character != (char)127)
                    {
                        if (GuiState.FieldSelectAll) text = "";
                        GuiState.FieldSelectAll = false;
                        if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                        e.Use();
                    }
                    else if (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow || e.keyCode == KeyCode.Home || e.keyCode == KeyCode.End)
                    {
                        GuiState.FieldSelectAll = false;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    {
                        bool hover = enabled && GuiState.Hit(position);
                        GUIStyleState s = style.StateFor(hover, GUIUtility.hotControl == id, false, focus);
                        GuiState.Record("field", position, text, GuiState.Tint(s.textColor), s.background ?? style.normal.background);
                    }
                    break;
            }
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (!GuiState.IsRepaint || image is null) return;
            if (scaleMode == ScaleMode.ScaleToFit && image.width > 0 && image.height > 0 && position.width > 0 && position.height > 0)
            {
                float ta = (float)image.width / image.height, ra = position.width / position.height;
                if (ta > ra) { float h = position.width / ta; position = new Rect(position.x, position.y + (position.height - h) / 2f, position.width, h); }
                else { float w = position.height * ta; position = new Rect(position.x + (position.width - w) / 2f, position.y, w, position.height); }
            }
            GuiState.Record("image", position, "", color, image);
        }

        /// <summary>Names the next control that takes an id (GUI.TextField, GUI.Button ...).</summary>
        public static void SetNextControlName(string name) => GuiState.NextName = name;

        /// <summary>Gives keyboard focus to the named control; null or "" clears focus.</summary>
        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; return; }
            if (GuiState.Names.TryGetValue(name, out int id) || GuiState.PrevNames.TryGetValue(name, out id))
                GUIUtility.keyboardControl = id;
            else GuiState.PendingFocus = name;
        }

        public static string GetNameOfFocusedControl()
        {
            int kc = GUIUtility.keyboardControl;
            if (kc == 0) return "";
            foreach (var kv in GuiState.Names) if (kv.Value == kc) return kv.Key;
            foreach (var kv in GuiState.PrevNames) if (kv.Value == kc) return kv.Key;
            return "";
        }

        /// <summary>
        /// Runs func at once, with the window's top-left as the origin and its rect as the clip. The
        /// window takes a MouseDown inside it that nothing in it used. The rect returned includes any
        /// move made by DragWindow.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            if (e == null) return clientRect;
            style ??= skin.window;
            if (GuiState.IsRepaint)
                GuiState.Record("window", clientRect, content?.text ?? "", color, style.normal.background);

            var win = new GuiState.WindowCtx { Id = id, Rect = clientRect, Matrix = GuiState.Matrix, Inverse = GuiState.Inverse, Parent = GuiState.CurClip };
            GuiState.WindowCtx outer = GuiState.Window;
            Matrix4x4 m = GuiState.Matrix;
            Color c = GuiState.Color;
            bool en = GuiState.Enabled;
            GuiState.BeginWindow(clientRect, style);
            GuiState.Window = win;
            try { func?.Invoke(id); }
            finally
            {
                GuiState.Window = outer;
                GuiState.Color = c;
                GuiState.Enabled = en;
                GuiState.SetMatrix(m);
                GuiState.EndKind(GuiState.ScopeKind.Window);
            }
            if (e.type == EventType.MouseDown && GuiState.InWindow(win, e.screenMouse)) e.Use();
            return win.Moved ?? clientRect;
        }

        /// <summary>A press inside position (window coordinates) and a drag move the current window.</summary>
        public static void DragWindow(Rect position)
        {
            GuiState.WindowCtx w = GuiState.Window;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            if (w == null || e == null) return;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && GuiState.Hit(position))
                    {
                        GUIUtility.hotControl = id;
                        GuiState.WindowDrags[w.Id] = new GuiState.DragState { StartMouse = w.ToParent(e.screenMouse), StartPos = new Vector2(w.Rect.x, w.Rect.y) };
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id && GuiState.WindowDrags.TryGetValue(w.Id, out GuiState.DragState d))
                    {
                        Vector2 p = w.ToParent(e.screenMouse);
                        w.Moved = new Rect(d.StartPos.x + p.x - d.StartMouse.x, d.StartPos.y + p.y - d.StartMouse.y, w.Rect.width, w.Rect.height);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; GuiState.WindowDrags.Remove(w.Id); e.Use(); }
                    break;
            }
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        /// <summary>A label that takes the group's width (unless sized) and, when wrapped, the height of its lines.</summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            Rect r = GUILayoutUtility.GetRect(content, style, options);
            GUI.Label(r, content, style);
        }

        public static void Space(float pixels) => GuiState.Space(pixels);
        public static void FlexibleSpace() => GuiState.Flexible();

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GuiState.BeginGroup(false, style, options);
        public static void EndVertical() => GuiState.EndKind(GuiState.ScopeKind.Vertical);
        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiState.BeginGroup(true, GUIStyle.none, options);
        public static void EndHorizontal() => GuiState.EndKind(GuiState.ScopeKind.Horizontal);

        /// <summary>A layout root at screenRect, which also offsets and clips what is inside.</summary>
        public static void BeginArea(Rect screenRect) => GuiState.BeginArea(screenRect);
        public static void EndArea() => GuiState.EndKind(GuiState.ScopeKind.Area);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
            => GuiState.BeginScroll(scrollPosition, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, options);

        /// <summary>
        /// The view takes the group's width and the rest of a fixed-height group (or Height). Its
        /// content is offset by the scroll position, which is clamped to the content's height. The
        /// view clips its content. A vertical bar takes room only when the content is taller and the
        /// bar's style is not GUIStyle.none.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
            => GuiState.BeginScroll(scrollPosition, horizontalScrollbar, verticalScrollbar, options);

        public static void EndScrollView() => GuiState.EndKind(GuiState.ScopeKind.Scroll);
    }

    public static class GUILayoutUtility
    {
        /// <summary>The rect of the last control or group laid out in the current space.</summary>
        public static Rect GetLastRect() => GuiState.LastRect;

        /// <summary>A rect of the given size. Width / Height / ExpandWidth(true) options take precedence.</summary>
        public static Rect GetRect(float width, float height) => GuiState.Leaf(width, height, false, null, GUIStyle.none, null);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GuiState.Leaf(width, height, false, null, GUIStyle.none, options);

        /// <summary>A rect for content in style: the group's width (unless sized), height from the text.</summary>
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GuiState.Leaf(0, 0, true, content ?? GUIContent.none, style ?? GUIStyle.none, options);
    }

    /// <summary>
    /// Entry points of the frame driver (BeginFrame, Run) and of the host (input, screen record).
    /// Input queued by the host is delivered in the next frame: BeginFrame takes it, and Run sends it
    /// through the OnGUI handlers.
    /// </summary>
    public static class GuiLoop
    {
        /// <summary>One thing drawn during the last Repaint: its screen rect (pixels, y down) after clipping.</summary>
        public sealed class Drawn
        {
            /// <summary>label, button, field, draw (GUIStyle.Draw), box (a styled layout group), window, image.</summary>
            public string Kind { get; internal set; }
            public Rect Rect { get; internal set; }
            public string Text { get; internal set; }
            /// <summary>The text colour for text (style colour × GUI.color), else GUI.color, the tint.</summary>
            public Color Color { get; internal set; }
            public Texture Texture { get; internal set; }
            internal bool Hidden;

            public override string ToString()
            {
                string t = (Text ?? "").Replace("\r", "").Replace("\n", "\\n");
                return (Kind.PadRight(6) + " [" + N(Rect.x) + "," + N(Rect.y) + " " + N(Rect.width) + "×" + N(Rect.height) + "] " + t).TrimEnd();
            }

            private static string N(float v)
            {
                double r = Math.Round(v, 2);
                if (Math.Abs(r) < 0.005) r = 0;
                return r.ToString("0.##", CultureInfo.InvariantCulture);
            }
        }

        internal sealed class Queued
        {
            public EventType Type;
            public Vector2 Pos;
            public bool HasPos;
            public KeyCode Key;
            public char Character;
            public float Delta;
        }

        private static List<Queued> _queue = new List<Queued>();
        private static List<Queued> _frame = new List<Queued>();
        private static List<Drawn> _screen = new List<Drawn>();

        /// <summary>Exceptions thrown out of OnGUI handlers (cumulative; the host may clear it).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>What the last Repaint drew, in drawing order.</summary>
        public static IReadOnlyList<Drawn> Screen => _screen;

        /// <summary>At the start of a frame, before Update: this frame's input becomes current.</summary>
        public static void BeginFrame()
        {
            _frame = _queue;
            _queue = new List<Queued>();
            InputDevices.NewFrame();
            foreach (Queued q in _frame)
                if (q.HasPos) InputDevices.ApplyMouse(q.Type, q.Pos);
        }

        /// <summary>
        /// After LateUpdate, with the OnGUI methods of the live behaviours in order. Each queued event
        /// gets a Layout pass and then its own pass through all handlers. A Layout and a Repaint pass
        /// follow, and the Repaint pass makes the new Screen.
        /// </summary>
        public static void Run(List<Action> onGui)
        {
            List<Action> handlers = onGui ?? new List<Action>();
            List<Queued> events = _frame;
            _frame = new List<Queued>();
            InputDevices.Rewind();
            try
            {
                foreach (Queued q in events)
                {
                    if (q.HasPos) InputDevices.ApplyMouse(q.Type, q.Pos);
                    Vector2 m = InputDevices.MouseGui;
                    Pass(handlers, new Event(EventType.Layout) { screenMouse = m });
                    var e = new Event(q.Type) { screenMouse = m, keyCode = q.Key, character = q.Character, delta = new Vector2(0f, q.Delta) };
                    Pass(handlers, e);
                    if (q.Type == EventType.MouseUp) GUIUtility.hotControl = 0;
                }
                Vector2 end = InputDevices.MouseGui;
                Pass(handlers, new Event(EventType.Layout) { screenMouse = end });
                GuiState.Drawn.Clear();
                Pass(handlers, new Event(EventType.Repaint) { screenMouse = end });
                var shown = new List<Drawn>();
                foreach (Drawn d in GuiState.Drawn) if (!d.Hidden) shown.Add(d);
                _screen = shown;
            }
            finally { Event.current = null; }
        }

        /// <summary>A key press: an IMGUI KeyDown, and Input.GetKeyDown / Keyboard.current[key].wasPressedThisFrame next frame.</summary>
        public static void PressKey(KeyCode key)
        {
            _queue.Add(new Queued { Type = EventType.KeyDown, Key = key });
            InputDevices.QueueKey(key);
        }

        /// <summary>Left button down at (x, y): screen pixels, y down from the top.</summary>
        public static void MouseDown(float x, float y) => _queue.Add(new Queued { Type = EventType.MouseDown, Pos = new Vector2(x, y), HasPos = true });
        public static void MouseDrag(float x, float y) => _queue.Add(new Queued { Type = EventType.MouseDrag, Pos = new Vector2(x, y), HasPos = true });
        public static void MouseUp(float x, float y) => _queue.Add(new Queued { Type = EventType.MouseUp, Pos = new Vector2(x, y), HasPos = true });
        /// <summary>MouseDown and MouseUp at (x, y), both in the next frame.</summary>
        public static void Click(float x, float y) { MouseDown(x, y); MouseUp(x, y); }
        /// <summary>The wheel at (x, y): delta in lines, positive scrolls down (20 px a line).</summary>
        public static void Wheel(float x, float y, float delta) => _queue.Add(new Queued { Type = EventType.ScrollWheel, Pos = new Vector2(x, y), HasPos = true, Delta = delta });

        /// <summary>
        /// One KeyDown per character, with that character. '\n' comes as Return, '\b' as Backspace
        /// and '\x1b' as Escape. Other characters have keyCode None. Input.GetKeyDown is not affected.
        /// </summary>
        public static void Type(string text)
        {
            foreach (char c in text ?? "")
            {
                if (c == '\r') continue;
                if (c == '\n') _queue.Add(new Queued { Type = EventType.KeyDown, Key = KeyCode.Return, Character = '\n' });
                else if (c == '\b') _queue.Add(new Queued { Type = EventType.KeyDown, Key = KeyCode.Backspace });
                else if (c == '\x1b') _queue.Add(new Queued { Type = EventType.KeyDown, Key = KeyCode.Escape });
                else _queue.Add(new Queued { Type = EventType.KeyDown, Key = KeyCode.None, Character = c });
            }
        }

        /// <summary>The first thing drawn whose text contains text (ordinal), or null.</summary>
        public static Drawn Find(string text)
        {
            foreach (Drawn d in _screen)
                if (!string.IsNullOrEmpty(d.Text) && d.Text.IndexOf(text ?? "", StringComparison.Ordinal) >= 0) return d;
            return null;
        }

        /// <summary>
        /// One line per drawn thing, e.g. "label  [22,10 360×34] EXTRA SHOP ITEMS"; with textOnly,
        /// drawings without text (fills, images, invisible buttons) are left out.
        /// </summary>
        public static string Dump(bool textOnly)
        {
            var sb = new StringBuilder();
            foreach (Drawn d in _screen)
            {
                if (textOnly && string.IsNullOrEmpty(d.Text)) continue;
                sb.Append(d.ToString()).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Forgets all GUI and input state (queued input, focus, hot control, caches, the screen).</summary>
        public static void Reset()
        {
            _queue.Clear(); _frame.Clear(); _screen = new List<Drawn>();
            GUIUtility.hotControl = 0; GUIUtility.keyboardControl = 0;
            GuiState.ResetAll();
            InputDevices.Reset();
            Event.current = null;
        }

        private static void Pass(List<Action> handlers, Event e)
        {
            Event.current = e;
            GuiState.BeginPass();
            for (int i = 0; i < handlers.Count; i++)
            {
                Action h = handlers[i];
                if (h == null) continue;
                GuiState.BeginHandler(GuiState.SlotOf(h, i), e);
                try { h(); }
                catch (Exception ex)
                {
                    if (ex is TargetInvocationException tie && tie.InnerException != null) ex = tie.InnerException;
                    Errors.Add(ex);
                    Console.Error.WriteLine("[GUI] " + ex);
                }
                finally { GuiState.EndHandler(); }
            }
        }
    }

    /// <summary>The GUI's working state: matrix, clips, layout groups, ids, names and the record.</summary>
    internal static class GuiState
    {
        internal static Matrix4x4 Matrix = Matrix4x4.identity;
        internal static Matrix4x4 Inverse = Matrix4x4.identity;
        internal static Color Color = Color.white;
        internal static bool Enabled = true;
        internal static GUISkin Skin;
        private static GUISkin _defaultSkin;
        internal static GUISkin DefaultSkin => _defaultSkin ??= new GUISkin();

        internal static readonly List<GuiLoop.Drawn> Drawn = new List<GuiLoop.Drawn>();

        internal static bool IsRepaint => Event.current != null && Event.current.type == EventType.Repaint;
        internal static bool IsLayout => Event.current != null && Event.current.type == EventType.Layout;

        // ---- ids, names, focus ----
        private static int _idBase, _idCount, _ordinal;
        internal static string NextName, PendingFocus;
        internal static Dictionary<string, int> Names = new Dictionary<string, int>();
        internal static Dictionary<string, int> PrevNames = new Dictionary<string, int>();
        internal static int FieldFocus;
        internal static bool FieldSelectAll;

        internal static int NextId()
        {
            int id = _idBase + ++_idCount;
            if (NextName != null)
            {
                Names[NextName] = id;
                if (PendingFocus == NextName) { GUIUtility.keyboardControl = id; PendingFocus = null; }
                NextName = null;
            }
            return id;
        }

        // ---- handler slots: ids and caches stay the same for one behaviour from frame to frame ----
        private sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b) || (a is int x && b is int y && x == y);
            public int GetHashCode(object o) => o is int i ? i : RuntimeHelpers.GetHashCode(o);
        }
        private static readonly Dictionary<object, int> Slots = new Dictionary<object, int>(new RefEq());
        private static readonly Dictionary<Type, FieldInfo> OwnerFields = new Dictionary<Type, FieldInfo>();

        /// <summary>
        /// The behaviour behind a handler: its Target when that is an engine object, else the first
        /// engine object a closure holds, else its place in the list.
        /// </summary>
        internal static int SlotOf(Action h, int index)
        {
            object key = h.Target;
            if (!(key is UnityEngine.Object) && key != null)
            {
                Type t = key.GetType();
                if (!OwnerFields.TryGetValue(t, out FieldInfo f))
                {
                    f = null;
                    foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (typeof(UnityEngine.Object).IsAssignableFrom(fi.FieldType)) { f = fi; break; }
                    OwnerFields[t] = f;
                }
                key = f?.GetValue(key);
            }
            if (key == null) key = index;
            if (!Slots.TryGetValue(key, out int slot)) { slot = Slots.Count + 1; Slots[key] = slot; }
            return slot;
        }

        // ---- clips ----
        internal sealed class Clip
        {
            public float OffX, OffY;          // GUI-space offset of the local origin
            public float X0, Y0, X1, Y1;      // visible part, screen pixels
            public bool Contains(Vector2 s) => s.x >= X0 && s.x < X1 && s.y >= Y0 && s.y < Y1;
        }
        internal static readonly List<Clip> Clips = new List<Clip>();
        internal static Clip CurClip => Clips[Clips.Count - 1];

        internal static void SetMatrix(Matrix4x4 m)
        {
            Matrix = m;
            Inverse = m.inverse;
            RemapMouse();
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            Vector3 v = Inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            Clip c = CurClip;
            return new Vector2(v.x - c.OffX, v.y - c.OffY);
        }

        internal static void RemapMouse()
        {
            Event e = Event.current;
            if (e != null && Clips.Count > 0) e.mousePosition = ToLocal(e.screenMouse);
        }

        private static void ScreenRect(Rect r, Matrix4x4 m, Clip c, out float x0, out float y0, out float x1, out float y1)
        {
            Vector3 a = m.MultiplyPoint3x4(new Vector3(r.x + c.OffX, r.y + c.OffY, 0f));
            Vector3 b = m.MultiplyPoint3x4(new Vector3(r.x + r.width + c.OffX, r.y + r.height + c.OffY, 0f));
            x0 = Math.Min(a.x, b.x); x1 = Math.Max(a.x, b.x);
            y0 = Math.Min(a.y, b.y); y1 = Math.Max(a.y, b.y);
        }

        /// <summary>local is the new origin's rect in the current space; the new clip is its visible part.</summary>
        private static void PushClip(Rect local, float originX, float originY)
        {
            Clip cur = CurClip;
            ScreenRect(local, Matrix, cur, out float x0, out float y0, out float x1, out float y1);
            Clips.Add(new Clip
            {
                OffX = cur.OffX + originX, OffY = cur.OffY + originY,
                X0 = Math.Max(x0, cur.X0), Y0 = Math.Max(y0, cur.Y0), X1 = Math.Min(x1, cur.X1), Y1 = Math.Min(y1, cur.Y1)
            });
            RemapMouse();
        }

        private static void PopClip()
        {
            if (Clips.Count > 1) Clips.RemoveAt(Clips.Count - 1);
            RemapMouse();
        }

        /// <summary>The mouse is inside r (current space) and inside the visible clip.</summary>
        internal static bool Hit(Rect r)
        {
            Event e = Event.current;
            return e != null && r.Contains(e.mousePosition) && CurClip.Contains(e.screenMouse);
        }

        internal static Color Tint(Color c)
        {
            Color g = Color;
            return new Color(c.r * g.r, c.g * g.g, c.b * g.b, c.a * g.a);
        }

        internal static GuiLoop.Drawn Record(string kind, Rect local, string text, Color color, Texture tex)
        {
            if (!IsRepaint || Clips.Count == 0) return null;
            var d = new GuiLoop.Drawn { Kind = kind, Text = text ?? "", Color = color, Texture = tex };
            Place(d, local, Matrix, CurClip);
            Drawn.Add(d);
            return d;
        }

        private static void Place(GuiLoop.Drawn d, Rect local, Matrix4x4 m, Clip c)
        {
            ScreenRect(local, m, c, out float x0, out float y0, out float x1, out float y1);
            x0 = Math.Max(x0, c.X0); y0 = Math.Max(y0, c.Y0); x1 = Math.Min(x1, c.X1); y1 = Math.Min(y1, c.Y1);
            d.Hidden = !(x1 > x0 && y1 > y0);
            d.Rect = d.Hidden ? new Rect(0, 0, 0, 0) : new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        // ---- windows ----
        internal sealed class WindowCtx
        {
            public int Id;
            public Rect Rect;
            public Rect? Moved;
            public Matrix4x4 Matrix, Inverse;
            public Clip Parent;
            /// <summary>A screen point in the space the window's rect is given in.</summary>
            public Vector2 ToParent(Vector2 screen)
            {
                Vector3 v = Inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
                return new Vector2(v.x - Parent.OffX, v.y - Parent.OffY);
            }
        }
        internal sealed class DragState { public Vector2 StartMouse, StartPos; }
        internal static WindowCtx Window;
        internal static readonly Dictionary<int, DragState> WindowDrags = new Dictionary<int, DragState>();

        internal static bool InWindow(WindowCtx w, Vector2 screen)
        {
            Vector2 p = w.ToParent(screen);
            return w.Rect.Contains(p) && w.Parent.Contains(screen);
        }

        internal static void BeginWindow(Rect r, GUIStyle style)
        {
            PushClip(r, r.x, r.y);
            var g = new Group { X = 0, Y = 0, W = r.width, FixedH = r.height };
            Pad(g, style);
            g.Init();
            Scopes.Add(new Scope { Kind = ScopeKind.Window, Group = g, Prev = Cur, PushedClip = true });
            Cur = g;
            LastRect = new Rect(0, 0, 1, 1);
        }

        // ---- layout ----
        internal enum ScopeKind { Vertical, Horizontal, Area, Scroll, Window }

        internal sealed class Group
        {
            public bool Horiz;
            public float X, Y, W, FixedH = -1f;
            public float PL, PR, PT, PB, MR, MB;
            public float Cursor, Pending, MaxBottom, FlexUnit, FlexAdded;
            public int FlexCount, Key;
            public bool First = true;
            public GuiLoop.Drawn Bg;
            public Matrix4x4 BgMatrix;
            public Clip BgClip;
            public void Init() { Cursor = Horiz ? X + PL : Y + PT; MaxBottom = Y + PT; }
        }

        internal sealed class Scope
        {
            public ScopeKind Kind;
            public Group Group, Prev;
            public bool PushedClip;
            public int ScrollId;
            public Rect View;
            public Vector2 Pos;
        }

        internal sealed class ScrollState { public float ContentH = -1f; public Vector2 Pos; public bool Apply; }

        private static readonly List<Scope> Scopes = new List<Scope>();
        internal static Group Cur;
        internal static Rect LastRect = new Rect(0, 0, 1, 1);
        private static readonly Dictionary<int, Vector2> FlexCache = new Dictionary<int, Vector2>();   // fixed width, flex count
        private static readonly Dictionary<int, ScrollState> Scrolls = new Dictionary<int, ScrollState>();

        private static void Pad(Group g, GUIStyle s)
        {
            RectOffset p = s?.padding;
            if (p == null) return;
            g.PL = p.left; g.PR = p.right; g.PT = p.top; g.PB = p.bottom;
        }

        private static void Options(GUILayoutOption[] o, out float w, out float h, out int expand)
        {
            w = -1f; h = -1f; expand = -1;
            if (o == null) return;
            foreach (GUILayoutOption x in o)
            {
                if (x == null) continue;
                switch (x.kind)
                {
                    case GUILayoutOption.Kind.Width: w = x.value; break;
                    case GUILayoutOption.Kind.Height: h = x.value; break;
                    case GUILayoutOption.Kind.ExpandWidth: expand = x.value != 0f ? 1 : 0; break;
                }
            }
        }

        /// <summary>Where the next element of g goes: x, y and its width.</summary>
        private static void PlaceIn(Group g, float minW, bool stretch, float fixedW, float ml, float mr, float mt, out float x, out float y, out float w)
        {
            if (g.Horiz)
            {
                x = g.Cursor + (g.First ? ml : Math.Max(g.Pending, ml));
                w = fixedW >= 0 ? fixedW : minW;
                if (stretch && fixedW < 0) { w += g.FlexUnit; g.FlexCount++; g.FlexAdded += g.FlexUnit; }
                y = g.Y + g.PT + mt;
            }
            else
            {
                y = g.Cursor + (g.First ? mt : Math.Max(g.Pending, mt));
                float inner = g.W - g.PL - g.PR;
                w = fixedW >= 0 ? fixedW : stretch ? Math.Max(0f, inner - ml - mr) : minW;
                x = g.X + g.PL + ml;
            }
        }

        private static void Advance(Group g, float x, float y, float w, float h, float mr, float mb)
        {
            if (g.Horiz)
            {
                g.Cursor = x + w;
                g.Pending = mr;
                g.MaxBottom = Math.Max(g.MaxBottom, y + h + mb);
            }
            else
            {
                g.Cursor = y + h;
                g.Pending = mb;
            }
            g.First = false;
        }

        internal static Rect Leaf(float width, float height, bool fromContent, GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            Options(options, out float ow, out float oh, out int expand);
            Group g = Cur;
            RectOffset m = style.margin;
            float ml = m?.left ?? 0, mr = m?.right ?? 0, mt = m?.top ?? 0, mb = m?.bottom ?? 0;
            Vector2 size = fromContent ? style.CalcSize(content) : new Vector2(width, height);
            bool stretch = fromContent ? expand != 0 : expand == 1;
            PlaceIn(g, size.x, stretch, ow, ml, mr, mt, out float x, out float y, out float w);
            float h = oh >= 0 ? oh : fromContent && style.wordWrap ? style.CalcHeight(content, w) : size.y;
            Advance(g, x, y, w, h, mr, mb);
            LastRect = new Rect(x, y, w, h);
            return LastRect;
        }

        internal static void Space(float px)
        {
            Group g = Cur;
            g.Cursor += g.Pending + px;
            g.Pending = 0;
        }

        internal static void Flexible()
        {
            Group g = Cur;
            if (!g.Horiz) return;
            g.Cursor += g.Pending + g.FlexUnit;
            g.Pending = 0;
            g.FlexAdded += g.FlexUnit;
            g.FlexCount++;
        }

        internal static void BeginGroup(bool horiz, GUIStyle style, GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            Options(options, out float ow, out float oh, out int expand);
            Group p = Cur;
            RectOffset m = style.margin;
            float ml = m?.left ?? 0, mr = m?.right ?? 0, mt = m?.top ?? 0, mb = m?.bottom ?? 0;
            PlaceIn(p, 0f, expand != 0, ow, ml, mr, mt, out float x, out float y, out float w);
            var g = new Group { Horiz = horiz, X = x, Y = y, W = w, FixedH = oh, MR = mr, MB = mb, Key = _idBase + ++_ordinal };
            Pad(g, style);
            g.Init();
            if (horiz && FlexCache.TryGetValue(g.Key, out Vector2 fc) && fc.y > 0)
                g.FlexUnit = Math.Max(0f, (w - fc.x) / fc.y);
            if (IsRepaint && style.normal.background != null)
            {
                g.Bg = Record("box", new Rect(x, y, w, 0), "", Color, style.normal.background);
                g.BgMatrix = Matrix;
                g.BgClip = CurClip;
            }
            Scopes.Add(new Scope { Kind = horiz ? ScopeKind.Horizontal : ScopeKind.Vertical, Group = g, Prev = p });
            Cur = g;
        }

        private static void EndGroup(Scope s)
        {
            Group g = s.Group;
            float h;
            if (g.Horiz)
            {
                h = Math.Max(g.MaxBottom, g.Y + g.PT) - g.Y + g.PB;
                float used = g.Cursor + g.Pending + g.PR - g.X;
                if (IsLayout) FlexCache[g.Key] = new Vector2(used - g.FlexAdded, g.FlexCount);
            }
            else h = g.Cursor + g.Pending + g.PB - g.Y;
            if (g.FixedH >= 0) h = g.FixedH;
            Cur = s.Prev;
            Advance(Cur, g.X, g.Y, g.W, h, g.MR, g.MB);
            LastRect = new Rect(g.X, g.Y, g.W, h);
            if (g.Bg != null) Place(g.Bg, LastRect, g.BgMatrix, g.BgClip);
        }

        internal static void BeginArea(Rect r)
        {
            PushClip(r, r.x, r.y);
            var g = new Group { X = 0, Y = 0, W = r.width, FixedH = r.height };
            g.Init();
            Scopes.Add(new Scope { Kind = ScopeKind.Area, Group = g, Prev = Cur, PushedClip = true });
            Cur = g;
        }

        internal static Vector2 BeginScroll(Vector2 pos, GUIStyle hbar, GUIStyle vbar, GUILayoutOption[] options)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Options(options, out float ow, out float oh, out int expand);
            Group p = Cur;
            if (!Scrolls.TryGetValue(id, out ScrollState st)) Scrolls[id] = st = new ScrollState();
            PlaceIn(p, 0f, expand != 0, ow, 0, 0, 0, out float x, out float y, out float w);
            float h = oh >= 0 ? oh
                : p.FixedH >= 0 ? p.Y + p.FixedH - p.PB - (p.Horiz ? p.Y + p.PT : y)
                : Math.Max(0f, st.ContentH);
            h = Math.Max(0f, h);
            Advance(p, x, y, w, h, 0, 0);
            var view = new Rect(x, y, w, h);

            if (st.Apply) { pos = st.Pos; st.Apply = false; }
            bool bar = vbar != null && vbar != GUIStyle.none && st.ContentH > h;
            float cw = Math.Max(0f, w - (bar ? (vbar.scrollbarWidth > 0 ? vbar.scrollbarWidth : 15f) : 0f));
            float maxY = Math.Max(0f, st.ContentH - h);
            pos = new Vector2(0f, Math.Min(Math.Max(0f, pos.y), maxY));

            PushClip(view, x - pos.x, y - pos.y);
            var g = new Group { X = 0, Y = 0, W = cw };
            g.Init();
            Scopes.Add(new Scope { Kind = ScopeKind.Scroll, Group = g, Prev = p, PushedClip = true, ScrollId = id, View = view, Pos = pos });
            Cur = g;
            return pos;
        }

        private static void EndScroll(Scope s)
        {
            Group g = s.Group;
            float contentH = g.Cursor + g.Pending + g.PB - g.Y;
            ScrollState st = Scrolls[s.ScrollId];
            if (IsLayout || st.ContentH < 0) st.ContentH = contentH;
            Cur = s.Prev;
            PopClip();
            LastRect = s.View;
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && s.View.Contains(e.mousePosition) && CurClip.Contains(e.screenMouse))
            {
                float maxY = Math.Max(0f, st.ContentH - s.View.height);
                st.Pos = new Vector2(0f, Math.Min(Math.Max(0f, s.Pos.y + e.delta.y * 20f), maxY));
                st.Apply = true;
                e.Use();
            }
        }

        /// <summary>Closes the latest scope of this kind, and any left open inside it; without one, nothing.</summary>
        internal static void EndKind(ScopeKind kind)
        {
            int at = Scopes.FindLastIndex(s => s.Kind == kind);
            if (at < 0) return;
            while (Scopes.Count > at)
            {
                Scope s = Scopes[Scopes.Count - 1];
                Scopes.RemoveAt(Scopes.Count - 1);
                Close(s);
            }
        }

        private static void Close(Scope s)
        {
            switch (s.Kind)
            {
                case ScopeKind.Vertical:
                case ScopeKind.Horizontal:
                    EndGroup(s);
                    break;
                case ScopeKind.Scroll:
                    EndScroll(s);
                    break;
                default:
                    Cur = s.Prev;
                    if (s.PushedClip) PopClip();
                    LastRect = new Rect(0, 0, 1, 1);
                    break;
            }
        }

        // ---- passes and handlers ----
        internal static void BeginPass()
        {
            PrevNames = Names;
            Names = new Dictionary<string, int>();
        }

        /// <summary>As the engine does at each OnGUI call: identity matrix, white, enabled, default skin, empty layout.</summary>
        internal static void BeginHandler(int slot, Event e)
        {
            _idBase = slot * 100000;
            _idCount = 0;
            _ordinal = 0;
            NextName = null;
            Matrix = Matrix4x4.identity;
            Inverse = Matrix4x4.identity;
            Color = Color.white;
            Enabled = true;
            Skin = null;
            Window = null;
            Scopes.Clear();
            Clips.Clear();
            Clips.Add(new Clip { X0 = 0, Y0 = 0, X1 = UnityEngine.Screen.width, Y1 = UnityEngine.Screen.height });
            Cur = new Group { X = 0, Y = 0, W = UnityEngine.Screen.width, FixedH = UnityEngine.Screen.height };
            Cur.Init();
            LastRect = new Rect(0, 0, 1, 1);
            Event.current = e;
            RemapMouse();
        }

        internal static void EndHandler()
        {
            while (Scopes.Count > 0)
            {
                Scope s = Scopes[Scopes.Count - 1];
                Scopes.RemoveAt(Scopes.Count - 1);
                Close(s);
            }
            Window = null;
        }

        internal static void ResetAll()
        {
            Drawn.Clear(); Names.Clear(); PrevNames.Clear(); Slots.Clear(); FlexCache.Clear(); Scrolls.Clear(); WindowDrags.Clear();
            NextName = null; PendingFocus = null; FieldFocus = 0; FieldSelectAll = false;
            Matrix = Matrix4x4.identity; Inverse = Matrix4x4.identity; Color = Color.white; Enabled = true; Skin = null;
            Scopes.Clear(); Clips.Clear(); Window = null;
        }
    }
}

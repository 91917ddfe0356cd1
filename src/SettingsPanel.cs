/*
 * Draws the mod's settings window with Unity IMGUI and writes every change straight into the
 * plugin's BepInEx config entries. OnGUI sets a scale matrix and opens a window whose callback,
 * DrawWindow, draws the header, the navigation column and the current page. A page's Draw only
 * records its cards and Below actions; FlushCards then sorts the cards by the saved order, applies
 * any drag step, and draws them. Card order and fold state are kept as strings in two config
 * entries and are parsed again only when those strings change. Set defers the disk save by 0.8 s;
 * Update, Closing and quit flush it, and Opened and Closing must bracket each showing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ExtraShopItems
{
    // An in-game settings panel: every setting of the mod on its pages, changes apply at once.
    internal sealed class SettingsPanel: MonoBehaviour
    {
        /// <summary>
        /// Static because the static Harmony prefix reads it. TrackMouse stores each OnGUI event's
        /// mouse position here before the scale matrix is set, so it is in screen pixels with y
        /// down. The start value (-1,-1) lies outside any panel rect, because the window's x and y
        /// are clamped to 0 or more. It is also the last fallback of MouseOnScreen.
        /// </summary>
        private static Vector2 _mouseScreen = new Vector2(-1, -1);

        /// <summary>
        /// Last painted layout rect of each card, keyed by Key(tab, title), in scroll-content
        /// coordinates. It is the card's slot; the drag offset applied through GUI.matrix does not
        /// change it. Drag hit tests and grab offsets read it.
        /// </summary>
        private readonly Dictionary<string, Rect> _cardRects = new Dictionary<string, Rect>();
        /// <summary>
        /// Extra vertical draw offset of each card, in panel pixels. It is set when a neighbour
        /// swaps, held at the mouse for the dragged card, and eased back to 0 by CardOffset.
        /// </summary>
        private readonly Dictionary<string, float> _cardOff = new Dictionary<string, float>();
        /// <summary>
        /// Card titles per page id, in the user's order. This is the parsed form of CardOrder,
        /// which looks like "Shop:Now|Shelves;Panel:Cards".
        /// </summary>
        private readonly Dictionary<string, List<string>> _orders = new Dictionary<string,
            List<string>>();
        /// <summary>
        /// Keys of folded cards, "tab/title", parsed from CardsFolded.
        /// </summary>
        private readonly HashSet<string> _folded = new HashSet<string>();
        /// <summary>
        /// Time of the last drag swap. It starts at -9 so the very first swap passes the 0.10 s
        /// check.
        /// </summary>
        private float _swapAt = -9f;
        /// <summary>
        /// Frame of the last swap. A new swap also needs more than two frames since this one.
        /// </summary>
        private int _swapFrame = -9;
        /// <summary>
        /// Non-null only while DrawWindow runs a page's Draw; Card then records instead of drawing.
        /// </summary>
        private List<CardRec> _collect;
        /// <summary>
        /// Non-null only during page Draw, like _collect; Below records its action here so it runs
        /// after all cards.
        /// </summary>
        private List<Action> _tail;
        /// <summary>
        /// Page id of the last FlushCards; a Card drawn directly, outside collection, uses it as
        /// the key prefix.
        /// </summary>
        private string _cardTab;
        /// <summary>
        /// The CardOrder string last parsed or written. Null forces the first parse, and a changed
        /// config value (for example from the Mods menu) triggers a new one.
        /// </summary>
        private string _ordersSrc = null;
        /// <summary>
        /// Same as _ordersSrc, for CardsFolded.
        /// </summary>
        private string _foldedSrc = null;

        /// <summary>
        /// Key of the card whose title received the left mouse-down; null when no title press is in
        /// progress.
        /// </summary>
        private string _pressKey;
        /// <summary>
        /// Mouse position at the press, used for the 8 px drag threshold.
        /// </summary>
        private Vector2 _pressPos;
        /// <summary>
        /// True once the press has moved more than 8 px with the order unlocked.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Latest mouse y during a drag, in the page scroll view's content coordinates.
        /// </summary>
        private float _dragY;
        /// <summary>
        /// Distance from the card's top to the mouse at the press, so the card stays held at the
        /// same point.
        /// </summary>
        private float _grabDY;

        // One card on the page: the title may be dragged; the folded state is the user's.
        private sealed class CardRec
        {
            /// <summary>
            /// Key, saved order and fold state all use this, so it identifies the card within its
            /// page even when Shown changes.
            /// </summary>
            public string Title;
            /// <summary>
            /// Display text; when null, Title is shown. It is upper-cased when drawn.
            /// </summary>
            public string Shown;
            /// <summary>
            /// Optional line shown under the title bar, only while the card is open.
            /// </summary>
            public string Note;
            /// <summary>
            /// Draws the card's contents; it is skipped while the card is folded.
            /// </summary>
            public Action Body;
        }

        // One page of the panel, listed in the navigation on the left.
        private sealed class Page
        {
            /// <summary>
            /// Used for _tab, the saved PanelTab value and the prefix of card keys.
            /// </summary>
            public string Id;
            public string Title;
            /// <summary>
            /// Bound to a panel method; it is called once per GUI event while the page is current.
            /// </summary>
            public Action Draw;
        }

        /// <summary>
        /// Two ways to run: while a page is being collected the card is only recorded for
        /// FlushCards to sort, otherwise it is drawn at once under the last flushed page.
        /// </summary>
        private void Card(string title, Action body, string note = null, string shown = null)
        {
            var rec = new CardRec { Title = title, Shown = shown, Note = note, Body = body };
            if (_collect != null) { _collect.Add(rec); return; }
            DrawCard(rec, _cardTab ?? "");
        }

        // Cards below the list (the reset buttons): always last, never moved by hand.
        private void Below(Action a)
        {
            // Defers the action while a page is being collected, so FlushCards draws all cards
            // first and the reset buttons land at the bottom.
            if (_tail != null) { _tail.Add(a); return; }
            a();
        }

        /// <summary>
        /// Parses both card-state config strings again only when their text differs from the last
        /// one seen, so calling this for every card costs two string comparisons.
        /// </summary>
        private void LoadCardState()
        {
            // Example: "Shop:Now|Shelves;Panel:Cards" gives _orders["Shop"] = [Now, Shelves] and
            // _orders["Panel"] = [Cards]; empty pieces are dropped by RemoveEmptyEntries.
            var o = P.CardOrder.Value ?? "";
            if (o != _ordersSrc)
            {
                _ordersSrc = o;
                _orders.Clear();
                foreach (var part in o.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = part.IndexOf(':');
                    // A part with no colon, or with the colon first (an empty page id), is
                    // skipped.
                    if (colon > 0)
                        _orders[part.Substring(0, colon)] =
                            new List<string>(part.Substring(colon + 1).Split(
                                new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }

            // Example: "Shop/Now|Panel/Cards" folds those two cards.
            var fo = P.CardsFolded.Value ?? "";
            if (fo != _foldedSrc)
            {
                _foldedSrc = fo;
                _folded.Clear();
                foreach (var k in fo.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    _folded.Add(k);
            }
        }

        /// <summary>
        /// Pages with an empty list are left out. _ordersSrc is updated before Set, so the next
        /// LoadCardState sees an unchanged string and keeps the in-memory lists.
        /// </summary>
        private void SaveOrders()
        {
            var parts = new List<string>();
            foreach (var kv in _orders)
                if (kv.Value.Count > 0) parts.Add(kv.Key + ":" + string.Join("|", kv.Value.ToArray()));
            _ordersSrc = string.Join(";", parts.ToArray());
            // Through Set, so the disk write is delayed and repeated swaps during one drag are
            // merged.
            Set(P.CardOrder, _ordersSrc);
        }

        private void SaveFolded()
        {
            // The set is joined in enumeration order; only membership matters when it is read
            // back.
            _foldedSrc = string.Join("|", new List<string>(_folded).ToArray());
            Set(P.CardsFolded, _foldedSrc);
        }

        // The header button: every page back to the cards' standard order.
        internal void ResetCards()
        {
            // Fold state is cleared too, so every card opens again; both entries are saved as
            // empty strings.
            _orders.Clear();
            _folded.Clear();
            SaveOrders();
            SaveFolded();
        }

        private void FlushCards(List<CardRec> list, string tab)
        {
            // Set before the empty check, so cards drawn later in the same pass still get this
            // page's prefix.
            _cardTab = tab;
            if (list == null || list.Count == 0) return;
            // A saved order is needed before sorting, and it may have changed in the config since
            // the last frame.
            LoadCardState();

            List<string> order;
            _orders.TryGetValue(tab, out order);
            // Without a saved order the cards keep the order in which the page drew them.
            if (order != null && order.Count > 0)
            {
                var sorted = new List<KeyValuePair<int, CardRec>>();
                for (int i = 0; i < list.Count; i++)
                {
                    int at = order.IndexOf(list[i].Title);
                    // Cards in the saved order get their index there; unknown cards get 100000 +
                    // i, which puts them after all known ones in drawing order. Example: saved [B,
                    // A], drawn A, B, C gives keys A=1, B=0, C=100002, so the result is B, A, C.
                    sorted.Add(new KeyValuePair<int, CardRec>(at < 0 ? 100000 + i : at, list[i]));
                }
                sorted.Sort((a, b) => a.Key.CompareTo(b.Key));
                list = new List<CardRec>();
                foreach (var kv in sorted) list.Add(kv.Value);
            }

            // Live reorder: at most one step every few frames, the dragged card swaps with the
            // neighbour whose middle it has passed.
            if (_dragging && _pressKey != null && Event.current.type == EventType.Layout
                && Time.unscaledTime - _swapAt > 0.10f && Time.frameCount > _swapFrame + 2)
            {
                // Runs only on Layout events, so the new order is in _orders before any control of
                // this pass is laid out, and every later event of the frame sees the same
                // sequence.
                int from = list.FindIndex(c => Key(tab, c.Title) == _pressKey);
                Rect gr;
                if (from >= 0 && _cardRects.TryGetValue(_pressKey, out gr))
                {
                    // Middle of the dragged card where it is drawn, not where its slot is.
                    // Example: mouse at 300, grabbed 12 px below the top, card 100 high, gives a
                    // top of 288 and a middle of 338.
                    float grY = _dragY - _grabDY + gr.height * 0.5f;
                    int to = -1;
                    Rect nb;
                    // Only one neighbour is checked in each direction, so a fast drag across
                    // several cards moves one slot per throttle window.
                    if (from + 1 < list.Count && _cardRects.TryGetValue(Key(tab, list[from + 1].Title), out nb)
                        && grY > nb.y + nb.height * 0.5f)
                        to = from + 1;
                    else if (from > 0 && _cardRects.TryGetValue(Key(tab, list[from - 1].Title), out nb)
                        && grY < nb.y + nb.height * 0.5f)
                        to = from - 1;

                    if (to >= 0)
                    {
                        // The neighbour keeps its visible place and glides from there to its
                        // new slot.
                        string nbKey = Key(tab, list[to].Title);
                        // Example moving down: dragged slot at 100 (80 high, yMax 180), neighbour
                        // at 190, so the gap is 10. The neighbour's new slot top is 100, and its
                        // offset becomes 190 - 100 = 90, so it is first drawn where it was. Moving
                        // up: neighbour at 100 (yMax 180), dragged card at 190 (60 high), gap 10,
                        // new slot 170, offset -70.
                        var nbr = _cardRects[nbKey];
                        float gap = to > from ? nbr.y - gr.yMax : gr.y - nbr.yMax;
                        float newSlotY = to > from ? gr.y : nbr.y + gr.height + gap;
                        float nbOff;
                        _cardOff.TryGetValue(nbKey, out nbOff);
                        // Any glide still in progress is added, so a card that swaps again
                        // mid-glide does not jump.
                        _cardOff[nbKey] = (nbr.y + nbOff) - newSlotY;

                        // The dragged card needs no offset change here, because CardOffset always
                        // places it from the mouse.
                        var card = list[from];
                        list.RemoveAt(from);
                        list.Insert(to, card);
                        var names = new List<string>();
                        foreach (var c in list) names.Add(c.Title);
                        // The whole current sequence is stored, so cards that had no saved place
                        // become part of the order from now on.
                        _orders[tab] = names;
                        SaveOrders();
                        _swapAt = Time.unscaledTime;
                        _swapFrame = Time.frameCount;
                    }
                }
            }

            // Every card is drawn, including folded ones, which show only their title bar.
            foreach (var c in list) DrawCard(c, tab);
        }

        private static string Key(string tab, string title)
        {
            // Example: page "Shop", card "Now" gives "Shop/Now". CardsFolded stores these keys,
            // and _cardRects and _cardOff use them.
            return tab + "/" + title;
        }

        // A card with a title bar: a click folds (and unfolds) it, a drag moves it.
        private void DrawCard(CardRec c, string tab)
        {
            // Under this key the fold state, last rect and glide offset are found.
            string key = Key(tab, c.Title);
            // DrawCard is also reached directly from Card, outside FlushCards, so it loads the
            // state itself.
            LoadCardState();

            // Non-zero only on Repaint, so layout and mouse handling use the card's slot and only
            // the picture moves.
            float off = CardOffset(key);
            var oldMatrix = GUI.matrix;
            // Shifts under half a pixel are not worth a matrix change.
            bool shifted = Mathf.Abs(off) > 0.5f;
            if (shifted)
                GUI.matrix = oldMatrix * Matrix4x4.Translate(new Vector3(0f, off, 0f));

            GUILayout.BeginVertical(_cardSt);

            bool folded = _folded.Contains(key);
            // "+" marks a folded card and "-" an open one.
            var title = new GUIContent((folded ? "+   " : "-   ") + (c.Shown ?? c.Title).ToUpperInvariant());
            // The title bar is always 24 px high.
            var tr = GUILayoutUtility.GetRect(title, _cardTitle, GUILayout.Height(24));
            if (Event.current.type == EventType.Repaint)
            {
                // The text is drawn a second time 0.7 px to the right, which makes it look
                // heavier.
                _cardTitle.Draw(tr, title, false, false, false, false);
                var shadow = tr;
                shadow.x += 0.7f;
                _cardTitle.Draw(shadow, title, false, false, false, false);
            }
            // folded is passed by reference, so a click on the title decides in this same pass
            // whether the body is drawn.
            TitleInput(key, tr, ref folded);
            // The tooltip follows the lock setting, so it only offers dragging when dragging is
            // possible.
            Tip(tr, P.CardsLocked.Value
                ? "Click: fold or open this card. The card order is locked (This panel > Lock card order)."
                : "Click: fold or open this card. Hold and drag: move the card. Lock the order: This panel > Lock card order.");

            if (!folded)
            {
                if (!string.IsNullOrEmpty(c.Note))
                    GUILayout.Label(c.Note, _hint);
                GUILayout.Space(4);
                // Controls inside the body are inside this card's vertical group, so the offset
                // matrix moves them too.
                c.Body();
            }
            GUILayout.EndVertical();
            // Restored only after EndVertical, so the title, note and body were all shifted
            // together.
            if (shifted) GUI.matrix = oldMatrix;

            if (Event.current.type == EventType.Repaint)
            {
                // GetLastRect is read here on Repaint, after the group ends; it gives the whole
                // card's layout rect.
                var r = GUILayoutUtility.GetLastRect();
                _cardRects[key] = r;
                // A faint white overlay with radius 14 marks the card being dragged.
                if (_dragging && _pressKey == key)
                    RFill(r, new Color(1f, 1f, 1f, 0.08f), 14);
            }
        }

        // Press the title, then: drag (after 8 px) follows the mouse, or release = fold.
        private void TitleInput(string key, Rect tr, ref bool folded)
        {
            Event e = Event.current;
            // The press is used at once, so the scroll view and the window drag do not take this
            // click.
            if (e.type == EventType.MouseDown && e.button == 0 && tr.Contains(e.mousePosition))
            {
                _pressKey = key;
                _pressPos = e.mousePosition;
                _dragging = false;
                Rect r;
                // Without a painted rect yet, 12 px is used, half the 24 px title bar.
                _grabDY = _cardRects.TryGetValue(key, out r) ? e.mousePosition.y - r.y : 12f;
                e.Use();
            }
            else if (_pressKey == key)
            {
                // A release without a drag toggles the fold; a release after a drag only ends the
                // press.
                if (e.type == EventType.MouseUp && e.button == 0)
                {
                    if (!_dragging)
                    {
                        if (folded) _folded.Remove(key); else _folded.Add(key);
                        folded = !folded;
                        // Saved through Set, so the fold state survives a restart.
                        SaveFolded();
                    }
                    _pressKey = null;
                    _dragging = false;
                    e.Use();
                }
                else if (e.type == EventType.MouseDrag && !P.CardsLocked.Value)
                {
                    // The 8 px threshold keeps a shaky click a click. Example: a move of (5, 6) is
                    // 7.8 px and stays a click; (6, 6) is 8.5 px and starts a drag. With the order
                    // locked no drag events are handled, so releasing still folds.
                    if (!_dragging && (e.mousePosition - _pressPos).magnitude > 8f)
                        _dragging = true;
                    if (_dragging)
                    {
                        // Stored in content coordinates, because mousePosition inside the page
                        // scroll view is local to its content.
                        _dragY = e.mousePosition.y;
                        e.Use();
                    }
                }
                else if (e.rawType == EventType.MouseUp)
                {
                    // rawType also catches a release that another control already used, so a press
                    // never stays stuck.
                    _pressKey = null;
                    _dragging = false;
                }
            }
        }

        // Each card glides toward its own slot: the dragged one is held at the handle, the
        // others fade the few pixels a shift adds, so the stack never snaps.
        private float CardOffset(string key)
        {
            // Only Repaint returns an offset and eases it, so easing advances once per frame and
            // layout never sees the shift.
            if (Event.current.type != EventType.Repaint) return 0f;
            float o;
            _cardOff.TryGetValue(key, out o);

            if (_dragging && _pressKey == key)
            {
                Rect r;
                // Offset = wanted top - slot top. Example: _dragY 300, _grabDY 12, slot y 200
                // gives 88.
                if (_cardRects.TryGetValue(key, out r)) o = _dragY - _grabDY - r.y;
            }
            else if (o != 0f)
            {
                // Frame-rate independent ease: each frame keeps exp(-16·dt) of the offset, with dt
                // capped at 0.05 s. At 60 fps about 23 % goes per frame, so 90 px becomes about
                // 69. Below 0.4 px it snaps to 0.
                o = Mathf.Lerp(o, 0f, 1f - Mathf.Exp(-16f * Mathf.Min(0.05f, Time.unscaledDeltaTime)));
                if (Mathf.Abs(o) < 0.4f) o = 0f;
            }

            // Written back even when 0, so each painted card keeps an entry.
            _cardOff[key] = o;
            return o;
        }

        // At the edge of its inner view the page moves, so a card can reach slots that were
        // off-screen when the drag began.
        private void DragAutoScroll(ref Vector2 scroll, float viewH)
        {
            // Runs only on Repaint, once per frame, and only while a card is dragged; a view under
            // 60 px is too small for the 50 px edge bands.
            if (!_dragging || _pressKey == null || viewH < 60f || Event.current.type != EventType.Repaint) return;
            // dy is the mouse's distance below the visible top, because _dragY is in content
            // coordinates and scroll.y is the scrolled-away part.
            float dy = _dragY - scroll.y;
            // Frame time is capped at 0.05 s, so a slow frame cannot throw the page far.
            float t = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Top band: speed (50 - max(dy, -50)) × 12 px/s, which is 600 px/s at dy 0 and 1200
            // px/s at or above 50 px past the top. Bottom band: (dy - (viewH - 50)) × 12 px/s.
            // Example: viewH 500, dy 480 gives 360 px/s, about 6 px per frame at 60 fps. Never
            // below 0 at the top.
            if (dy < 50f)
                scroll.y = Mathf.Max(0f, scroll.y - (50f - Mathf.Max(dy, -50f)) * 12f * t);
            else if (dy > viewH - 50f)
                scroll.y = scroll.y + (dy - (viewH - 50f)) * 12f * t;
        }

        /// <summary>
        /// The plugin's shared options object; OnGUI stops early while it is null.
        /// </summary>
        private Settings P { get { return ShopItemsPlugin.Options; } }

        /// <summary>
        /// Must run each time the panel is shown. It captures the cursor state for Closing and
        /// loads the saved window rect, raised to the minimum size.
        /// </summary>
        internal void Opened()
        {
            IsOpen = true;
            Rebinding = false;
            _resizing = false;
            _prevLock = Cursor.lockState;
            _prevVisible = Cursor.visible;
            _rect.x = P.PanelX.Value;
            _rect.y = P.PanelY.Value;
            _rect.width = Mathf.Max(MinWidth, P.PanelW.Value);
            _rect.height = Mathf.Max(MinHeight, P.PanelH.Value);
            _tab = P.PanelTab.Value;
            // -1 forces EnsureStyles to rebuild, because a real key is never negative (opacity is
            // clamped to at least 0.4).
            _styleKey = -1;
            // Installed only on the first call; later openings reuse the patch.
            InstallHoverGuard();
        }

        /// <summary>
        /// Ends every edit, drag, resize and rebinding in progress, so nothing carries into the
        /// next opening.
        /// </summary>
        internal void Closing()
        {
            IsOpen = false;
            Rebinding = false;
            _editKey = null;
            _pressKey = null;
            _dragging = false;
            _resizing = false;
            // Written straight to Value, not through Set, so nothing is scheduled; _dirty is
            // forced below so SaveNow still saves.
            P.PanelX.Value = _rect.x;
            P.PanelY.Value = _rect.y;
            P.PanelW.Value = _rect.width;
            P.PanelH.Value = _rect.height;
            // With no tab chosen, "Shop" is saved.
            P.PanelTab.Value = _tab ?? "Shop";
            _dirty = true;
            SaveNow();
            // A cursor that was free at opening is locked on close, otherwise the old lock mode
            // returns. It stays visible only if it was visible and free. Example: opened Locked
            // and hidden gives Locked and hidden again.
            Cursor.lockState = _prevLock == CursorLockMode.None ? CursorLockMode.Locked : _prevLock;
            Cursor.visible = _prevVisible && _prevLock == CursorLockMode.None;
        }

        // The game locks the cursor again now and then; while the panel is open it is set
        // free again.
        private void KeepCursor()
        {
            // Does nothing while closed. Errors from the cursor API are swallowed so drawing goes
            // on.
            try
            {
                if (!IsOpen) return;
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
            }
            catch { }
        }

        /// <summary>
        /// Runs after the frame's Update calls, so a lock set by other code earlier in the frame is
        /// undone before rendering.
        /// </summary>
        private void LateUpdate() { KeepCursor(); }

        private void Update()
        {
            try
            {
                // Every frame, not once: the cursor stays free while the panel is open.
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;

                // While the panel is open the player does not move or aim with the clicks meant
                // for it. Nothing else: shelves, views and items go on as if the menu was never
                // opened. The game's own pause stays the game's call.
                if (!(GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Load))
                {
                    // Topped up to 0.1 each frame so it never runs out while the panel is open;
                    // aiming is disabled for 0.2 s, also renewed every frame. Both are skipped
                    // while the game state is Load.
                    if (PlayerController.instance != null && PlayerController.instance.InputDisableTimer < 0.1f)
                        PlayerController.instance.InputDisableTimer = 0.1f;
                    if (InputManager.instance != null)
                        InputManager.instance.DisableAiming(0.2f);
                }

                // The deferred save fires once its time has passed; _saveAt is -1 when nothing is
                // scheduled.
                if (_dirty && _saveAt > 0 && Time.unscaledTime >= _saveAt) SaveNow();
            }
            catch (Exception ex)
            {
                // Failures are logged only at debug level and this frame's work is dropped; the
                // next frame tries again.
                if (ShopItemsPlugin.Log != null) ShopItemsPlugin.Log.LogDebug("Panel update: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the static flag, so the hover prefix stops hiding the game's hover when this
        /// component is disabled.
        /// </summary>
        private void OnDisable() { IsOpen = false; }

        /// <summary>
        /// Writes any change still waiting for its 0.8 s delay.
        /// </summary>
        private void OnApplicationQuit() { SaveNow(); }

        private void Set(ConfigEntryBase entry, object value)
        {
            // Setting an equal value does nothing, so rows that redraw every frame never mark the
            // config dirty.
            if (entry == null || Equals(entry.BoxedValue, value)) return;
            var file = entry.ConfigFile;
            bool was = file.SaveOnConfigSet;
            // While SaveOnConfigSet is off the BepInEx file does not write itself on this
            // assignment; finally restores the flag even if a change handler throws.
            file.SaveOnConfigSet = false;
            try { entry.BoxedValue = value; } finally { file.SaveOnConfigSet = was; }
            _dirty = true;
            // Each change moves the save 0.8 s later, so a slider drag writes once after it
            // settles. Example: changes at 10.0 s and 10.5 s save at 11.3 s.
            _saveAt = Time.unscaledTime + 0.8f;
        }

        private void SaveNow()
        {
            if (!_dirty) return;
            // Cleared before the attempt, so a failing save is logged once and not retried every
            // frame.
            _dirty = false;
            _saveAt = -1;
            try
            {
                // Both files are saved: the plugin's main file and the panel file (Settings.Hidden).
                if (ShopItemsPlugin.Self != null) { ShopItemsPlugin.Self.Config.Save(); P.PanelKey.ConfigFile.Save(); }
            }
            catch (Exception e)
            {
                if (ShopItemsPlugin.Log != null) ShopItemsPlugin.Log.LogWarning("Could not save settings: " + e.Message);
            }
        }

        // ---------- window ----------

        private void Toast(string text)
        {
            // One toast at a time; a new one replaces the text and restarts the 2.5 s.
            _toast = text;
            _toastUntil = Time.unscaledTime + 2.5f;
        }

        private void OnGUI()
        {
            // Also freeing the cursor on Repaint covers changes made between LateUpdate and
            // rendering.
            if (Event.current != null && Event.current.type == EventType.Repaint) KeepCursor();
            if (P == null) return;
            // First, so the hover prefix compares this event's mouse with the current window rect.
            TrackMouse();
            var e = Event.current;

            // Handled before the window draws, so no control inside it takes the key. Escape ends
            // rebinding without a change; any other key becomes the panel key.
            if (Rebinding && e != null && e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
            {
                if (e.keyCode != KeyCode.Escape)
                {
                    Set(P.PanelKey, e.keyCode);
                    Toast("Panel key: " + P.PanelKey.Value);
                }
                Rebinding = false;
                e.Use();
            }

            EnsureStyles();
            // Taken from the setting only while no control is hot, so dragging the Size slider
            // does not rescale the window under the mouse. Range 0.75 to 2.
            if (GUIUtility.hotControl == 0) _scale = Mathf.Clamp(P.PanelScale.Value, 0.75f, 2f);

            var old = GUI.matrix;
            // Everything below is in panel units; sw and sh are the screen in those units.
            // Example: 1920×1080 at 1.5 gives 1280×720.
            GUI.matrix = Matrix4x4.Scale(new Vector3(_scale, _scale, 1f));
            float sw = Screen.width / _scale;
            float sh = Screen.height / _scale;

            // Dragging the corner: off the window function, into the current event, so the first
            // click of a fast drag is not lost and the size is the mouse's next position.
            ResizeFollow(sw, sh);

            // At most the screen minus 8 px, but never below the minimum; on a screen smaller than
            // the minimum, the minimum wins.
            _rect.width = Mathf.Clamp(_rect.width, MinWidth, Mathf.Max(MinWidth, sw - 8));
            _rect.height = Mathf.Clamp(_rect.height, MinHeight, Mathf.Max(MinHeight, sh - 8));
            // The rect returned includes any move made by GUI.DragWindow inside DrawWindow.
            _rect = GUI.Window(WindowId, _rect, DrawWindow, GUIContent.none, _win);
            // Keeps the window's top-left corner at least 120 px from the right and 60 px from the
            // bottom edge, so the header can still be reached.
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, sw - 120));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, sh - 60));

            GUI.matrix = old;
        }

        // Header, navigation on the left, the current page on the right, toast and resize corner.
        private void DrawWindow(int id)
        {
            // _tip is cleared at the start of each Repaint; Tip calls during the pass set it, and
            // DrawTip at the end draws the last one.
            if (Event.current.type == EventType.Repaint) _tip = null;

            GUI.Label(new Rect(22, 10, 360, 34), "EXTRA SHOP ITEMS", _title);
            GUI.Label(new Rect(300, 22, 120, 20), "v1.0.0", _small);
            // With no key bound the text is empty.
            string keyText = P.PanelKey.Value == KeyCode.None ? "" : P.PanelKey.Value + " = close";
            GUI.Label(new Rect(_rect.width - 128, 21, 80, 20), keyText, _smallRight);
            if (GUI.Button(new Rect(_rect.width - 40, 14, 28, 28), "X", _closeBtn))
            {
                // The plugin's toggle closes the panel; returning at once skips the rest of this
                // window pass.
                if (ShopItemsPlugin.Self != null) ShopItemsPlugin.Self.TogglePanel();
                return;
            }
            Fill(new Rect(18, 56, _rect.width - 36, 1), _line);

            var pages = Pages();
            // A saved tab that no longer exists falls back to the first page.
            if (_tab == null || pages.FindIndex(p => p.Id == _tab) < 0) _tab = pages[0].Id;

            // The navigation column starts below the 56 px header line and is as tall as the
            // window minus header and a 20 px margin.
            GUILayout.BeginArea(new Rect(18, 66, NavWidth, _rect.height - HeaderHeight - 20));
            // GUIStyle.none hides both scroll bars; the column scrolls only by wheel.
            _navScroll = GUILayout.BeginScrollView(_navScroll, GUIStyle.none, GUIStyle.none);
            string picked = null;
            foreach (var pg in pages)
                if (NavItem(pg.Title, pg.Id == _tab)) picked = pg.Id;
            GUILayout.Space(10);
            GUILayout.Label("Changes apply at once and are saved automatically. Every setting is also in the game's Mods menu.", _hint);
            // A switched-off mod is reported before the other-mod warning; at most one of the two
            // shows.
            if (!P.Enabled.Value)
            {
                GUILayout.Space(6);
                GUILayout.Label("The mod is switched OFF (Shop page).", _warn);
            }
            else if (OtherShopMods.FoundOther != null)
            {
                GUILayout.Space(6);
                GUILayout.Label("Another shop mod is on. Advice: turn it off (see the Shop page).", _warn);
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Page area x = 18 margin + 200 navigation + 12 gap.
            float left = 230f;
            float width = _rect.width - left - 18f;
            float height = _rect.height - HeaderHeight - 20f;
            GUILayout.BeginArea(new Rect(left, 66, width, height));
            // Called before BeginScrollView, so the edge scroll takes effect in this pass.
            DragAutoScroll(ref _scroll, height);
            _scroll = GUILayout.BeginScrollView(_scroll);
            // Rows measure their descriptions against this width, so it is set before the page
            // draws.
            _rowWidth = width - 34f;
            var page = pages.Find(p => p.Id == _tab);
            // From here until they are cleared, Card and Below only record.
            _collect = new List<CardRec>();
            _tail = new List<Action>();
            // An error in a page shows as a label instead of breaking the whole window.
            try { page.Draw(); }
            catch (Exception ex) { GUILayout.Label("Page error: " + ex.Message, _warn); }
            // The lists are taken and the fields cleared before flushing, so a Card or Below call
            // made from inside a card body draws at once instead of being recorded too late.
            var cards = _collect;
            var tail = _tail;
            _collect = null;
            _tail = null;
            try
            {
                FlushCards(cards, page.Id);
                // Below actions run after all cards, so reset buttons are always last and never
                // take part in reordering.
                foreach (var a in tail) a();
            }
            catch (Exception ex) { GUILayout.Label("Page error: " + ex.Message, _warn); }
            GUILayout.Space(12);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Changing page scrolls to the top and disarms a pending reset-all confirmation.
            if (picked != null && picked != _tab)
            {
                _tab = picked;
                _scroll = Vector2.zero;
                _confirmResetUntil = 0;
            }

            if (!string.IsNullOrEmpty(_toast) && Time.unscaledTime < _toastUntil)
            {
                var tc = new GUIContent(_toast);
                var size = _toastSt.CalcSize(tc);
                // The toast is centred horizontally, 50 px above the bottom edge, with 14 px
                // padding each side.
                var tr = new Rect((_rect.width - size.x) / 2f - 14f, _rect.height - 50f, size.x + 28f, 32f);
                RFill(tr, new Color(0f, 0f, 0f, 0.82f), 14);
                GUI.Label(tr, tc, _toastSt);
            }

            var e = Event.current;
            if (!P.WindowLocked.Value)
            {
                // 24 px grip in the bottom-right corner. Ten stripes, 2 px high, right-aligned and
                // widening by 2 px per row, form a stepped triangle.
                var grip = new Rect(_rect.width - 26, _rect.height - 26, 24, 24);
                for (int i = 0; i < 10; i++)
                    Fill(new Rect(grip.xMax - (i + 1) * 2f, grip.y + 4f + i * 2f, (i + 1) * 2f, 2f),
                        new Color(_accent.r, _accent.g, _accent.b, 0.6f));
                Tip(grip, "Drag to resize the panel. Lock the size: This panel > Lock window size.");
                // The press starts a resize and is used, so the window drag does not take it.
                if (e.type == EventType.MouseDown && e.button == 0 && grip.Contains(e.mousePosition))
                {
                    _resizing = true;
                    // Offset from the mouse to the window's bottom-right, so the corner does not
                    // jump to the mouse. Example: width 980 and mouse x 968 give 12.
                    _gripOff = new Vector2(_rect.width - e.mousePosition.x, _rect.height - e.mousePosition.y);
                    e.Use();
                }
            }
            else _resizing = false;
            // During a resize, drag events are used so no control or window drag reacts to them.
            if (_resizing && e.type == EventType.MouseDrag) e.Use();

            // Drawn last, so the tooltip lies over everything in the window.
            DrawTip();
            // Last, so every control above gets its events first. The top 54 px drag the window,
            // and 10000 covers any width.
            GUI.DragWindow(new Rect(0, 0, 10000, 54));
        }

        // The window follows the mouse while the corner is held; the size is set during layout.
        private void ResizeFollow(float sw, float sh)
        {
            // Called every OnGUI pass from outside the window, so it also sees events over any
            // part of the screen.
            var e = Event.current;
            if (!_resizing || e == null) return;
            // rawType ends the resize even when another control used the release.
            if (e.rawType == EventType.MouseUp && e.button == 0)
            {
                _resizing = false;
                return;
            }
            // The size changes only on Layout, so the window rect stays the same through all
            // events of this cycle.
            if (e.type != EventType.Layout) return;
            // The device mouse is read instead of the event, so the size follows even when events
            // miss the window; dividing by the scale turns pixels into panel units.
            var m = MouseOnScreen() / Mathf.Max(0.01f, _scale);
            // Example: x 70, mouse at 1100, grip offset 12 gives width 1042, clamped between 860
            // and the screen width minus x minus 4.
            _rect.width = Mathf.Clamp(m.x - _rect.x + _gripOff.x, MinWidth, Mathf.Max(MinWidth, sw - _rect.x - 4f));
            _rect.height = Mathf.Clamp(m.y - _rect.y + _gripOff.y, MinHeight, Mathf.Max(MinHeight, sh - _rect.y - 4f));
            // A backup: the resize ends as soon as the button is no longer down, even if no
            // MouseUp event arrived.
            if (!MouseHeld()) _resizing = false;
        }

        // The mouse in GUI screen coordinates (y down): new input system, else the old one.
        private static Vector2 MouseOnScreen()
        {
            // Input System's mouse measures y from the bottom, IMGUI from the top, so y is
            // flipped.
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
            {
                var p = mouse.position.ReadValue();
                return new Vector2(p.x, Screen.height - p.y);
            }
            // The legacy Input class throws InvalidOperationException when only the new input
            // system is active; the flag stops further attempts.
            if (!_legacyMouseOff)
            {
                try
                {
                    var m = Input.mousePosition;
                    return new Vector2(m.x, Screen.height - m.y);
                }
                catch (InvalidOperationException)
                {
                    _legacyMouseOff = true;
                }
            }
            // With neither input path working, the last event position is used.
            return _mouseScreen;
        }

        private static bool MouseHeld()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // Left button only.
            if (mouse != null) return mouse.leftButton.isPressed;
            if (!_legacyMouseOff)
            {
                try
                {
                    return Input.GetMouseButton(0);
                }
                catch (InvalidOperationException)
                {
                    _legacyMouseOff = true;
                }
            }
            // With no way to read the button, it is treated as held, so a resize then ends only on
            // a MouseUp event.
            return true;
        }

        /// <summary>
        /// Passed to GUI.Window every frame; it has to stay the same between frames to be the same
        /// window.
        /// </summary>
        private const int WindowId = 0x45534931;
        /// <summary>
        /// Width of the navigation column.
        /// </summary>
        private const float NavWidth = 200f;
        /// <summary>
        /// Header height; the navigation and page areas are this much shorter than the window,
        /// minus a 20 px margin.
        /// </summary>
        private const float HeaderHeight = 58f;
        /// <summary>
        /// Smallest window width; also kept when the screen is narrower.
        /// </summary>
        private const float MinWidth = 860f;
        /// <summary>
        /// Smallest window height; also kept when the screen is lower.
        /// </summary>
        private const float MinHeight = 500f;

        /// <summary>
        /// Start rect; the "Default window" button restores the same one.
        /// </summary>
        private Rect _rect = new Rect(70, 70, 980, 680);
        private Vector2 _scroll = Vector2.zero;
        private Vector2 _navScroll = Vector2.zero;
        private string _tab;
        private bool _resizing;
        /// <summary>
        /// Until this time a second click on the reset-all button confirms; 0 means not armed.
        /// </summary>
        private float _confirmResetUntil;
        /// <summary>
        /// Cursor lock mode at Opened, restored by Closing.
        /// </summary>
        private CursorLockMode _prevLock;
        /// <summary>
        /// Cursor visibility at Opened.
        /// </summary>
        private bool _prevVisible;
        /// <summary>
        /// True while the config holds changes not yet written to disk.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Time of the scheduled save; -1 when none is scheduled.
        /// </summary>
        private float _saveAt = -1;
        private string _toast;
        private float _toastUntil;
        /// <summary>
        /// Scale in use this frame; it follows PanelScale only while no control is hot.
        /// </summary>
        private float _scale = 1f;
        /// <summary>
        /// Mouse-to-corner offset taken at the start of a resize.
        /// </summary>
        private Vector2 _gripOff;

        /// <summary>
        /// Static because MouseOnScreen and MouseHeld are static; once set it stays set for the
        /// process.
        /// </summary>
        private static bool _legacyMouseOff;

        /// <summary>
        /// The window rect in unscaled screen pixels, updated each OnGUI by TrackMouse and read by
        /// the Harmony prefix.
        /// </summary>
        private static Rect _screenRect;
        /// <summary>
        /// Set on the first install attempt, whether the patch succeeds or not.
        /// </summary>
        private static bool _hoverPatched;

        private static void InstallHoverGuard()
        {
            if (_hoverPatched) return;
            // Set before trying, so a failed install is not retried at every opening.
            _hoverPatched = true;
            try
            {
                // AccessTools looks the method up by name; when it is not found, nothing is
                // patched and the game's hover works as before.
                var method = AccessTools.Method(typeof(SemiFunc), "UIMouseHover");
                if (method != null)
                    new Harmony("Sytelin.ExtraShopItems.panel").Patch(method,
                        prefix: new HarmonyMethod(typeof(SettingsPanel), "UIMouseHoverPrefix"));
            }
            catch (Exception e)
            { if (ShopItemsPlugin.Log != null) ShopItemsPlugin.Log.LogWarning("Panel: hover guard not installed: " + e.Message); }
        }

        // While the mouse is over the open panel, the game's own menus do not see it hover.
        private static bool UIMouseHoverPrefix(ref bool __result)
        {
            // Returning false from a Harmony prefix skips the original method, and __result
            // becomes its return value.
            if (IsOpen && _screenRect.Contains(_mouseScreen))
            {
                __result = false;
                return false;
            }
            return true;
        }

        private void TrackMouse()
        {
            var e = Event.current;
            // Read before the scale matrix is set, so it is in screen pixels.
            if (e != null) _mouseScreen = e.mousePosition;
            // Example: rect (70, 70, 980, 680) at scale 1.5 gives (105, 105, 1470, 1020) on
            // screen.
            _screenRect = new Rect(_rect.x * _scale, _rect.y * _scale, _rect.width * _scale, _rect.height * _scale);
        }

        /// <summary>
        /// Static so the Harmony prefix can read it without an instance.
        /// </summary>
        internal static bool IsOpen;
        /// <summary>
        /// Turned on by the key chip on the Panel page; OnGUI then takes the next key press.
        /// </summary>
        internal static bool Rebinding;

        // ---------- pages ----------

        private List<Page> _pages;

        private List<Page> Pages()
        {
            // Built once and cached; the list order is the navigation order, and its first page is
            // the fallback tab.
            if (_pages != null) return _pages;
            _pages = new List<Page>
            {
                new Page { Id = "Shop", Title = "Shop & shelves", Draw = PageShop },
                new Page { Id = "Decor", Title = "Decorations", Draw = PageDecor },
                new Page { Id = "Items", Title = "Items in shop", Draw = PageItems },
                new Page { Id = "Limits", Title = "Purchase limits", Draw = PageLimits },
                new Page { Id = "Rules", Title = "Shop rules", Draw = PageRules },
                new Page { Id = "Panel", Title = "This panel", Draw = PagePanel }
            };
            return _pages;
        }

        private static bool InShop()
        {
            // Any error counts as not in a shop.
            try
            { return RunManager.instance != null && SemiFunc.RunIsShop(); }
            catch { return false; }
        }

        private static bool IsHost()
        {
            // No game manager or single player counts as host; on an error the panel also assumes
            // host.
            try
            { return GameManager.instance == null || !SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient(); }
            catch { return true; }
        }

        private void PageShop()
        {
            // In a shop that has extra shelves, the theme they were built with; otherwise what the
            // setting resolves to now.
            var shown = InShop() && ShopShelves.Count > 0
                ? ShopShelves.ShownTheme
                : Themes.Resolve(P.Theme.Value);
            // The warning card exists only while another shop mod is found.
            if (OtherShopMods.FoundOther != null)
                Card("Warning", () => GUILayout.Label(OtherShopMods.Advice, _warn));
            Card("Now", delegate
            {
                DrawPreview(shown);
                // Suffix: Auto explains the date rule; a chosen theme that differs from the shown
                // one is reported as still locked; otherwise nothing is added.
                string suffix = P.Theme.Value == ShelfTheme.Auto ? " (Auto: by today's date)" : P.Theme.Value != shown ? " (" + Themes.Title(P.Theme.Value) + " is still locked)" : "";
                Hint("Theme: " + Themes.Title(shown) + suffix);
                if (InShop())
                {
                    Hint(ShopShelves.Count > 0
                        ? "In this shop: " + ShopShelves.Count + " extra shelf/shelves (" + string.Join(", ", ShopShelves.LastSpots.ToArray()) + ")."
                        : "In this shop: no extra shelves (none asked for, no free spot, or the host does not have this mod).");
                    // Shown only when the shelf code left a note about automatic shelves.
                    if (ShopShelves.AutoNote != null) Hint("Auto: " + ShopShelves.AutoNote + ".");
                }
                else Hint("Not in a shop right now. Shelves are placed when the next shop loads; a new look shows at once while you stand in the shop.");
                // Guests are told which settings the host decides.
                if (!IsHost()) Hint("You are not the host: the host decides the theme and the number of shelves. Decoration, glow and lamps follow your own settings.");
            });
            Card("Shelves", delegate
            {
                Switch(P.Enabled, "Mod enabled", "Master switch. Off = the shop is exactly as the game makes it.");
                ThemeChoice();
                // The item range in the description is computed at draw time from the spot counts
                // of two shelf layouts.
                SliderInt(P.ShelfCount, "Extra shelves", "At least this many extra shelves (host, at most 3). A shop without free room for all of them gets fewer. A shelf has 2 to 8 columns (as many as fit the wall) and holds " + ShelfFrame.Layout("UB").Spots.Count + " to " + ShelfFrame.Layout(ShelfFrame.Pattern(ShelfFrame.MaxColumns)).Spots.Count + " items.");
                Switch(P.AutoShelves, "Auto extra shelves", "When the shop has more items than spots (also when other mods add items), more shelves come by themselves, up to 3.");
                Switch(P.ShelfLights, "Shelf lamps", "Two soft lamps per shelf. Off = no extra lights at all (fastest).");
            });
            ReshuffleCard();
            // This page's reset covers exactly the five entries shown on it.
            Below(() => ResetPageButton(P.Enabled, P.Theme, P.ShelfCount, P.AutoShelves, P.ShelfLights));
        }

        // Shown on two pages: the shop page and the items page.
        private void ReshuffleCard()
        {
            // Drawn on both the shop and the items page; each page keeps its own place for it in
            // the card order.
            Card("Shuffle the shop", delegate
            {
                Hint("Puts a fresh set of items on the shelves: other upgrades, weapons, drones and variants. Items someone holds, items in the cart and items on the extraction stay where they are.");
                // why is null when a shuffle may run, otherwise the reason it cannot.
                string why = Shuffle.Blocked();
                GUILayout.Space(2);
                GUILayout.BeginHorizontal();
                var spot = GUILayoutUtility.GetRect(230f, 34f, GUILayout.Width(230f), GUILayout.Height(34f));
                // GUI.enabled is restored right after the button, so the controls after it are not
                // disabled as well.
                bool wasEnabled = GUI.enabled;
                GUI.enabled = why == null;
                var clicked = ButtonAt(spot, Shuffle.Busy ? "Shuffling..." : "Shuffle the shop", _accent);
                GUI.enabled = wasEnabled;
                // The reason also shows on hover over the disabled button.
                Tip(spot, why);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // why is checked again, so a click can never start a blocked shuffle.
                if (clicked && why == null)
                {
                    Shuffle.Run();
                    Toast("Shuffling the shop...");
                }
                GUILayout.Space(2);
                // The reason is shown unless a shuffle is running; otherwise the result of the
                // last one.
                if (why != null && !Shuffle.Busy) Hint(why);
                else if (Shuffle.Last != null) Hint(Shuffle.Last);
            });
        }

        /// <summary>
        /// Height of the preview picture; also used as the width of the "Use this theme" button.
        /// </summary>
        private const float PreviewH = 170f;
        /// <summary>
        /// Raster resolution: pixels per unit of the shelf's own coordinates.
        /// </summary>
        private const float PxPerM = 120f;

        // One chip per theme; a locked theme shows a padlock and, on hover, when it opens.
        private void ThemeChoice()
        {
            // First pass measures every chip so the row knows its total width before placing
            // anything.
            var widths = new float[ThemeOrder.Length];
            float total = 0;
            for (int i = 0; i < ThemeOrder.Length; i++)
            {
                bool locked = !Themes.IsOpen(ThemeOrder[i]);
                // Chip width = text + 20 px padding, + 16 px for a padlock, at least 58 px; each
                // chip also takes a 6 px gap.
                widths[i] = Mathf.Max(58f, _btnText.CalcSize(new GUIContent(Themes.Title(ThemeOrder[i]))).x
                    + 20f + (locked ? 16f : 0f));
                total += widths[i] + 6;
            }
            // Too wide for one row: a row of its own, right-aligned below the label.
            bool tall = total > _rowWidth * 0.62f;
            float descW;
            // When tall, no control width is reserved, so the text gets the full row.
            var rT = RowRect(
                "Auto picks the season by date. A locked theme opens on its date (hover it to see when).",
                tall ? 0f : total, out descW);
            // The row grows by 40 px, and a 40 px layout rect is reserved so the next row starts
            // below the chips.
            if (tall) { rT.height += 40; GUILayoutUtility.GetRect(10, 40); }
            bool hovT = rT.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
                RowText(rT,
                    "Theme",
                    "Auto picks the season by date. A locked theme opens on its date (hover it to see when).",
                    tall ? _rowWidth - 30f : descW, hovT);

            // Tall: chips start 12 px from the left, 40 px above the row's bottom. Otherwise they
            // are right-aligned and centred in the row.
            float bx = tall ? rT.x + 12f : rT.xMax - total - 8f;
            float by = tall ? rT.yMax - 40f : rT.center.y - 14f;
            for (int i = 0; i < ThemeOrder.Length; i++)
            {
                var t = ThemeOrder[i];
                string why = Themes.LockText(t);
                var r = new Rect(bx, by, widths[i], 28);
                bool on = P.Theme.Value == t;
                // Locked chips still take clicks: the click shows the unlock text as a toast
                // instead of changing the theme.
                bool pressed = Chip(r, Themes.Title(t), on, why != null);
                if (why != null)
                {
                    Padlock(new Rect(r.xMax - 19f, r.center.y - 7f, 11f, 13f));
                    Tip(r, why);
                    if (pressed) Toast(why);
                }
                else
                {
                    // The Auto chip tells which theme today's date picks.
                    Tip(r, t == ShelfTheme.Auto ? "Today: " + Themes.Title(Themes.ByDate(DateTime.Now)) + "." : null);
                    if (pressed) Set(P.Theme, t);
                }
                // Same 6 px gap as in the width sum.
                bx += widths[i] + 6;
            }
            GUILayout.Space(3);
        }

        // A small lock chip, drawn over a chip's right edge (the standard UI has no font glyphs).
        private void Padlock(Rect r)
        {
            // Repaint only. The shackle is an outline over the top 60 % filled inside with a
            // darker row colour, and the body fills the bottom 58 %, overlapping it.
            if (Event.current.type != EventType.Repaint) return;
            var c = Color.Lerp(_dim, _warnCol, 0.5f);
            ROutline(new Rect(r.x + 2f, r.y, r.width - 4f, r.height * 0.6f), Color.Lerp(_row, Color.black, 0.20f), c, 4);
            RFill(new Rect(r.x, r.y + r.height * 0.42f, r.width, r.height * 0.58f), c, 2);
        }

        private void PageDecor()
        {
            // Settings that apply to all themes come first.
            Card("All themes", delegate
            {
                AmountRow();
                SliderInt(P.GlowStrength, "Glow", "Brightness of bulbs, signs, candles, snow and fireworks.", " %");
                Switch(P.Animate, "Animate", "Bulbs twinkle, candles flicker, fireworks pulse (ten small updates a second).");
            });
            // The current theme is the one marked "(shown now)" on its card.
            var show = Themes.Resolve(P.Theme.Value);
            // Every theme except Auto has its own card.
            foreach (ShelfTheme t in ThemeOrder) if (t != ShelfTheme.Auto) DecorCard(t, t == show);
            // The page reset covers the three general settings and every piece of every theme.
            var all = new List<ConfigEntryBase> { P.DecorAmount, P.GlowStrength, P.Animate };
            foreach (var p in Themes.Catalog) all.Add(P.PieceEntry(p));
            Below(() => ResetPageButton(all.ToArray()));
        }

        private void AmountRow()
        {
            // Words for 0 to 3; the value is clamped first, so an out-of-range config value still
            // gets a word.
            var words = new[] { "none", "a few", "normal", "lots" };
            int v = P.DecorAmount.Value;
            // Slider result rounded and clamped to 0-3; it is written only when it changed.
            int n = Mathf.Clamp(Mathf.RoundToInt(SliderRow(P.DecorAmount, "Amount", "How much decoration stands on and around the shelves (0 - 3).", v, 0, 3,
                words[Mathf.Clamp(v, 0, 3)], false)), 0, 3);
            if (n != v) Set(P.DecorAmount, n);
        }

        private void DecorCard(ShelfTheme t, bool current)
        {
            // Non-null when the theme is still locked.
            string why = Themes.LockText(t);
            // "(shown now)" wins over "(locked)".
            string title = Themes.Title(t) + (current ? "  (shown now)" : why != null ? "  (locked)" : "");
            // With no decoration at all, the piece switches are drawn dimmed; they still switch.
            bool off = P.DecorAmount.Value == 0;
            // The card is keyed as "Theme " + the enum name, while the shown title changes with
            // its state, so the saved order and fold state survive those changes.
            Card("Theme " + t, delegate
            {
                if (why != null)
                {
                    GUILayout.Label(why, _warn);
                    GUILayout.Space(2);
                }
                foreach (var p in Themes.Catalog)
                    if (p.Theme == t)
                        Switch(P.PieceEntry(p), p.Label, p.Description.Replace(" (" + Themes.Title(t) + " theme.)", ""), off);
                // Another theme can be picked here, by the host only.
                if (!current && IsHost())
                {
                    GUILayout.Space(2);
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    bool was = GUI.enabled;
                    var spot = GUILayoutUtility.GetRect(PreviewH, 32, GUILayout.Width(PreviewH), GUILayout.Height(32));
                    GUI.enabled = why == null;
                    bool clicked = ButtonAt(spot, "Use this theme", _accent);
                    GUI.enabled = was;
                    Tip(spot, why);
                    if (clicked && why == null)
                    {
                        Set(P.Theme, t);
                        Toast("Theme: " + Themes.Title(t));
                    }
                    GUILayout.EndHorizontal();
                }
            }, null, title);
        }

        private void PageItems()
        {
            ReshuffleCard();
            // One row per item type.
            Card("How many of each item", delegate
            {
                // Negative values read "game".
                foreach (var kind in P.Kinds) KindSlider(kind.InShop, kind.Label, "-1 = the game's own number.", true);
            }, "Host. Per item: with 3 guns, every kind of gun can be in the shop up to 3 times. Applies when the next shop loads.");
            var entries = new List<ConfigEntryBase>();
            foreach (var kind in P.Kinds) entries.Add(kind.InShop);
            Below(() => ResetPageButton(entries.ToArray()));
        }

        // One row per item type: the purchase cap of that type, for the whole run.
        private void PageLimits()
        {
            Card("Most you can buy", delegate
            {
                // Zero reads "none".
                foreach (var kind in P.Kinds) KindSlider(kind.Limit, kind.Label, "Per item, for the whole run. 0 = no limit.", false);
            }, "Host. When the limit is reached the item is no longer put on the shelves, and one visit never shows more than can still be bought.");
            var entries = new List<ConfigEntryBase>();
            foreach (var kind in P.Kinds) entries.Add(kind.Limit);
            Below(() => ResetPageButton(entries.ToArray()));
        }

        private void KindSlider(ConfigEntry<int> e, string title, string desc, bool minusIsGame)
        {
            // Without a range on the entry, 0 to 20 is used.
            int lo = 0, hi = 20;
            var range = e.Description.AcceptableValues as AcceptableValueRange<int>;
            if (range != null) { lo = range.MinValue; hi = range.MaxValue; }
            string word = minusIsGame && e.Value < 0 ? "game"
                        : !minusIsGame && e.Value == 0 ? "none"
                        : e.Value.ToString();
            // Rounded and clamped to the entry's range; written only when changed.
            int n = Mathf.Clamp(Mathf.RoundToInt(SliderRow(e, title, desc, e.Value, lo, hi, word, false)), lo, hi);
            if (n != e.Value) Set(e, n);
        }

        private void PageRules()
        {
            Card("Filling the shop (host)", delegate
            {
                Switch(P.ShowUnaffordable, "Show items you cannot afford", "The game leaves out most items that cost more than the team has. On = they are all in the running.");
                Switch(P.FillEverySpot, "Fill every spot", "Every free spot gets an item, instead of the game's fixed number per visit.");
                Switch(P.OtherModsItems, "Change items of other mods", "The item numbers also apply to items and upgrades that other mods add.");
                Switch(P.SingleUseUpgrades, "Change single-use upgrades", "Upgrades the game sells only once also get the number from 'Items in shop'.");
            });
            Card("Working with other mods", delegate
            {
                Switch(P.MakeRoom, "Make room for other shop mods", "When another mod also fills the shop, this mod stays out of it: no double shelves, no fighting over numbers.");
                Switch(P.Log, "Item log", "Writes the item numbers and the placed shelves to the BepInEx log (for bug reports).");
                Switch(P.PerfLog, "Performance log", "Writes every 10 seconds how many milliseconds per frame the shelf effects take. The time of each shop setup is always in the log.");
            });
            Below(() => ResetPageButton(P.ShowUnaffordable, P.FillEverySpot, P.OtherModsItems, P.SingleUseUpgrades, P.MakeRoom, P.Log, P.PerfLog));
        }

        private void PagePanel()
        {
            Card("Panel", delegate
            {
                // 190 px reserved for the key chip.
                var r = RowRect("Click, then press the new key. Esc cancels.", 190, out float tw);
                bool hover = r.Contains(Event.current.mousePosition);
                if (Event.current.type == EventType.Repaint) RowText(r, "Open / close key", "Click, then press the new key. Esc cancels.", tw, hover);
                string label = Rebinding ? "press a key..." : P.PanelKey.Value.ToString();
                // Clicking the chip toggles rebinding; OnGUI then takes the next key.
                if (Chip(new Rect(r.xMax - 188f, r.center.y - 15f, 180f, 30f), label, Rebinding)) Rebinding = !Rebinding;
                GUILayout.Space(3);

                // Format "0.00" gives a slider step of 0.05.
                SliderFloat(P.PanelScale, "Size", "Size of this panel.", "0.00", "x");
                SliderFloat(P.PanelOpacity, "Background", "Opacity of this panel's background.", "0.00");
            });
            Card("Window", delegate
            {
                Switch(P.WindowLocked, "Lock window size", "On: the panel keeps its size (it can still be moved by its top bar). Off: a corner at the bottom right lets you drag the panel to the size you want.");
                GUILayout.Space(2);
                if (Button("Default window", _accent, 200))
                {
                    // The position changes in the window rect at once and is saved with the rest
                    // on close; width and height also go to the config now.
                    _rect = new Rect(70, 70, 980, 680);
                    P.PanelW.Value = _rect.width;
                    P.PanelH.Value = _rect.height;
                    Toast("The panel is back at its standard size and place.");
                }
            }, null, null);
            Card("Cards", delegate
            {
                Switch(P.CardsLocked, "Lock card order", "On: the cards stay where they are (a click on a title still folds the card). Off: hold a card's title and drag it up or down to put it where you want it (per page).");
                Hint("Click a card's title to fold or open it. 'Reset card order' puts every page back as it was.");
                if (Button("Reset card order", _accent, 200))
                {
                    ResetCards();
                    Toast("Cards are back in the standard order.");
                }
            }, null, null);
            Card("Everything back to default", delegate
            {
                Hint("All settings of this mod go back to their defaults (the panel key and window position stay).");
                // First click arms the button for 4 s; a second click within that time resets.
                bool arm = Time.unscaledTime < _confirmResetUntil;
                if (Button(arm ? "Click again to confirm" : "Reset all settings", arm ? _warnCol : _accent, 260))
                {
                    if (arm)
                    {
                        // Keeps the entries ResetAll skips: key, window place and size, tab, card
                        // order and folds.
                        int n = ResetAll();
                        _confirmResetUntil = 0;
                        Toast(n + " setting(s) reset.");
                    }
                    else _confirmResetUntil = Time.unscaledTime + 4f;
                }
            }, null, null);
            Card("About", delegate
            {
                Hint("EXTRA SHOP ITEMS  v1.0.0");
                Hint("Saved in BepInEx/config/Sytelin.ExtraShopItems.cfg");
                Hint("The panel's own place and size: BepInEx/config/Sytelin.ExtraShopItems.Panel.cfg");
            });
        }

        private void ResetPageButton(params ConfigEntryBase[] entries)
        {
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            bool changed = false;
            // The button is enabled only while at least one entry differs from its default.
            foreach (var e in entries)
                if (e != null && !Equals(e.BoxedValue, e.DefaultValue)) { changed = true; break; }
            bool was = GUI.enabled;
            GUI.enabled = changed;
            // changed is checked again, so a disabled button never resets.
            if (Button("Reset this page", _alt, 170) && changed)
            {
                int n = 0;
                // Only changed entries are counted. Example: three entries, one changed, gives "1
                // setting(s) reset."
                foreach (var e in entries)
                    if (e != null && !Equals(e.BoxedValue, e.DefaultValue)) { Set(e, e.DefaultValue); n++; }
                Toast(n + " setting(s) reset.");
            }
            GUI.enabled = was;
            GUILayout.EndHorizontal();
        }

        private int ResetAll()
        {
            int n = 0;
            // Walks every entry of both files, the main one and the panel's, not only those shown on a page.
            foreach (var kv in System.Linq.Enumerable.Concat(ShopItemsPlugin.Self.Config, P.PanelKey.ConfigFile))
            {
                var e = kv.Value;
                if (e == null || e == P.PanelKey || e == P.PanelX || e == P.PanelY || e == P.PanelW
                    || e == P.PanelH || e == P.PanelTab || e == P.CardOrder || e == P.CardsFolded) continue;
                // Only entries that differ from their default are set and counted.
                if (!Equals(e.BoxedValue, e.DefaultValue)) { Set(e, e.DefaultValue); n++; }
            }
            return n;
        }

        // ---------- preview ----------

        // The chosen look, built with the same shelf code as the shop.
        private void DrawPreview(ShelfTheme theme)
        {
            // Reserves the full width and PreviewH + 26 px in every event, so layout is the same
            // in all of them.
            var spot = GUILayoutUtility.GetRect(10, PreviewH + 26, GUILayout.ExpandWidth(true));
            // Layout and input only need the reserved rect; drawing happens on Repaint.
            if (Event.current.type != EventType.Repaint) return;
            RFill(new Rect(spot.x, spot.y, spot.width, PreviewH + 26), Color.Lerp(_row, Color.black, 0.35f), 12);

            string key = PreviewKey(theme);
            // Rendered again only when the key changes: theme, decoration amount or any of the
            // theme's piece switches.
            if (_previewTex == null || key != _previewKey) { _previewKey = key; RenderPreview(theme); }

            if (_previewTex != null)
            {
                // Height PreviewH, width from the aspect ratio; too wide for the area minus 16 px,
                // it shrinks with the same ratio. Example: 360×102 texture gives w 600; area 500
                // gives w 484 and h about 137, placed 33 px down.
                float w = PreviewH * _previewTex.width / _previewTex.height;
                float h = PreviewH;
                if (w > spot.width - 16) { w = spot.width - 16; h = w * _previewTex.height / _previewTex.width; }
                // Aligned to the bottom of the preview area.
                GUI.DrawTexture(new Rect(spot.x + (spot.width - w) / 2f, spot.y + 8 + (PreviewH - h), w, h), _previewTex, ScaleMode.StretchToFill, true);
            }
        }

        private string PreviewKey(ShelfTheme theme)
        {
            var sb = new StringBuilder();
            // Example: "Christmas|2|1011" for amount 2 and four pieces.
            sb.Append(theme).Append('|').Append(P.DecorAmount.Value).Append('|');
            foreach (var p in Themes.Catalog) if (p.Theme == theme) sb.Append(P.PieceOn(p) ? '1' : '0');
            return sb.ToString();
        }

        private void DropPreview()
        {
            // Destroy frees the texture; clearing the key makes the next draw render again.
            if (_previewTex != null) { Destroy(_previewTex); _previewTex = null; }
            _previewKey = null;
        }

        // Drawn in software: the shelf and its decoration are built with the shop's own code
        // and colours, then rasterised into a texture, seen from the front.
        private void RenderPreview(ShelfTheme theme)
        {
            var look = P.Look(theme);
            look.Variant = 1;
            ShelfFrame.Use(ShelfFrame.Layout("UBT"));
            var m = new Baker();
            ShelfFrame.BuildFrame(m, Themes.PaletteOf(theme), look);
            Themes.Decorate(m, look, "preview");

            // Picture bounds: shelf length plus 0.10 each side, height from 0 to the top plus
            // 0.10. Example: HalfLength 1.0 gives 2.2 × 120 = 264 px wide.
            float x0 = -ShelfFrame.HalfLength - 0.10f, x1 = ShelfFrame.HalfLength + 0.10f;
            float top = ShelfFrame.MaxHeight + 0.10f;
            int w = Mathf.CeilToInt((x1 - x0) * PxPerM), h = Mathf.CeilToInt(top * PxPerM);
            var px = new Color32[w * h];
            var depth = new float[w * h];
            var transparent = new Color32(0, 0, 0, 0);
            // Every pixel starts transparent and infinitely far, so the first triangle drawn there
            // always wins.
            for (int i = 0; i < depth.Length; i++)
            {
                depth[i] = float.MaxValue;
                px[i] = transparent;
            }

            // One fixed light for simple shading.
            var light = new Vector3(-0.75f, 0.55f, 0.35f).normalized;
            // Each triangle gives its layer, three corners, normal and colour.
            m.Triangles((l, a, b, c, n, col) =>
            {
                var q = (Color)col;
                // Glow is fullbright, and so is the light that twinkles.
                float mul = l == Layer.Glow || l == Layer.Blink || l == Layer.Blink2
                    ? 1.25f
                    : 0.42f + 0.70f * Mathf.Max(0f, Mathf.Abs(Vector3.Dot(n, light)));
                // Abs of the dot product lights both faces the same; the factor lies between 0.42
                // and 1.12, glow layers use 1.25. Channels are capped at 255 and made opaque.
                // Example: 0.5 × 255 × 1.12 gives 142.
                var lit = new Color32((byte)Mathf.Min(255f, q.r * 255f * mul),
                    (byte)Mathf.Min(255f, q.g * 255f * mul), (byte)Mathf.Min(255f, q.b * 255f * mul), 255);
                // Drawn through the depth test, so the order of triangles does not matter.
                Raster(px, depth, w, h, x0, a, b, c, lit);
            });
            // Floating pieces are drawn the same way; the depth test keeps the nearest.
            if (m.HasFloating)
                m.Floating.Triangles((l, a, b, c, n, col) =>
                {
                    var q = (Color)col;
                    float mul = l == Layer.Glow || l == Layer.Blink || l == Layer.Blink2
                        ? 1.25f
                        : 0.42f + 0.70f * Mathf.Max(0f, Mathf.Abs(Vector3.Dot(n, light)));
                    var lit = new Color32((byte)Mathf.Min(255f, q.r * 255f * mul),
                        (byte)Mathf.Min(255f, q.g * 255f * mul), (byte)Mathf.Min(255f, q.b * 255f * mul), 255);
                    Raster(px, depth, w, h, x0, a, b, c, lit);
                });
            // Every light as a bright dot.
            foreach (var l in m.Lights) Dot(px, depth, w, h, x0, l.Pos, Mathf.Max(0.020f, l.Size * 0.6f), l.Color);
            // Item spots: small grey dots at their place on the shelf.
            foreach (var s in ShelfFrame.Spots)
                Dot(px, depth, w, h, x0, s.Pos + new Vector3(ShelfFrame.Front - s.Pos.x + 0.05f, 0, 0), 0.05f, new Color(0.55f, 0.6f, 0.62f));

            // The texture is made once and reused, or resized when the picture size changes.
            // HideAndDontSave keeps it out of scenes, so it lives until destroyed.
            if (_previewTex == null)
            {
                _previewTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                _previewTex.filterMode = FilterMode.Bilinear;
                _previewTex.wrapMode = TextureWrapMode.Clamp;
                _previewTex.hideFlags = HideFlags.HideAndDontSave;
            }
            else if (_previewTex.width != w || _previewTex.height != h) _previewTex.Reinitialize(w, h);
            _previewTex.SetPixels32(px);
            // Uploads the pixels without mipmaps and keeps the texture readable.
            _previewTex.Apply(false, false);
        }

        // World to the picture: z runs along the wall (-z on the right), y up; depth is x.
        private static Vector2 Pix(Vector3 p, float x0, int h, out float z)
        {
            // Smaller x counts as nearer, since the depth tests keep the smallest value.
            z = p.x;
            // Image x runs opposite to world z, shifted so x0 lands on column 0. Image y is world
            // y without a flip, because Texture2D rows count from the bottom.
            return new Vector2((-p.z - x0) * PxPerM, p.y * PxPerM);
        }

        private static void Raster(Color32[] px, float[] depth, int w, int h, float x0,
            Vector3 a, Vector3 b, Vector3 c, Color32 col)
        {
            Vector2 A = Pix(a, x0, h, out float za), B = Pix(b, x0, h, out float zb), C = Pix(c, x0, h, out float zc);
            // Twice the signed triangle area. Dividing the weights by it makes them positive
            // inside for either winding.
            float area = (B.x - A.x) * (C.y - A.y) - (C.x - A.x) * (B.y - A.y);
            // Degenerate triangles, seen edge-on, are skipped.
            if (Mathf.Abs(area) < 1e-5f) return;
            // The triangle's bounding box, clipped to the picture.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(A.x, Mathf.Min(B.x, C.x))));
            int maxX = Mathf.Min(w - 1, Mathf.CeilToInt(Mathf.Max(A.x, Mathf.Max(B.x, C.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(A.y, Mathf.Min(B.y, C.y))));
            int maxY = Mathf.Min(h - 1, Mathf.CeilToInt(Mathf.Max(A.y, Mathf.Max(B.y, C.y))));
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    // Each pixel is tested at its centre.
                    float px2 = x + 0.5f, py = y + 0.5f;
                    // Barycentric weights: w0 belongs to A, w1 to B, and w2 is the rest; any
                    // negative weight means outside.
                    float w0 = ((B.x - px2) * (C.y - py) - (C.x - px2) * (B.y - py)) / area;
                    float w1 = ((C.x - px2) * (A.y - py) - (A.x - px2) * (C.y - py)) / area;
                    float w2 = 1 - w0 - w1;
                    if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                    float z = w0 * za + w1 * zb + w2 * zc;
                    int i = y * w + x;
                    // Nearer wins; at equal depth the first triangle drawn stays.
                    if (z >= depth[i]) continue;
                    depth[i] = z;
                    px[i] = col;
                }
        }

        private static void Dot(Color32[] px, float[] depth, int w, int h, float x0, Vector3 p, float radius, Color c)
        {
            var centre = Pix(p, x0, h, out float z);
            // Radius in pixels, at least 1. Example: 0.05 gives 6 px.
            int r = Mathf.Max(1, Mathf.RoundToInt(radius * PxPerM));
            // Light is fullbright, and needs no light source to glow.
            var bright = (Color32)new Color(Mathf.Min(1f, c.r * 1.2f), Mathf.Min(1f, c.g * 1.2f), Mathf.Min(1f, c.b * 1.2f), 1f);
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                {
                    // Only pixels inside the circle.
                    if (dx * dx + dy * dy > r * r) continue;
                    int x = Mathf.RoundToInt(centre.x) + dx, y = Mathf.RoundToInt(centre.y) + dy;
                    if (x < 0 || y < 0 || x >= w || y >= h) continue;
                    int i = y * w + x;
                    // A little in front of the surface it sits on.
                    if (z - 0.02f >= depth[i]) continue;
                    // The dot is written 0.02 nearer than its own point, so it wins over the
                    // surface at the same depth.
                    depth[i] = z - 0.02f;
                    px[i] = bright;
                }
        }

        // ---------- styling ----------

        // The themes in the order their chips show them.
        private static readonly ShelfTheme[] ThemeOrder =
        {
            ShelfTheme.Auto, ShelfTheme.Classic, ShelfTheme.Christmas, ShelfTheme.Halloween,
            ShelfTheme.Spring, ShelfTheme.Easter, ShelfTheme.NewYear
        };
        /// <summary>
        /// Second tone: values, reset buttons.
        /// </summary>
        private readonly Color _alt = new Color(0.79f, 0.91f, 0.90f);
        /// <summary>
        /// Not readonly: EnsureStyles replaces it with the theme's accent.
        /// </summary>
        private Color _accent = new Color(0.45f, 0.92f, 0.86f);
        private readonly Color _text = new Color(0.95f, 0.97f, 0.96f);
        private readonly Color _dim = new Color(0.66f, 0.72f, 0.73f);
        private readonly Color _warnCol = new Color(1f, 0.68f, 0.32f);
        /// <summary>
        /// Cached preview picture; the key below says what it shows.
        /// </summary>
        private Texture2D _previewTex;
        private string _previewKey;
        /// <summary>
        /// Base background; the card, row and line colours are mixed from it.
        /// </summary>
        private static readonly Color BgBase = new Color(0.035f, 0.05f, 0.065f);

        /// <summary>
        /// Derived from BgBase and the accent in EnsureStyles.
        /// </summary>
        private Color _card, _row, _line;
        /// <summary>
        /// The opacity and theme the styles were built for; -1 forces a rebuild.
        /// </summary>
        private float _styleKey = -1;
        /// <summary>
        /// 500 until the first DrawWindow sets the real width.
        /// </summary>
        private float _rowWidth = 500f;

        /// <summary>
        /// Built by EnsureStyles and rebuilt when the theme or opacity changes.
        /// </summary>
        private GUIStyle _win, _cardSt, _title, _small, _smallRight, _lbl, _desc, _hint, _warn,
                         _cardTitle, _btnText, _navText, _value, _closeBtn, _toastSt;
        /// <summary>
        /// Owned by this panel: destroyed and made again at each style rebuild.
        /// </summary>
        private Texture2D _tWin, _tCard;

        // Rounded windows and plates are drawn once as alpha textures, center-filled: the
        // window's is at the panel's own alpha, the plate's is white so it tints to any colour.
        private static readonly Dictionary<int, GUIStyle> RoundStyles = new Dictionary<int, GUIStyle>();

        private static Texture2D RoundTexture(int r, Color c)
        {
            // 2r + 2 px: a corner of radius r on each side and a 2 px middle that the nine-slice
            // border stretches.
            int size = 2 * r + 2;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;   // a window background is smooth, not pixel art
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float cx = x + 0.5f, cy = y + 0.5f;
                    // The nearest point of the inner square [r, size - r]; its distance is 0
                    // inside the square and grows in the corners.
                    float nx = Mathf.Clamp(cx, r, size - r), ny = Mathf.Clamp(cy, r, size - r);
                    float dist = Mathf.Sqrt((cx - nx) * (cx - nx) + (cy - ny) * (cy - ny));
                    // One pixel of antialiasing: full alpha up to r - 0.5 from the inner square,
                    // none from r + 0.5. Example: r 14, distance 14.2 gives 0.3.
                    px[y * size + x] = new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(r - dist + 0.5f));
                }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        private static GUIStyle RoundStyle(int r)
        {
            GUIStyle s;
            // A cached style is reused only while its texture exists; a destroyed Unity texture
            // compares equal to null.
            if (RoundStyles.TryGetValue(r, out s) && s != null && s.normal.background != null) return s;
            // A border of r keeps the corners unscaled at any rect size.
            s = new GUIStyle { border = new RectOffset(r, r, r, r) };
            s.normal.background = RoundTexture(r, Color.white);
            RoundStyles[r] = s;
            return s;
        }

        private static void RFill(Rect rect, Color c, int radius)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Radius clamped between 2 and half the shorter side. Example: a 4 px wide tab gets 2,
            // a 22×22 box asked for 12 gets 11.
            int r = Mathf.Clamp(radius, 2, Mathf.Max(2, Mathf.FloorToInt(Mathf.Min(rect.width, rect.height) / 2f)));
            var saved = GUI.color;
            // The white texture is tinted; the alpha is multiplied by the current GUI alpha, so a
            // dimmed context stays dimmed.
            GUI.color = new Color(c.r, c.g, c.b, c.a * saved.a);
            RoundStyle(r).Draw(rect, GUIContent.none, false, false, false, false);
            GUI.color = saved;
        }

        // A rounded rectangle with a thin, lighter outline.
        private static void ROutline(Rect rect, Color fill, Color line, int radius)
        {
            // The outer shape in the line colour, then the fill inset 1.5 px with radius one less,
            // which leaves a 1.5 px border.
            RFill(rect, line, radius);
            RFill(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width - 3f, rect.height - 3f), fill, radius - 1);
        }

        private static void Fill(Rect r, Color c)
        {
            // Repaint only; a plain rectangle tinted from the white texture.
            if (Event.current.type != EventType.Repaint) return;
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        // The theme's own colours: a new date really re-tints the open menu.
        private void EnsureStyles()
        {
            // Opacity below 0.4 is not used, so the window never becomes almost invisible.
            float alpha = Mathf.Clamp(P.PanelOpacity.Value, 0.4f, 1f);
            var theme = Themes.Resolve(P.Theme.Value);
            // Opacity and theme in one number. Example: opacity 0.85 and theme value 2 give 2085.
            float key = alpha * 100f + (int)theme * 1000f;
            if (_win != null && Mathf.Approximately(_styleKey, key) && _tWin != null) return;
            _styleKey = key;
            // The accent follows the theme, so titles, lines and sliders are tinted with it.
            _accent = Themes.PaletteOf(theme).Accent;

            _card = Color.Lerp(BgBase, Color.white, 0.055f);
            _row = Color.Lerp(BgBase, Color.white, 0.11f);
            _line = Color.Lerp(BgBase, _accent, 0.35f);

            // The old textures are destroyed before new ones replace them.
            if (_tWin != null) Destroy(_tWin);
            if (_tCard != null) Destroy(_tCard);
            // Window corners of radius 22, at the panel's opacity; cards of radius 14 in the card
            // colour.
            _tWin = RoundTexture(22, new Color(BgBase.r, BgBase.g, BgBase.b, alpha));
            _tCard = RoundTexture(14, _card);

            var font = (Font)null;   // unity default font: no risk of a missing font asset

            // Corners are transparent; the header is drawn by the window function.
            _win = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(0, 0, 0, 0),
                border = new RectOffset(22, 22, 22, 22)
            };
            // The same texture in every state, so focus does not change the window's look.
            _win.normal.background = _tWin;
            _win.onNormal.background = _tWin;
            _win.focused.background = _tWin;
            _win.onFocused.background = _tWin;
            // Text colour clear, so the window style draws no title.
            _win.normal.textColor = Color.clear;
            // Border 14 matches the card texture's radius, so the corners keep their shape.
            _cardSt = new GUIStyle
            {
                padding = new RectOffset(14, 14, 10, 12),
                margin = new RectOffset(0, 0, 5, 7),
                border = new RectOffset(14, 14, 14, 14)
            };
            _cardSt.normal.background = _tCard;

            _lbl = Make(font, 14, FontStyle.Bold, _text);
            _desc = Make(font, 12, FontStyle.Normal, _dim, TextAnchor.UpperLeft, true);
            _hint = Make(font, 12, FontStyle.Normal, _dim, TextAnchor.UpperLeft, true);
            _warn = Make(font, 12, FontStyle.Bold, _warnCol, TextAnchor.UpperLeft, true);
            _title = Make(font, 22, FontStyle.Bold, _accent);
            _small = Make(font, 12, FontStyle.Normal, _dim, TextAnchor.MiddleLeft, false);
            _smallRight = Make(font, 12, FontStyle.Bold, _dim, TextAnchor.MiddleRight, false);
            _cardTitle = Make(font, 14, FontStyle.Bold, Color.Lerp(_text, _accent, 0.45f));
            _btnText = Make(font, 13, FontStyle.Bold, _text, TextAnchor.MiddleCenter, false);
            _navText = Make(font, 15, FontStyle.Bold, _text, TextAnchor.MiddleLeft, false);
            _value = Make(font, 14, FontStyle.Bold, _alt, TextAnchor.MiddleRight, false);
            _toastSt = Make(font, 13, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter, false);
            _closeBtn = Make(null, 15, FontStyle.Bold, _dim, TextAnchor.MiddleCenter, false);
            _closeBtn.hover.textColor = _warnCol;
        }

        private static GUIStyle Make(Font font, int size, FontStyle fs, Color c,
            TextAnchor a = TextAnchor.MiddleLeft, bool wrap = false)
        {
            // A copy of the skin's label style. richText is off, so text is shown as written, and
            // text that does not fit is clipped.
            var s = new GUIStyle(GUI.skin.label)
            {
                fontSize = size, fontStyle = fs, alignment = a, wordWrap = wrap, richText = false,
                clipping = TextClipping.Clip
            };
            if (font != null) s.font = font;
            s.normal.textColor = c;
            // Hover colour = normal colour, so labels do not change when hovered.
            s.hover.textColor = c;
            return s;
        }

        private bool NavItem(string label, bool on)
        {
            // Each item is 38 px high; the highlight box is 4 px shorter.
            var r = GUILayoutUtility.GetRect(10, 38, GUILayout.ExpandWidth(true));
            bool hover = r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                var box = new Rect(r.x, r.y + 2, r.width, r.height - 4);
                if (on)
                {
                    RFill(box, Color.Lerp(BgBase, _accent, 0.26f), 12);
                    // A rounded accent tab hugging the box's own curve at the left edge.
                    RFill(new Rect(box.x + 6, box.y + 9, 4, box.height - 18), _accent, 2);
                }
                else if (hover) RFill(box, new Color(1f, 1f, 1f, 0.07f), 12);
                // The shared style gets its colour just before each label.
                _navText.normal.textColor = on ? _accent : _text;
                GUI.Label(new Rect(r.x + 18, r.y, r.width - 22, r.height), label, _navText);
            }
            // An invisible button over the whole item reports the click.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // ---------- panel tooltips ----------

        // A small hover-text box drawn by the panel itself: any control gets one with
        // Tip(rect, text).
        private string _tip;
        private GUIStyle _tipSt;

        private void Tip(Rect r, string text)
        {
            // Only on Repaint and only while hovered; a later call overrides an earlier one.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            // No tooltips during a card drag.
            if (!r.Contains(Event.current.mousePosition) || _dragging) return;
            _tip = text;
        }

        private void DrawTip()
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(_tip)) return;
            // Made on first use, in the panel's text colour.
            if (_tipSt == null)
            {
                _tipSt = Make(null, 13, FontStyle.Normal, _text, TextAnchor.UpperLeft, true);
                _tipSt.padding = new RectOffset(10, 10, 7, 8);
            }
            var c = new GUIContent(_tip);
            // At most 340 px wide; longer text wraps and CalcHeight gives the matching height.
            float w = Mathf.Min(340f, _tipSt.CalcSize(c).x + 4f);
            float h = _tipSt.CalcHeight(c, w);
            var m = Event.current.mousePosition;
            // Placed 16 px right and 18 px below the mouse; near the window edge it flips to the
            // other side.
            var r = new Rect(m.x + 16, m.y + 18, w, h);
            if (r.xMax > _rect.width - 8) r.x = m.x - w - 10;
            if (r.yMax > _rect.height - 8) r.y = m.y - h - 10;
            ROutline(r, new Color(0.02f, 0.03f, 0.04f, 0.96f), Color.Lerp(BgBase, _accent, 0.6f), 9);
            GUI.Label(r, c, _tipSt);
        }

        // ---------- type-in value boxes ----------

        private string _editKey;
        /// <summary>
        /// Text being typed; it holds only allowed characters.
        /// </summary>
        private string _editBuf;
        /// <summary>
        /// True from the click until focus is given on the next Repaint.
        /// </summary>
        private bool _editFocus;
        /// <summary>
        /// The field has held focus once; losing it after that counts as leaving the box.
        /// </summary>
        private bool _editHadFocus;
        private GUIStyle _field;
        /// <summary>
        /// Name given to the field, so focus can be set and checked by name.
        /// </summary>
        private const string NumControl = "esi-number";

        private GUIStyle Field()
        {
            // Made again when the style or its texture is gone.
            if (_field == null || _field.normal.background == null)
            {
                _field = new GUIStyle(GUI.skin.textField)
                {
                    fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                    padding = new RectOffset(6, 6, 3, 3),
                    border = new RectOffset(8, 8, 8, 8)
                };
                var bg = RoundTexture(8, Color.Lerp(_row, Color.black, 0.35f));
                var hot = RoundTexture(8, Color.Lerp(_row, _accent, 0.18f));
                _field.normal.background = bg;
                _field.hover.background = bg;
                _field.focused.background = hot;
                _field.active.background = hot;
                _field.normal.textColor = _text;
                _field.hover.textColor = _text;
                _field.focused.textColor = Color.white;
                _field.active.textColor = Color.white;
            }
            return _field;
        }

        // The value as a box: a click switches to typing, Enter or clicking away saves the
        // number (clamped), Esc cancels. Only digits, a minus and a decimal sign can be typed.
        private float ValueBox(ConfigEntryBase e, Rect r, float value, float min, float max, string shown, bool integer)
        {
            // Section and key identify the entry; only one box edits at a time, the one matching
            // _editKey.
            string key = e.Definition.Section + "/" + e.Definition.Key;
            var ev = Event.current;

            // Not being edited: a label with a hover plate and an invisible button over it.
            if (_editKey != key)
            {
                bool hover = r.Contains(ev.mousePosition);
                if (ev.type == EventType.Repaint)
                {
                    if (hover) RFill(new Rect(r.x - 2, r.y - 1, r.width + 4, r.height + 2), Color.Lerp(_row, Color.white, 0.1f), 8);
                    GUI.Label(new Rect(r.x, r.y, r.width - 4, r.height), shown, _value);
                }
                Tip(r, "Click to type a number (" + Num(min, integer) + " to " + Num(max, integer) + ").");
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    _editKey = key;
                    // Typing starts from the current value.
                    _editBuf = Num(value, integer);
                    _editFocus = true;
                    _editHadFocus = false;
                }
                // An idle box never changes the value.
                return value;
            }

            // Read before the text field, which may use the event.
            bool enter = ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter);
            bool escape = ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape;
            bool clickAway = ev.type == EventType.MouseDown && !r.Contains(ev.mousePosition);

            GUI.SetNextControlName(NumControl);
            // At most 8 characters.
            string typed = GUI.TextField(r, _editBuf ?? "", 8, Field());
            if (typed != _editBuf)
            {
                var allowed = new StringBuilder();
                foreach (char ch in typed)
                    if ((ch >= '0' && ch <= '9') || ch == '-' || (!integer && (ch == '.' || ch == ',')))
                        allowed.Append(ch);
                _editBuf = allowed.ToString();
            }
            bool focused = GUI.GetNameOfFocusedControl() == NumControl;
            // Focus is given on the first Repaint after the click, once the field exists.
            if (_editFocus && ev.type == EventType.Repaint) { GUI.FocusControl(NumControl); _editFocus = false; }
            else if (focused) _editHadFocus = true;
            // Blur means focus was held once and is gone, with no focus request pending.
            bool blurred = _editHadFocus && !focused && !_editFocus;

            if (enter || clickAway || blurred)
            {
                float n;
                // A comma is read as a decimal point, with invariant culture. Text that does not
                // parse leaves the value as it was. Example: "2,5" gives 2.5, then clamped.
                if (float.TryParse((_editBuf ?? "").Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out n))
                    value = Mathf.Clamp(integer ? Mathf.Round(n) : n, min, max);
                // Enter is used; a click away is not, so it still reaches what was clicked. Escape
                // ends without changing the value.
                EndEdit(enter);
            }
            else if (escape) EndEdit(true);
            return value;
        }

        private void EndEdit(bool useEvent)
        {
            _editKey = null;
            _editBuf = null;
            _editHadFocus = false;
            // Keyboard focus is dropped, so no field keeps the caret.
            GUIUtility.keyboardControl = 0;
            if (useEvent) Event.current.Use();
        }

        private static string Num(float v, bool integer)
        {
            // Integers round; others show up to two decimals. Example: 1.25 gives "1.25", 1.5
            // gives "1.5".
            return integer ? Mathf.RoundToInt(v).ToString() : v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private Rect RowRect(string desc, float controlWidth, out float textWidth)
        {
            // The text gets what the control leaves, at least 120 px.
            textWidth = Mathf.Max(120, _rowWidth - controlWidth - 34);
            // A row with only a title is 34 px high.
            float h = 34;
            if (!string.IsNullOrEmpty(desc))
            {
                // Text heights are measured once per width and text.
                string ck = Mathf.RoundToInt(textWidth) + "|" + desc;
                float dh;
                if (!_heightCache.TryGetValue(ck, out dh))
                {
                    // The cache is emptied once it passes 600 entries, so window resizes cannot
                    // grow it without end.
                    if (_heightCache.Count > 600) _heightCache.Clear();
                    dh = _desc.CalcHeight(new GUIContent(desc), textWidth);
                    _heightCache[ck] = dh;
                }
                // Title 26 px + text + 6 px, at least 48. Example: text 30 px high gives 62.
                h = Mathf.Max(48, 26 + dh + 6);
            }
            return GUILayoutUtility.GetRect(10, h, GUILayout.ExpandWidth(true));
        }

        private void RowText(Rect r, string title, string desc, float textWidth, bool hover, bool dim = false)
        {
            // Hover brightens the row by 5 %.
            RFill(r, Color.Lerp(_row, Color.white, hover ? 0.05f : 0f), 11);
            var c = GUI.color;
            // Dimmed rows draw their text at half alpha; the background above is not dimmed.
            if (dim) GUI.color = new Color(c.r, c.g, c.b, c.a * 0.5f);
            // Title 6 px from the top without a description, 5 px with one.
            GUI.Label(new Rect(r.x + 12, r.y + (string.IsNullOrEmpty(desc) ? 6 : 5), textWidth, 22), title, _lbl);
            if (!string.IsNullOrEmpty(desc))
                GUI.Label(new Rect(r.x + 12, r.y + 26, textWidth, r.height - 28), desc, _desc);
            GUI.color = c;
        }

        private void Switch(ConfigEntry<bool> e, string title, string desc, bool dim = false)
        {
            if (e == null) return;
            // 70 px reserved for the switch.
            var r = RowRect(desc, 70, out float tw);
            bool hover = r.Contains(Event.current.mousePosition);
            bool v = e.Value;
            if (Event.current.type == EventType.Repaint)
            {
                RowText(r, title, desc, tw, hover, dim);
                // A 46×26 track, 16 px from the right edge; the 22 px knob sits right when on,
                // left when off.
                var track = new Rect(r.xMax - 62f, r.center.y - 13f, 46f, 26f);
                RFill(track, v ? Color.Lerp(_row, _accent, 0.85f) : new Color(0.36f, 0.39f, 0.42f), 13);
                RFill(new Rect(v ? track.xMax - 24f : track.x + 2f, track.y + 2f, 22f, 22f), new Color(0.98f, 0.98f, 0.98f), 11);
            }
            // The whole row is the button; a click anywhere on it flips the value.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) Set(e, !v);
            GUILayout.Space(3);
        }

        private void Choice(ConfigEntryBase e, string title, string desc, object[] values, string[] labels, bool dim = false)
        {
            if (e == null) return;
            float total = 0;
            var widths = new float[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                // Each chip at least 64 px, text + 22 px, + 6 px gap.
                widths[i] = Mathf.Max(64, _btnText.CalcSize(new GUIContent(labels[i])).x + 22);
                total += widths[i] + 6;
            }
            var r = RowRect(desc, total, out float tw);
            bool hover = r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint) RowText(r, title, desc, tw, hover, dim);

            float x = r.xMax - total - 8;
            for (int i = 0; i < labels.Length; i++)
            {
                var b = new Rect(x, r.center.y - 14f, widths[i], 28);
                // A chip is on when the entry's boxed value equals its value.
                if (Chip(b, labels[i], Equals(e.BoxedValue, values[i]))) Set(e, values[i]);
                x += widths[i] + 6;
            }
            GUILayout.Space(3);
        }

        private bool Chip(Rect r, string label, bool on, bool locked = false)
        {
            bool hover = r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                // On: mixed toward the accent; off: slightly lighter on hover. Locked overrides
                // both with a darker fill.
                var fill = on ? Color.Lerp(_row, _accent, 0.45f) : Color.Lerp(_row, Color.white, hover ? 0.1f : 0.02f);
                if (locked) fill = Color.Lerp(_row, Color.black, hover ? 0.1f : 0.25f);
                ROutline(r, fill, on ? _accent : _line, 14);
                _btnText.normal.textColor = locked ? _dim : on ? Color.white : _text;
                // A locked theme's label stops short of its padlock chip.
                GUI.Label(locked ? new Rect(r.x, r.y, r.width - 14f, r.height) : r, label, _btnText);
            }
            // An invisible button over the chip reports the click.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // A rounded button at a fixed screen rectangle (used inline in a row).
        private bool ButtonAt(Rect r, string label, Color tone)
        {
            bool enabled = GUI.enabled;
            // No hover look while disabled.
            bool hover = enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                // A disabled button keeps its place and its reason, and says no with muted greys.
                var col = enabled ? tone : _dim;
                ROutline(r, Color.Lerp(_row, col, hover ? 0.38f : 0.22f), Color.Lerp(_row, col, 0.75f), 15);
                _btnText.normal.textColor = Color.Lerp(col, Color.white, 0.35f);
                GUI.Label(r, label, _btnText);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        private bool Button(string label, Color tone, float width)
        {
            // Takes a fixed width and a 32 px height from the layout.
            var r = GUILayoutUtility.GetRect(width, 32, GUILayout.Width(width), GUILayout.Height(32));
            bool hover = r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                ROutline(r, Color.Lerp(_row, tone, hover ? 0.38f : 0.22f), Color.Lerp(_row, tone, 0.75f), 15);
                _btnText.normal.textColor = Color.Lerp(tone, Color.white, 0.35f);
                GUI.Label(r, label, _btnText);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        private void SliderInt(ConfigEntry<int> e, string title, string desc, string unit = "", bool dim = false)
        {
            if (e == null) return;
            // Without a range on the entry, 0 to 100 is used.
            int min = 0, max = 100;
            var range = e.Description.AcceptableValues as AcceptableValueRange<int>;
            if (range != null) { min = range.MinValue; max = range.MaxValue; }
            float v = SliderRow(e, title, desc, e.Value, min, max, e.Value + unit, dim);
            // Rounded and clamped; written only when it changed.
            int n = Mathf.Clamp(Mathf.RoundToInt(v), min, max);
            if (n != e.Value) Set(e, n);
        }

        private void SliderFloat(ConfigEntry<float> e, string title, string desc, string fmt, string unit = "", bool dim = false)
        {
            if (e == null) return;
            float min = 0, max = 1;
            var range = e.Description.AcceptableValues as AcceptableValueRange<float>;
            if (range != null) { min = range.MinValue; max = range.MaxValue; }
            // Step from the format: "0" gives 1, "0.0" gives 0.1, anything else 0.05.
            float step = fmt == "0" ? 1f : fmt == "0.0" ? 0.1f : 0.05f;
            float v = SliderRow(e, title, desc, e.Value, min, max, e.Value.ToString(fmt) + unit, dim, false);
            // The entry's own value back (no drag, no typed number, no Reset) writes nothing.
            if (v == e.Value) return;
            // Snapped to the step from min. Example: min 0.4, raw 0.63 gives 0.4 + round(4.6) ×
            // 0.05 = 0.65.
            v = Mathf.Clamp(min + Mathf.Round((v - min) / step) * step, min, max);
            // Approximately keeps float noise from writing the setting every frame.
            if (!Mathf.Approximately(v, e.Value)) Set(e, v);
        }

        // Title and description on the left; slider, number box and reset button on the right.
        private float SliderRow(ConfigEntryBase e, string title, string desc, float value, float min, float max,
            string shown, bool dim, bool integer = true)
        {
            // Slider width is 36 % of the row, between 150 and 230 px.
            float sliderW = Mathf.Clamp(_rowWidth * 0.36f, 150, 230);
            // Control width = slider + 70 px box + 66 px reset + 16 px of gaps.
            var r = RowRect(desc, sliderW + 70 + 66 + 16, out float tw);
            bool hover = r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint) RowText(r, title, desc, tw, hover, dim);

            // Placed from the right: reset button, then the number box, then the slider track.
            float right = r.xMax - 8;
            var reset = new Rect(right - 66, r.center.y - 14f, 66, 28);
            var box = new Rect(reset.x - 70 - 6, r.center.y - 12f, 70, 24);
            var track = new Rect(box.x - sliderW - 6, r.center.y - 15f, sliderW, 30);

            // The slider runs first and the box second, so a number typed in the box wins in the
            // same event.
            value = Knob(track, value, min, max);
            value = ValueBox(e, box, value, min, max, shown, integer);
            bool isDef = Equals(e.BoxedValue, e.DefaultValue);
            bool wasOn = GUI.enabled;
            // The reset chip is disabled while the value is at its default.
            GUI.enabled = !isDef;
            if (Chip(reset, "Reset", false) && !isDef)
            {
                Set(e, e.DefaultValue);
                // The default is also returned, so the caller's compare does not write the old
                // value back.
                value = Convert.ToSingle(e.DefaultValue);
            }
            GUI.enabled = wasOn;
            GUILayout.Space(3);
            return value;
        }

        private float Knob(Rect r, float v, float min, float max)
        {
            // A new control id each call, in the same order every event; Passive, so it takes no
            // keyboard focus.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            // 12 px inset at each end, so the knob stays inside the track.
            float x0 = r.x + 12, w = Mathf.Max(1, r.width - 24);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && r.Contains(e.mousePosition))
                    {
                        // As the hot control, the knob keeps getting drags even outside its track.
                        GUIUtility.hotControl = id;
                        // Example: x0 100, w 200, mouse x 150 gives t 0.25; with range 0-20 that
                        // is 5.
                        v = Mathf.Lerp(min, max, Mathf.Clamp01((e.mousePosition.x - x0) / w));
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        v = Mathf.Lerp(min, max, Mathf.Clamp01((e.mousePosition.x - x0) / w));
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    // Releasing frees the hot control; EnsureStyles and the scale may change again
                    // after that.
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    // A range with min equal to max draws the knob at the start.
                    float t = Mathf.Approximately(max, min) ? 0f : Mathf.Clamp01((v - min) / (max - min));
                    float cy = r.center.y;
                    RFill(new Rect(x0, cy - 3f, w, 6f), Color.Lerp(_row, Color.white, 0.18f), 3);
                    // The filled part is at least 6 px, so it shows even at the minimum.
                    RFill(new Rect(x0, cy - 3f, Mathf.Max(6f, w * t), 6f), _accent, 3);
                    // The knob is 22 px, 23 on hover, 24 while held.
                    float kd = GUIUtility.hotControl == id ? 24f : r.Contains(e.mousePosition) ? 23f : 22f;
                    float kx = x0 + w * t;
                    // The shadow sits 1 px lower and is 2 px larger.
                    RFill(new Rect(kx - kd / 2f - 1, cy - kd / 2f + 1, kd + 2, kd + 2), new Color(0, 0, 0, 0.3f), 13);
                    RFill(new Rect(kx - kd / 2f, cy - kd / 2f, kd, kd), Color.white, 12);
                    break;
            }
            return v;
        }

        private void Hint(string text)
        {
            // Wrapped, dim text with 2 px below.
            GUILayout.Label(text, _hint);
            GUILayout.Space(2);
        }
        /// <summary>
        /// Description heights keyed by "width|text".
        /// </summary>
        private readonly Dictionary<string, float> _heightCache = new Dictionary<string, float>();
    }
}

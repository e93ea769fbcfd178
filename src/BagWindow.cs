/*
 * Builds a copy of the game's storage window on its own overlay canvas and fills its slot views
 * with the backpack's item slots. Tick, called each frame with the hotkey state, moves a small
 * state machine between hidden, solo, beside-storage and beside-station modes, following whether
 * the storage menu is open or a station's secondary slots are active. Show assigns slots and
 * buttons at once but waits a frame before measuring and placing, and keeps the window transparent
 * until then. Placement converts every rectangle into this canvas's local units, then scales and
 * shifts the copy between a floor above the hotbar and a ceiling near the top of the screen. The
 * buttons sort the backpack in place or move stacks between it and the open storage, and a static
 * hook reroutes quick-move targets while the window sits beside other slots.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Il2CppTMPro;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.UI.Phone;

namespace IxraVel;

// A twin of the game's storage window that shows the backpack.
//
// Two ways it opens:
//  - beside an open storage window or a station's slots, with SORT / STORE ALL / TAKE ALL;
//  - alone (the hotkey): the storage menu opens on the backpack itself, the game's own
//    container is hidden, and ours sits in the middle of the screen with SORT and DONE.
internal class BagWindow
{
    /// <summary>
    /// The copied grid is forced to this fixed row count, so the 45 backpack slot views lay out as
    /// 5 rows of 9 columns.
    /// </summary>
    private const int Rows = 5;
    /// <summary>
    /// A margin in our canvas units, multiplied by the window's current y scale wherever Floor,
    /// Ceiling and PlaceSide use it.
    /// </summary>
    private const float Pad = 8f;

    /// <summary>
    /// Solo is the hotkey-opened backpack alone, Side sits next to an open storage menu, and
    /// Station sits next to secondary slots shown while the storage menu is closed.
    /// </summary>
    private enum Mode { Hidden, Solo, Side, Station }

    // static: the Harmony patch carries no instance.
    private static BagWindow _current;

    private Mode _mode = Mode.Hidden;
    /// <summary>
    /// The overlay canvas made in Build; it parents the copied window, so destroying it in Reset
    /// takes the copy with it.
    /// </summary>
    private Canvas _canvas;
    /// <summary>
    /// Registered with the item UI manager in Build; Reset takes it out of the manager's list
    /// before destroying the canvas.
    /// </summary>
    private GraphicRaycaster _raycaster;
    private RectTransform _area;                 // our canvas rect
    private GameObject _root;
    /// <summary>
    /// The copy's RectTransform, whose localScale and anchoredPosition every placement method
    /// rewrites.
    /// </summary>
    private RectTransform _rt;
    /// <summary>
    /// Every ItemSlotUI in the copy, topped up to 45 in Build; view i shows backpack slot i.
    /// </summary>
    private readonly List<ItemSlotUI> _slots = new List<ItemSlotUI>();
    private TextMeshProUGUI _title, _info;
    private Button _sort, _store, _take, _done;
    /// <summary>
    /// The storage container's localScale at build time; Show resets to it, and PlaceAt and
    /// PlaceSide scale from it.
    /// </summary>
    private Vector3 _baseScale = Vector3.one;
    /// <summary>
    /// Local position and size of the copied close button; ArrangeButtons uses them as the button
    /// size and as the fallback spot.
    /// </summary>
    private Vector2 _doneHome;
    private Vector2 _doneSize;
    private Vector3 _windowScale = Vector3.one;  // the storage window's own scale; Hide puts it back
    /// <summary>
    /// The storage container's anchoredPosition recorded by PlaceSide; Hide restores it only while
    /// _windowMoved is true.
    /// </summary>
    private Vector2 _windowHome;
    private int _shownUsed = -1;                 // info label is set only when the count changes
    private bool _windowMoved;
    private int _placeIn;                        // Tick frames left until placement
    private CanvasGroup _fade;                   // fades in once the placement has run
    /// <summary>
    /// Width of the widest station slot in our units, found by StationSpan; PlaceStation enlarges
    /// our window up to 1.4 times to match it.
    /// </summary>
    private float _stationSlotW;
    /// <summary>
    /// The root canvas holding the station slots when it is neither ours nor the HUD's; only then
    /// can SlideStation move anything.
    /// </summary>
    private Canvas _stationCanvas;
    /// <summary>
    /// Parallel to _slidHomes: entry i is a slid child and its localPosition before the slide.
    /// </summary>
    private readonly List<Transform> _slidParts = new List<Transform>();
    private readonly List<Vector3> _slidHomes = new List<Vector3>();

    /// <summary>
    /// One four-element buffer shared by every GetWorldCorners call; each caller reads it before
    /// the next call overwrites it. Unity fills it bottom-left, top-left, top-right, bottom-right,
    /// so indices 0 and 2 are opposite corners.
    /// </summary>
    private static readonly Il2CppStructArray<Vector3> Corners = new Il2CppStructArray<Vector3>(4L);

    internal bool IsShown => _mode != Mode.Hidden;

    /// <summary>
    /// Side and Station both sit next to someone else's slots; QuickMoveTargets reroutes only in
    /// these modes.
    /// </summary>
    internal bool IsBeside => _mode == Mode.Side || _mode == Mode.Station;

    /// <summary>
    /// The most recently built instance is the one the static QuickMoveTargets reads.
    /// </summary>
    public BagWindow() { _current = this; }

    /// <summary>
    /// Tears down what Build made so the next Show builds afresh. Station parts are slid back
    /// before the mode is cleared.
    /// </summary>
    internal void Reset()
    {
        if (_raycaster != null)
        {
            // Errors from the manager's list are swallowed so the rest of the teardown still runs.
            try { Singleton<ItemUIManager>.Instance?._raycasters?.Remove(_raycaster); } catch { }
            _raycaster = null;
        }
        if (_canvas != null) { try { UnityEngine.Object.Destroy(_canvas.gameObject); } catch { } }
        SlideStationBack();
        _mode = Mode.Hidden;
        _canvas = null;
        _area = null;
        _root = null;
        _rt = null;
        _slots.Clear();
        _title = _info = null;
        _sort = _store = _take = _done = null;
        _windowMoved = false;
        _shownUsed = -1;
    }

    /// <summary>
    /// Counts backpack slots holding an item instance; returns 0 when there is no backpack or no
    /// slot list.
    /// </summary>
    internal static int UsedSlots()
    {
        int n = 0;
        var slots = Mod.Bag?.ItemSlots;
        if (slots != null)
            for (int i = 0; i < slots.Count; i++)
                if (slots[i]?.ItemInstance != null) n++;
        return n;
    }

    /// <summary>
    /// Order matters: first hide a mode whose trigger went away, then auto-show beside an opened
    /// storage menu or station, then handle the hotkey, then refresh and run pending placement.
    /// Because auto-show runs before the key check, pressing the key while a storage menu is open
    /// finds Side and does nothing.
    /// </summary>
    internal void Tick(bool keyDown)
    {
        var menu = Singleton<StorageMenu>.Instance;
        if (menu == null || Mod.Bag == null) return;
        var uim = Singleton<ItemUIManager>.Instance;
        // Station mode needs the storage menu closed while the item UI manager has quick move on
        // with at least one secondary slot.
        bool station = !menu.IsOpen && uim != null && uim.QuickMoveEnabled
            && uim.SecondarySlots != null && uim.SecondarySlots.Count > 0;

        switch (_mode)
        {
            case Mode.Solo:
            case Mode.Side:
                // Solo and Side last only as long as the storage menu; closing it by any route
                // hides ours on the next Tick.
                if (!menu.IsOpen) Hide(menu);
                break;
            case Mode.Station:
                if (!station) Hide(menu);
                break;
        }

        if (_mode == Mode.Hidden)
        {
            // An open menu found here is shown as Side; OpenSolo sets Solo itself in the same call
            // that opens the menu, so this check does not see it first.
            if (menu.IsOpen) Show(menu, Mode.Side);
            else if (station) Show(menu, Mode.Station);
        }

        if (keyDown)
        {
            if (_mode == Mode.Solo)
            {
                // The menu is closed before Hide, which then reads menu.Container to restore it.
                menu.Close();
                Hide(menu);
            }
            else if (_mode == Mode.Hidden)
            {
                OpenSolo(menu);
            }
        }

        if (_mode != Mode.Hidden)
        {
            Refresh();
            PlaceWhenReady(menu);
        }
    }

    /// <summary>
    /// Refuses while the menu is already open, the cursor is visible, the phone is open or the
    /// clipboard is equipped; otherwise opens the game's storage menu on the backpack itself and
    /// shows ours as Solo.
    /// </summary>
    internal void OpenSolo(StorageMenu menu)
    {
        if (menu.IsOpen || Cursor.visible) return;
        var phone = PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance;
        if (phone != null && phone.IsOpen) return;
        var clipboard = Singleton<ManagementClipboard>.Instance;
        if (clipboard != null && clipboard.IsEquipped) return;
        menu.Open("Backpack", string.Empty, Mod.Bag.Cast<IItemSlotOwner>(), (Il2CppSystem.Action)null);
        Show(menu, Mode.Solo);
    }

    /// <summary>
    /// If Build finds no container, _root stays null and the mode stays Hidden, so Tick tries again
    /// next frame.
    /// </summary>
    private void Show(StorageMenu menu, Mode mode)
    {
        if (_root == null) Build(menu);
        if (_root == null) return;
        _mode = mode;

        var bag = Mod.Bag.ItemSlots;
        for (int i = 0; i < _slots.Count; i++)
        {
            // Views past the backpack's slot count are hidden; a 30-slot backpack shows the first
            // 30 of the 45 views.
            bool used = i < bag.Count;
            _slots[i].gameObject.SetActive(used);
            if (used) _slots[i].AssignSlot(bag[i]);
        }

        // SORT shows in every mode, STORE ALL and TAKE ALL only beside a storage menu, DONE only
        // in Solo, so Station gets only SORT.
        Show(_sort, true);
        Show(_store, mode == Mode.Side);
        Show(_take, mode == Mode.Side);
        Show(_done, mode == Mode.Solo);

        // Scale and position return to base on each Show, so placement starts from the same state
        // rather than from the last one.
        _rt.localScale = _baseScale;
        _rt.anchoredPosition = Vector2.zero;
        _canvas.gameObject.SetActive(true);
        _root.SetActive(true);
        // Alpha 0 keeps the window invisible until PlaceWhenReady has positioned it.
        if (_fade != null) _fade.alpha = 0f;
        // -1 makes the next Refresh write the count label.
        _shownUsed = -1;
        Refresh();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_rt);
        // In Solo the game's own container shows the same backpack slots, so it is hidden and only
        // our copy appears.
        if (mode == Mode.Solo) menu.Container.gameObject.SetActive(false);
        _placeIn = 2;
    }

    /// <summary>
    /// Show sets _placeIn to 2 and Tick calls this in the same frame, taking it to 1; the next
    /// frame's Tick takes it to 0 and places. At 0 it returns at once, so placement runs once per
    /// Show.
    /// </summary>
    private void PlaceWhenReady(StorageMenu menu)
    {
        if (_placeIn <= 0) return;
        _placeIn--;
        if (_placeIn > 0) return;

        // Canvases and layout are forced current so the rects measured below are up to date.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_rt);
        // Buttons are arranged before placing because OurBounds includes them in the window's
        // size.
        ArrangeButtons();
        // Solo is centered on screen and limited to 94% of its width and 90% of its height.
        if (_mode == Mode.Solo) PlaceAt(new Vector2(0.5f, 0.5f), 0.94f, 0.9f);
        else if (_mode == Mode.Side) PlaceSide(menu);
        else PlaceStation();
        if (_fade != null) _fade.alpha = 1f;
    }

    /// <summary>
    /// Clears each slot view so it stops showing a backpack slot, and puts back the storage
    /// container's position and scale only if PlaceSide changed them.
    /// </summary>
    private void Hide(StorageMenu menu)
    {
        _mode = Mode.Hidden;
        SlideStationBack();
        if (_root != null) _root.SetActive(false);
        if (_canvas != null) _canvas.gameObject.SetActive(false);
        foreach (var s in _slots)
        {
            // Errors are ignored per view so one failing view does not stop the others.
            try { s.ClearSlot(); } catch { }
        }
        if (_windowMoved && menu.Container != null)
        {
            menu.Container.anchoredPosition = _windowHome;
            menu.Container.localScale = _windowScale;
        }
        _windowMoved = false;
    }

    /// <summary>
    /// Runs every Tick while shown. Copied views carry filter buttons, which are kept switched off,
    /// and the count label is rewritten only when the used count changes.
    /// </summary>
    private void Refresh()
    {
        foreach (var s in _slots)
        {
            var filter = s != null ? s.FilterButton : null;
            if (filter != null && filter.gameObject.activeSelf) filter.gameObject.SetActive(false);
        }

        int used = UsedSlots();
        if (used != _shownUsed && _info != null)
        {
            _shownUsed = used;
            // For example 12 used shows "12 / 45"; at 45 or more the text turns reddish instead of
            // light grey.
            _info.text = used + " / " + 45;
            _info.color = used >= 45 ? new Color(1f, 0.55f, 0.45f) : new Color(0.85f, 0.88f, 0.92f);
        }
    }

    private static void Show(Button b, bool on)
    {
        if (b != null) b.gameObject.SetActive(on);
    }

    /// <summary>
    /// Clones the storage container under a new overlay canvas whose scaler copies the game
    /// canvas's settings, so one unit on our canvas matches one on theirs. Parts of the clone are
    /// found through Twin by their path under the original.
    /// </summary>
    private void Build(StorageMenu menu)
    {
        var src = menu.Container;
        if (src == null) return;

        var gameCanvas = menu.Canvas != null ? menu.Canvas.rootCanvas : null;
        var go = new GameObject("IxraVelCanvas");
        _canvas = go.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Drawn one order above the game canvas, or at 50 when there is none.
        _canvas.sortingOrder = gameCanvas != null ? gameCanvas.sortingOrder + 1 : 50;
        var scaler = go.AddComponent<CanvasScaler>();
        var theirScaler = gameCanvas != null ? gameCanvas.GetComponent<CanvasScaler>() : null;
        if (theirScaler != null)
        {
            scaler.uiScaleMode = theirScaler.uiScaleMode;
            scaler.referenceResolution = theirScaler.referenceResolution;
            scaler.screenMatchMode = theirScaler.screenMatchMode;
            scaler.matchWidthOrHeight = theirScaler.matchWidthOrHeight;
            scaler.scaleFactor = theirScaler.scaleFactor;
        }
        _raycaster = go.AddComponent<GraphicRaycaster>();
        _area = go.GetComponent<RectTransform>();

        var uim = Singleton<ItemUIManager>.Instance;
        if (uim != null)
        {
            uim.AddRaycaster(_raycaster);
            // When the item UI manager's canvas is at or below ours, ours drops to one order below
            // it, so its content draws over ours.
            if (uim.Canvas != null && uim.Canvas.rootCanvas.sortingOrder <= _canvas.sortingOrder)
                _canvas.sortingOrder = uim.Canvas.rootCanvas.sortingOrder - 1;
        }

        _root = UnityEngine.Object.Instantiate(src.gameObject, go.transform);
        _root.name = "IxraVelWindow";
        _root.SetActive(true);
        _rt = _root.GetComponent<RectTransform>();
        var size = src.rect.size;
        _rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 0.5f);
        // A container smaller than 10 units on either axis gets a 1200 by 800 fallback size.
        _rt.sizeDelta = size.x > 10f && size.y > 10f ? size : new Vector2(1200f, 800f);
        // The CanvasGroup drives the fade in Show and PlaceWhenReady; an existing one is reused.
        _fade = _root.GetComponent<CanvasGroup>() ?? _root.AddComponent<CanvasGroup>();
        _baseScale = src.localScale;

        // Inactive views are included, so the copy keeps all the slot views the original had.
        foreach (var s in _root.GetComponentsInChildren<ItemSlotUI>(true))
        {
            Clean(s);
            _slots.Add(s);
        }

        var grid = Twin(menu.SlotGridLayout != null ? menu.SlotGridLayout.transform : null, src);
        if (_slots.Count > 0 && grid != null)
        {
            var first = _slots[0].gameObject;
            // New views are cloned from the first one into the grid until there are 45; a clone
            // that already had more keeps them all.
            while (_slots.Count < 45)
            {
                var s = UnityEngine.Object.Instantiate(first, grid).GetComponent<ItemSlotUI>();
                Clean(s);
                _slots.Add(s);
            }
            var layout = grid.GetComponent<GridLayoutGroup>();
            if (layout != null)
            {
                layout.constraint = GridLayoutGroup.Constraint.FixedRowCount;
                layout.constraintCount = Rows;
            }
        }

        _title = Label(Twin(menu.TitleLabel != null ? menu.TitleLabel.transform : null, src));
        _info = Label(Twin(menu.SubtitleLabel != null ? menu.SubtitleLabel.transform : null, src));
        if (_title != null) _title.text = "Backpack";
        if (_info != null) _info.gameObject.SetActive(true);

        // DONE keeps the copied close button itself; SORT, STORE ALL and TAKE ALL are clones in
        // the same parent, which ArrangeButtons needs to lay them in one row.
        var closeHolder = Twin(menu.CloseButtonContainer != null ? menu.CloseButtonContainer.transform : null, src);
        var close = closeHolder != null ? closeHolder.GetComponentInChildren<Button>(true) : null;
        if (close != null)
        {
            closeHolder.gameObject.SetActive(true);
            // DONE only closes the storage menu; the next Tick sees it closed and hides ours.
            _done = Rewire(close, "DONE", () =>
            {
                var m = Singleton<StorageMenu>.Instance;
                if (m != null && m.IsOpen) m.Close();
            }, false);
            _sort = Rewire(Copy(close), "SORT", SortBag, false);
            _store = Rewire(Copy(close), "STORE ALL", () => MoveAll(true), false);
            _take = Rewire(Copy(close), "TAKE ALL", () => MoveAll(false), false);
            var doneRt = close.GetComponent<RectTransform>();
            _doneHome = doneRt.localPosition;
            _doneSize = doneRt.rect.size;
        }

        // Built hidden; Show activates canvas and window.
        _root.SetActive(false);
        go.SetActive(false);
        Mod.Log.Msg("Backpack window ready (" + _slots.Count + " slots).");
    }

    /// <summary>
    /// Empties a copied view: clears its slot, destroys item visuals left in its container and
    /// drops its ItemUI reference. DestroyImmediate removes the children before Build clones
    /// further views from this one.
    /// </summary>
    private static void Clean(ItemSlotUI ui)
    {
        if (ui == null) return;
        try { ui.ClearSlot(); } catch { }
        var container = ui.ItemContainer;
        if (container != null)
            for (int i = container.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(container.GetChild(i).gameObject);
        ui._ItemUI_k__BackingField = null;
        if (ui.FilterButton != null) ui.FilterButton.gameObject.SetActive(false);
    }

    private static Button Copy(Button b)
    {
        return UnityEngine.Object.Instantiate(b.gameObject, b.transform.parent).GetComponent<Button>();
    }

    /// <summary>
    /// Replaces the click event with a fresh one, dropping listeners copied from the close button,
    /// so only onClick runs. The label auto-sizes between its current size and at most 10, so
    /// longer words shrink instead of spilling.
    /// </summary>
    private static Button Rewire(Button b, string text, Action onClick, bool dark)
    {
        b.onClick = new Button.ButtonClickedEvent();
        // The managed Action is converted to a UnityAction for the IL2CPP event.
        b.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(onClick));
        var label = b.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
        {
            float fontSize = label.fontSize;
            label.text = text;
            label.enableAutoSizing = true;
            label.fontSizeMax = fontSize;
            label.fontSizeMin = Math.Min(10f, fontSize);
        }
        if (dark && b.targetGraphic != null)
            b.targetGraphic.color = new Color(0.36f, 0.39f, 0.44f, 1f);
        return b;
    }

    private static TextMeshProUGUI Label(Transform t)
    {
        if (t == null) return null;
        return t.GetComponent<TextMeshProUGUI>();
    }

    // The same part in our copy, found by its path under the original.
    private Transform Twin(Transform part, Transform original)
    {
        // The path runs from part up to, but not including, original; a part at
        // Container/Grid/Slot becomes "Grid/Slot" under _root. When part is the original itself
        // the path is empty and null returns.
        if (part == null || _root == null) return null;
        var path = new List<string>();
        for (var t = part; t != null && t != original; t = t.parent)
            path.Insert(0, t.name);
        if (path.Count == 0) return null;
        return _root.transform.Find(string.Join("/", path));
    }

    /// <summary>
    /// Goes through screen space: the source canvas's camera is used unless it is an overlay, and
    /// our overlay canvas takes a null camera for the way back into _area's local space.
    /// </summary>
    private Vector2 ToOurs(Vector3 world, Canvas from)
    {
        var screen = RectTransformUtility.WorldToScreenPoint(
            from != null && from.renderMode != RenderMode.ScreenSpaceOverlay ? from.worldCamera : null, world);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_area, screen, (Camera)null, out var local);
        return local;
    }

    /// <summary>
    /// Widens the min/max box by r's four corners in our units. heightOnly lets labels add height
    /// but not width, so long text does not widen the measured window.
    /// </summary>
    private void Grow(RectTransform r, Canvas from, ref Vector2 min, ref Vector2 max, bool heightOnly = false)
    {
        r.GetWorldCorners(Corners);
        for (int i = 0; i < 4; i++)
        {
            var p = ToOurs(Corners[i], from);
            if (!heightOnly)
            {
                min.x = Math.Min(min.x, p.x);
                max.x = Math.Max(max.x, p.x);
            }
            min.y = Math.Min(min.y, p.y);
            max.y = Math.Max(max.y, p.y);
        }
    }

    /// <summary>
    /// Box in our units around active slots, buttons and labels (height only). Returns true only
    /// when a slot is active; with none, the box stays inverted at MaxValue/MinValue.
    /// </summary>
    private bool OurBounds(out Vector2 min, out Vector2 max)
    {
        min = new Vector2(float.MaxValue, float.MaxValue);
        max = new Vector2(float.MinValue, float.MinValue);
        bool any = false;
        foreach (var s in _slots)
        {
            if (s != null && s.gameObject.activeInHierarchy)
            {
                Grow(s.GetComponent<RectTransform>(), _canvas, ref min, ref max, false);
                any = true;
            }
        }
        foreach (var b in new[] { _sort, _store, _take, _done })
        {
            if (b != null && b.gameObject.activeInHierarchy)
                Grow(b.GetComponent<RectTransform>(), _canvas, ref min, ref max, false);
        }
        foreach (var l in new[] { _title, _info })
        {
            if (l != null && l.gameObject.activeInHierarchy)
                Grow(l.rectTransform, _canvas, ref min, ref max, true);
        }
        return any;
    }

    /// <summary>
    /// Top edge of the active slots in our units; PlaceSide lines it up with the storage slots'
    /// top.
    /// </summary>
    private float OurSlotTop()
    {
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        foreach (var s in _slots)
        {
            if (s != null && s.gameObject.activeInHierarchy)
                Grow(s.GetComponent<RectTransform>(), _canvas, ref min, ref max, false);
        }
        return max.y;
    }

    /// <summary>
    /// Box in our units around the storage menu's active slot views, and slotW, the width of the
    /// first active one; false when none is active.
    /// </summary>
    private bool TheirSlots(StorageMenu menu, out Vector2 min, out Vector2 max, out float slotW)
    {
        min = new Vector2(float.MaxValue, float.MaxValue);
        max = new Vector2(float.MinValue, float.MinValue);
        slotW = 0f;
        var from = menu.Canvas;
        bool any = false;
        foreach (var s in menu.SlotsUIs)
        {
            if (s == null || !s.gameObject.activeInHierarchy) continue;
            var rt = s.GetComponent<RectTransform>();
            Grow(rt, from, ref min, ref max, false);
            if (slotW <= 0f)
            {
                rt.GetWorldCorners(Corners);
                slotW = Math.Abs(ToOurs(Corners[2], from).x - ToOurs(Corners[0], from).x);
            }
            any = true;
        }
        return any;
    }

    // Lines the shown buttons up in a row, centered below our slots.
    private void ArrangeButtons()
    {
        // All buttons share DONE's parent, and positions below are in that parent's local space.
        if (_done == null) return;
        var parent = _done.transform.parent;
        if (parent == null) return;

        var buttons = new List<RectTransform>();
        // activeSelf is used, so the choices made in Show decide which buttons take part.
        foreach (var b in new[] { _sort, _store, _take, _done })
            if (b != null && b.gameObject.activeSelf) buttons.Add(b.GetComponent<RectTransform>());
        if (buttons.Count == 0) return;

        float left = float.MaxValue, right = float.MinValue, bottom = float.MaxValue;
        foreach (var s in _slots)
        {
            if (s == null || !s.gameObject.activeInHierarchy) continue;
            s.GetComponent<RectTransform>().GetWorldCorners(Corners);
            for (int i = 0; i < 4; i++)
            {
                var p = parent.InverseTransformPoint(Corners[i]);
                left = Math.Min(left, p.x);
                right = Math.Max(right, p.x);
                bottom = Math.Min(bottom, p.y);
            }
        }

        // Falls back to 150 by 40 when the close button's size was not usable.
        float w = _doneSize.x > 1f ? _doneSize.x : 150f;
        float h = _doneSize.y > 1f ? _doneSize.y : 40f;
        float gap = w * 0.12f;
        float cx = left < right ? (left + right) / 2f : _doneHome.x;
        // The row sits below the lowest slot edge; with h 40 its center is 24 + 20 = 44 down,
        // leaving a 24-unit gap above the buttons.
        float y = bottom < float.MaxValue ? bottom - h * 0.6f - h / 2f : _doneHome.y;
        // With three 150-wide buttons the gap is 18 and total 486, so centers land at cx - 168, cx
        // and cx + 168.
        float total = buttons.Count * w + (buttons.Count - 1) * gap;
        for (int i = 0; i < buttons.Count; i++)
        {
            buttons[i].SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
            buttons[i].SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
            buttons[i].localPosition = new Vector3(cx - total / 2f + w / 2f + i * (w + gap), y, 0f);
        }
    }

    // The lowest we may go: above the player's hotbar slots, or a fixed share of the screen.
    private float Floor()
    {
        var area = _area.rect;
        float top = float.MinValue;
        try
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            var invSlots = inv != null ? inv.GetAllInventorySlots() : null;
            if (invSlots != null)
            {
                // Looks at every active slot view in the scene that is not ours and is bound to
                // one of the player's inventory slots, keeping the highest top edge in our units.
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<ItemSlotUI>()))
                {
                    var s = o?.TryCast<ItemSlotUI>();
                    if (s == null || !s.gameObject.activeInHierarchy || s.assignedSlot == null
                        || _slots.Contains(s) || !invSlots.Contains(s.assignedSlot)) continue;
                    var c = s.GetComponentInParent<Canvas>();
                    s.GetComponent<RectTransform>().GetWorldCorners(Corners);
                    for (int i = 0; i < 4; i++)
                        top = Math.Max(top, ToOurs(Corners[i], c != null ? c.rootCanvas : null).y);
                }
            }
        }
        catch { }
        // With none found, or an edge above screen center, the floor falls back to 11% of the
        // height above the bottom: 118.8 on a 1080-tall canvas.
        if (top == float.MinValue || top > area.center.y) top = area.yMin + area.height * 0.11f;
        // Adds 1.5% of the height and the scaled pad; on 1080 that is 16.2 + 8 times the y scale.
        return top + area.height * 0.015f + Pad * _rt.localScale.y;
    }

    /// <summary>
    /// Leaves freeTop of the height free at the top plus the scaled pad; Ceiling(0.03) on a
    /// 1080-tall canvas is 32.4 + 8 times the y scale below the top.
    /// </summary>
    private float Ceiling(float freeTop)
    {
        return _area.rect.yMax - _area.rect.height * freeTop - Pad * _rt.localScale.y;
    }

    /// <summary>
    /// If the window is taller than the room and the room exceeds 50, it is scaled down to fit,
    /// after which Floor is recomputed because the pad depends on scale. Then it shifts up when
    /// below the floor, otherwise down when above the ceiling; the floor wins when both apply.
    /// </summary>
    private void KeepBetween(float floor, float ceiling)
    {
        if (!OurBounds(out var min, out var max)) return;
        float height = max.y - min.y;
        float room = ceiling - floor;
        if (height > room && room > 50f)
        {
            _rt.localScale = _rt.localScale * (room / height);
            OurBounds(out min, out max);
            floor = Floor();
            ceiling = Math.Max(floor + 50f, ceiling);
        }
        if (min.y < floor)
        {
            _rt.anchoredPosition += new Vector2(0f, floor - min.y);
            return;
        }
        if (max.y > ceiling) _rt.anchoredPosition += new Vector2(0f, ceiling - max.y);
    }

    /// <summary>
    /// Scales from base to fit maxW and maxH as shares of the canvas, never above base, then
    /// centers the box on spot given as canvas fractions and keeps it between floor and ceiling.
    /// </summary>
    private void PlaceAt(Vector2 spot, float maxW, float maxH)
    {
        if (!OurBounds(out var min, out var max)) return;
        var area = _area.rect;
        // The box was measured at base scale, which Show restored, so this fit applies directly to
        // _baseScale.
        float fit = Math.Min(1f, Math.Min(area.width * maxW / (max.x - min.x), area.height * maxH / (max.y - min.y)));
        _rt.localScale = _baseScale * fit;
        OurBounds(out min, out max);
        var target = new Vector2(area.xMin + area.width * spot.x, area.yMin + area.height * spot.y);
        // _rt is a direct child of _area, so a difference in _area's local units moves
        // anchoredPosition by the same amount.
        _rt.anchoredPosition += target - (min + max) / 2f;
        KeepBetween(Floor(), Ceiling(0.03f));
    }

    /// <summary>
    /// Measures how far the station reaches, picks the side with more room, may slide the station's
    /// canvas left when the right is too tight, then scales and places ours, keeping the top 22% of
    /// the screen free.
    /// </summary>
    private void PlaceStation()
    {
        // Any earlier slide is undone first so measuring sees the station at home.
        SlideStationBack();
        var area = _area.rect;
        float sMin = float.MaxValue, sMax = float.MinValue;
        float slotMin = float.MaxValue, slotMax = float.MinValue;
        // If StationSpan fails or finds nothing, the bounds stay inverted and the middle 30% of
        // the screen stands in for the station.
        try { StationSpan(ref sMin, ref sMax, ref slotMin, ref slotMax); } catch { }
        if (sMin > sMax)
        {
            sMin = area.center.x - area.width * 0.15f;
            sMax = area.center.x + area.width * 0.15f;
        }

        float margin = area.width * 0.02f;
        float gap = area.width * 0.03f;
        float leftRoom = sMin - gap - (area.xMin + margin);
        float rightRoom = area.xMax - margin - (sMax + gap);
        bool slotsOnly = false;
        float wholeMin = sMin, wholeMax = sMax;
        // When even the wider side is under a quarter of the width (480 on 1920), only the slot
        // columns count as the station, so ours may cover the panel around them.
        if (Math.Max(leftRoom, rightRoom) < area.width * 0.25f && slotMin <= slotMax)
        {
            slotsOnly = true;
            sMin = slotMin;
            sMax = slotMax;
            leftRoom = sMin - gap - (area.xMin + margin);
            rightRoom = area.xMax - margin - (sMax + gap);
        }

        float ceiling = Ceiling(0.22f);
        float floor = Floor();
        if (!OurBounds(out var min, out var max)) return;

        float ourSlotW = OurSlotWidth();
        if (_stationSlotW > 0f && ourSlotW > 0f)
        {
            // The ratio is clamped to 1..1.4 and applied only above 1.02; station slots 80 wide
            // against ours 64 give 1.25.
            float grow = Math.Max(1f, Math.Min(1.4f, _stationSlotW / ourSlotW));
            if (grow > 1.02f)
            {
                _rt.localScale = _rt.localScale * grow;
                OurBounds(out min, out max);
            }
        }

        var scale = _rt.localScale;
        // needW is the width ours would take after shrinking to the vertical room.
        float needW = (max.x - min.x) * Math.Min(1f, (ceiling - floor) / (max.y - min.y));
        bool slid = false;
        // Sliding needs the station's own canvas and is not done in slots-only mode.
        if (rightRoom < needW && _stationCanvas != null && !slotsOnly)
        {
            // Moves the station left just enough for the right room to reach needW, but never puts
            // its left edge past 13% of the width. With the left edge as 0 and width 1920: sMin
            // 600, needW 700, rightRoom 500 gives max(249.6, 400) - 600 = -200.
            float dx = Math.Max(area.xMin + area.width * 0.13f, sMin - (needW - rightRoom)) - sMin;
            // Moves under one unit are skipped.
            if (dx < -1f)
            {
                SlideStation(dx);
                sMin += dx;
                sMax += dx;
                slid = true;
                leftRoom = sMin - gap - (area.xMin + margin);
                rightRoom = area.xMax - margin - (sMax + gap);
            }
        }

        // Left is chosen only without a slide and when its room beats the right by over 25%; 500
        // against 420 stays right, since 420 × 1.25 = 525.
        bool goLeft = !slid && leftRoom > rightRoom * 1.25f;
        // A floor of 60 keeps the fit above zero even when there is no room.
        float room = Math.Max(60f, goLeft ? leftRoom : rightRoom);
        float fit = Math.Min(1f, Math.Min(room / (max.x - min.x), (ceiling - floor) / (max.y - min.y)));
        _rt.localScale = scale * fit;
        OurBounds(out min, out max);
        float moveX = goLeft ? sMin - gap - max.x : sMax + gap - min.x;
        // Vertically centered between floor and ceiling.
        float moveY = (ceiling + floor) / 2f - (min.y + max.y) / 2f;
        _rt.anchoredPosition += new Vector2(moveX, moveY);
        KeepBetween(Floor(), Ceiling(0.22f));

        Mod.Log.Msg(string.Format("Beside {0}: station {1:0}..{2:0} of {3:0}{4}{5}, backpack size x{6:0.00}", new object[]
        {
            _stationCanvas != null ? _stationCanvas.name : "screen",
            sMin - area.xMin,
            sMax - area.xMin,
            area.width,
            slotsOnly ? string.Format(" (slots only; whole screen {0:0}..{1:0})", wholeMin - area.xMin, wholeMax - area.xMin) : "",
            slid ? ", slid left" : "",
            _rt.localScale.x / Math.Max(0.0001f, _baseScale.x)
        }));
    }

    // How far the station's slots and the panel around them reach across the screen.
    private void StationSpan(ref float sMin, ref float sMax, ref float slotMin, ref float slotMax)
    {
        // Cleared each call so values from an earlier station do not carry over.
        _stationCanvas = null;
        _stationSlotW = 0f;
        var uim = Singleton<ItemUIManager>.Instance;
        var secondary = uim != null ? uim.SecondarySlots : null;
        if (secondary == null) return;

        Canvas hud = null;
        try { hud = Singleton<HUD>.Instance != null ? Singleton<HUD>.Instance.canvas : null; } catch { }

        var seen = new List<Transform>();
        // Only active views bound to one of the manager's secondary slots count, and ours are
        // excluded.
        foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<ItemSlotUI>()))
        {
            var s = o?.TryCast<ItemSlotUI>();
            if (s == null || !s.gameObject.activeInHierarchy || s.assignedSlot == null
                || _slots.Contains(s) || !secondary.Contains(s.assignedSlot)) continue;

            var c = s.GetComponentInParent<Canvas>();
            var root = c != null ? c.rootCanvas : null;
            var rt = s.GetComponent<RectTransform>();
            // Each slot widens both the whole span and the slots-only span.
            Spread(rt, root, ref sMin, ref sMax);
            Spread(rt, root, ref slotMin, ref slotMax);
            _stationSlotW = Math.Max(_stationSlotW, WidthInOurs(rt, root));

            Transform panel;
            // A slot on a canvas of its own, neither ours nor the HUD's, makes that whole canvas
            // the panel and the canvas to slide. Otherwise the panel is the largest ancestor below
            // the root canvas that is not screen-sized.
            if (root != null && root != _canvas && (hud == null || root != hud.rootCanvas))
            {
                panel = root.transform;
                _stationCanvas = root;
            }
            else
            {
                panel = s.transform;
                for (var p = s.transform.parent; p != null && (root == null || p != root.transform); p = p.parent)
                {
                    var prt = p.TryCast<RectTransform>();
                    if (prt == null || ScreenSized(prt, root)) break;
                    panel = p;
                }
            }

            // Each panel is scanned once even when many slots share it.
            if (seen.Contains(panel)) continue;
            seen.Add(panel);
            // Visible graphics widen the span: text by its rendered text bounds rather than its
            // rect, other graphics only under a Selectable and when not screen-sized.
            foreach (var g in panel.GetComponentsInChildren<Graphic>(false))
            {
                // Disabled, inactive or nearly transparent graphics (alpha under 0.05) are
                // skipped.
                if (g == null || !g.enabled || !g.gameObject.activeInHierarchy || g.color.a < 0.05f) continue;
                var grt = g.rectTransform;
                if (grt == null) continue;
                var text = g.TryCast<TMP_Text>();
                if (text != null)
                {
                    if (string.IsNullOrEmpty(text.text)) continue;
                    var bounds = text.textBounds;
                    if (bounds.size.x <= 0.01f) continue;
                    float a = ToOurs(grt.TransformPoint(bounds.min), root).x;
                    float b = ToOurs(grt.TransformPoint(bounds.max), root).x;
                    sMin = Math.Min(sMin, Math.Min(a, b));
                    sMax = Math.Max(sMax, Math.Max(a, b));
                }
                else if (g.GetComponentInParent<Selectable>() != null && !ScreenSized(grt, root))
                {
                    Spread(grt, root, ref sMin, ref sMax);
                }
            }
        }
    }

    /// <summary>
    /// Corners 0 and 2 are opposite, so their x difference is the width in our units.
    /// </summary>
    private float WidthInOurs(RectTransform rt, Canvas from)
    {
        rt.GetWorldCorners(Corners);
        return Math.Abs(ToOurs(Corners[2], from).x - ToOurs(Corners[0], from).x);
    }

    /// <summary>
    /// Width of the first active slot view, or 0 when none is active.
    /// </summary>
    private float OurSlotWidth()
    {
        foreach (var s in _slots)
            if (s != null && s.gameObject.activeInHierarchy)
                return WidthInOurs(s.GetComponent<RectTransform>(), _canvas);
        return 0f;
    }

    // Moves the station canvas's children sideways by dx of our units; SlideStationBack undoes it.
    private void SlideStation(float dx)
    {
        var c = _stationCanvas;
        if (c == null) return;
        var crt = c.GetComponent<RectTransform>();
        if (crt == null) return;

        // dx is turned into screen pixels through our canvas, then into a world move on the
        // station canvas by projecting screen center and center plus dx onto its plane, so camera
        // canvases work too.
        float screenDx = _area.TransformVector(new Vector3(dx, 0f, 0f)).x;
        var cam = c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
        var center = new Vector2(Screen.width / 2f, Screen.height / 2f);
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(crt, center, cam, out var from)) return;
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(crt, center + new Vector2(screenDx, 0f), cam, out var to)) return;
        var move = to - from;

        // The canvas's children move, not the canvas; each is recorded before moving so
        // SlideStationBack can restore it.
        for (int i = 0; i < crt.childCount; i++)
        {
            var child = crt.GetChild(i);
            if (child == null) continue;
            _slidParts.Add(child);
            _slidHomes.Add(child.localPosition);
            child.position += move;
        }
    }

    /// <summary>
    /// Restores each recorded child's localPosition; destroyed or failing parts are skipped.
    /// Clearing the lists makes a second call do nothing.
    /// </summary>
    private void SlideStationBack()
    {
        for (int i = 0; i < _slidParts.Count; i++)
        {
            try
            {
                if (_slidParts[i] != null) _slidParts[i].localPosition = _slidHomes[i];
            }
            catch { }
        }
        _slidParts.Clear();
        _slidHomes.Clear();
    }

    /// <summary>
    /// Like Grow but for x only.
    /// </summary>
    private void Spread(RectTransform rt, Canvas from, ref float sMin, ref float sMax)
    {
        rt.GetWorldCorners(Corners);
        for (int i = 0; i < 4; i++)
        {
            float x = ToOurs(Corners[i], from).x;
            sMin = Math.Min(sMin, x);
            sMax = Math.Max(sMax, x);
        }
    }

    /// <summary>
    /// True when wider than 60% or taller than 70% of our canvas; used to stop at full-screen
    /// backdrops.
    /// </summary>
    private bool ScreenSized(RectTransform rt, Canvas from)
    {
        rt.GetWorldCorners(Corners);
        var a = ToOurs(Corners[0], from);
        var b = ToOurs(Corners[2], from);
        var area = _area.rect;
        return Math.Abs(b.x - a.x) > area.width * 0.6f || Math.Abs(b.y - a.y) > area.height * 0.7f;
    }

    // Storage window and backpack side by side, centered where the storage slots were.
    private void PlaceSide(StorageMenu menu)
    {
        var window = menu.Container;
        if (menu.SlotContainer != null) LayoutRebuilder.ForceRebuildLayoutImmediate(menu.SlotContainer);
        // With no visible storage slots, ours goes to the right-hand side instead.
        if (!TheirSlots(menu, out var tMin, out var tMax, out var slotW))
        {
            PlaceAt(new Vector2(0.75f, 0.5f), 0.45f, 0.85f);
            return;
        }
        if (!OurBounds(out var oMin, out var oMax)) return;

        float theirFactor = menu.Canvas != null ? menu.Canvas.rootCanvas.scaleFactor : 1f;
        // Converts our units to the storage canvas's: our scale factor 1.5 against theirs 1.0
        // gives 1.5.
        float toTheirs = theirFactor > 0f ? _canvas.scaleFactor / theirFactor : 1f;
        // Recorded before any change so Hide can restore it.
        _windowHome = window.anchoredPosition;
        _windowScale = window.localScale;
        _windowMoved = true;

        var area = _area.rect;
        // The gap between the two is 80% of one storage slot's width.
        float gap = slotW * 0.8f;
        float center = (tMin.x + tMax.x) / 2f;
        float width = tMax.x - tMin.x + gap + (oMax.x - oMin.x);
        float height = Ceiling(0.03f) - Floor() - 2 * Pad * _rt.localScale.y;
        // Both windows shrink by one shared fit: total width within 95% of the screen and our
        // height within the floor-to-ceiling room, taken as at least 100.
        float fit = Math.Min(1f, Math.Min(area.width * 0.95f / width, Math.Max(100f, height) / (oMax.y - oMin.y)));
        window.localScale = _windowScale * fit;
        _rt.localScale = _baseScale * fit;

        // Measured again after scaling; the gap shrinks by the same fit.
        TheirSlots(menu, out tMin, out tMax, out _);
        OurBounds(out oMin, out oMax);
        float total = tMax.x - tMin.x + gap * fit + (oMax.x - oMin.x);
        float left = center - total / 2f;
        // The storage window moves so its slots start at left; ours follows after the gap with its
        // slot top level with theirs.
        window.anchoredPosition += new Vector2((left - tMin.x) * toTheirs, 0f);
        _rt.anchoredPosition += new Vector2(left + (tMax.x - tMin.x) + gap * fit - oMin.x, tMax.y - OurSlotTop());
        KeepBetween(Floor(), Ceiling(0.03f));
    }

    /// <summary>
    /// The sort key: the definition's name, the ID when there is no definition, or empty on error.
    /// </summary>
    private static string NameOf(ItemInstance item)
    {
        try
        {
            return item.Definition != null ? item.Definition.Name : item.ID;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Takes copies of every movable stack out of the backpack and empties those slots, sorts the
    /// copies by name ignoring case, and reinserts each through the game's set insertion so
    /// matching items can merge. Locked and removal-locked slots keep their items and place.
    /// </summary>
    private static void SortBag()
    {
        var slots = Mod.Bag?.ItemSlots;
        if (slots == null) return;

        var items = new List<ItemInstance>();
        for (int i = 0; i < slots.Count; i++)
        {
            var s = slots[i];
            if (s?.ItemInstance != null && !s.IsLocked && !s.IsRemovalLocked)
            {
                // The copy is taken before the slot is cleared.
                items.Add(s.ItemInstance.GetCopy(s.Quantity));
                s.ClearStoredInstance(false);
            }
        }
        items.Sort((a, b) => string.Compare(NameOf(a), NameOf(b), StringComparison.OrdinalIgnoreCase));

        foreach (var item in items)
        {
            int qty = item.Quantity;
            // The count before insertion shows how much a partial insert actually added.
            int before = CountIn(slots, item);
            int left = qty;
            try
            {
                if (ItemSlot.TryInsertItemIntoSet(slots, item.GetCopy(qty))) continue;
                // For example 20 items with 12 landed leave 8 to place by hand.
                left = qty - Math.Max(0, CountIn(slots, item) - before);
            }
            catch (Exception e)
            {
                Mod.Log.Warning("Sort: " + NameOf(item) + " goes back as it was (" + e.Message + ")");
                left = qty - Math.Max(0, CountIn(slots, item) - before);
            }
            if (left <= 0) continue;

            // The leftover goes whole into the first empty unlocked slot; if there is none an
            // error is logged.
            bool placed = false;
            for (int i = 0; i < slots.Count && !placed; i++)
            {
                if (slots[i].ItemInstance == null && !slots[i].IsLocked)
                {
                    slots[i].SetStoredItem(item.GetCopy(left), false);
                    placed = true;
                }
            }
            if (!placed) Mod.Log.Error("Sort could not place " + NameOf(item) + " x" + left);
        }
    }

    /// <summary>
    /// Works only while the storage menu is open. For each movable source stack it inserts as much
    /// as Room says fits, measures what landed by the change in count, and removes only that much
    /// from the source.
    /// </summary>
    private static void MoveAll(bool toStorage)
    {
        var uim = Singleton<ItemUIManager>.Instance;
        var menu = Singleton<StorageMenu>.Instance;
        var storage = uim != null ? uim.SecondarySlots : null;
        if (Mod.Bag == null || storage == null || menu == null || !menu.IsOpen) return;

        var from = toStorage ? Mod.Bag.ItemSlots : storage;
        var to = toStorage ? storage : Mod.Bag.ItemSlots;
        int moved = 0;
        for (int i = 0; i < from.Count; i++)
        {
            var s = from[i];
            if (s?.ItemInstance == null || s.IsLocked || s.IsRemovalLocked) continue;
            var item = s.ItemInstance;
            int qty = s.Quantity;
            // A stack of 30 with room for 20 inserts 20; if the count rises by 20 the source drops
            // to 10.
            int amount = Math.Min(qty, Room(to, item));
            if (amount <= 0) continue;
            int before = CountIn(to, item);
            ItemSlot.TryInsertItemIntoSet(to, item.GetCopy(amount));
            int landed = Math.Min(qty, Math.Max(0, CountIn(to, item) - before));
            if (landed > 0)
            {
                if (landed >= qty) s.ClearStoredInstance(false);
                else s.ChangeQuantity(-landed, false);
                moved++;
            }
        }
        Mod.Log.Msg((toStorage ? "Stored " : "Took ") + moved + " stack(s).");
    }

    /// <summary>
    /// Total quantity in the list that can stack with item.
    /// </summary>
    private static int CountIn(Il2CppSystem.Collections.Generic.List<ItemSlot> list, ItemInstance item)
    {
        int n = 0;
        for (int i = 0; i < list.Count; i++)
        {
            var s = list[i];
            if (s?.ItemInstance != null && s.ItemInstance.CanStackWith(item, false)) n += s.Quantity;
        }
        return n;
    }

    // Quick move: from the backpack goes to the storage; from the storage, when it
    // does not all fit in the player's inventory, the backpack slots come after it.
    public static void QuickMoveTargets(ItemUIManager __instance, ItemSlot sourceSlot, ref Il2CppSystem.Collections.Generic.List<ItemSlot> __result)
    {
        // From a backpack slot, targets become the storage slots. From a storage slot whose stack
        // does not fit the given targets, the backpack slots are appended after them, so those
        // fill first. Any error leaves __result as it was.
        try
        {
            if (_current == null || !_current.IsBeside || Mod.Bag == null || sourceSlot == null) return;
            var bag = Mod.Bag.ItemSlots;
            if (bag.Contains(sourceSlot))
            {
                if (__instance.SecondarySlots != null) __result = __instance.SecondarySlots;
                return;
            }
            if (__result == null || sourceSlot.ItemInstance == null) return;
            if (__instance.SecondarySlots == null || !__instance.SecondarySlots.Contains(sourceSlot)) return;
            // A stack of 40 with room for 25 in __result gets the backpack appended.
            if (Room(__result, sourceSlot.ItemInstance) >= sourceSlot.Quantity) return;

            var targets = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            // A new list is built, so the list passed in is not changed.
            for (int i = 0; i < __result.Count; i++) targets.Add(__result[i]);
            for (int i = 0; i < bag.Count; i++) targets.Add(bag[i]);
            __result = targets;
        }
        catch { }
    }

    internal static int RoomIn(Il2CppSystem.Collections.Generic.List<ItemSlot> list, ItemInstance item)
    {
        return Room(list, item);
    }

    /// <summary>
    /// Sums over slots that are neither locked nor add-locked: an empty slot counts the item's
    /// stack limit (at least 1), a stackable one its own limit minus its quantity. Limit 20 with
    /// one empty slot and one holding 15 gives 25.
    /// </summary>
    private static int Room(Il2CppSystem.Collections.Generic.List<ItemSlot> list, ItemInstance item)
    {
        int n = 0;
        for (int i = 0; i < list.Count; i++)
        {
            var s = list[i];
            if (s == null || s.IsLocked || s.IsAddLocked) continue;
            int limit = Math.Max(1, item.StackLimit);
            if (s.ItemInstance == null) n += limit;
            else if (s.ItemInstance.CanStackWith(item, false)) n += Math.Max(0, Math.Max(1, s.ItemInstance.StackLimit) - s.Quantity);
        }
        return n;
    }

    /// <summary>
    /// Opens Solo the same way the hotkey path does, with the same refusals.
    /// </summary>
    internal void TestOpenSolo()
    {
        var menu = Singleton<StorageMenu>.Instance;
        if (menu != null) OpenSolo(menu);
    }

    internal void TestClose()
    {
        var menu = Singleton<StorageMenu>.Instance;
        if (menu != null && menu.IsOpen) menu.Close();
    }

    /// <summary>
    /// A text tree of our copy with name, [off], position, size, scale, text and layout tags. It
    /// does not descend into slot views, so each of the 45 prints one line.
    /// </summary>
    internal string DumpLayout()
    {
        if (_root == null) return "(not built)";
        var sb = new StringBuilder();

        void Walk(Transform t, string indent)
        {
            var rt = t.TryCast<RectTransform>();
            sb.Append(indent).Append(t.name).Append(t.gameObject.activeSelf ? "" : " [off]");
            if (rt != null)
            {
                sb.Append("  pos=").Append(rt.anchoredPosition).Append(" size=").Append(rt.rect.size).Append(" scale=")
                  .Append(rt.localScale.x.ToString("F2"));
            }
            var text = t.GetComponent<TextMeshProUGUI>();
            if (text != null) sb.Append("  text='").Append(text.text).Append("'");
            if (t.GetComponent<GridLayoutGroup>() != null) sb.Append("  [grid]");
            if (t.GetComponent<HorizontalLayoutGroup>() != null) sb.Append("  [hlayout]");
            if (t.GetComponent<VerticalLayoutGroup>() != null) sb.Append("  [vlayout]");
            sb.AppendLine();
            if (t.GetComponent<ItemSlotUI>() != null) return;
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), indent + "  ");
        }

        sb.AppendLine("mode=" + _mode + " canvasScale=" + (_canvas != null ? _canvas.scaleFactor.ToString("F2") : "?")
            + " area=" + (_area != null ? _area.rect.size.ToString() : "?"));
        Walk(_root.transform, "");
        return sb.ToString();
    }
}

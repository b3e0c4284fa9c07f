/*
 * Renders a keyboard and turns pointer and key input into note and zone callbacks. The view is
 * split into three bands stacked from the top: the octave bar, the range strip and the keys. The
 * bands are recomputed from Bounds on every call, so the same geometry serves both drawing and
 * hit-testing. Pointer presses act on the band they land in. Key drags play notes, while zone
 * drags edit the selected KeyRangeItem in place, report every step, and commit on release.
 * _keyDown drives only the display and is set both by the view's own presses and by callers
 * through SetKeyState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;
using GuiKit;
using GuiKit.Composited;

/// <summary>
/// The on-screen piano: all 128 MIDI notes as white and black keys, an optional octave bar on
/// top marking the two octaves the computer keyboard plays (A: Q2W3ER5T6Y7U, B: ZSXDCVGBHNJM,
/// space holds sustain), and an optional strip of key ranges (route zones) that can be selected,
/// resized by their edges and transposed by dragging their body. Clicking a key plays it, louder
/// lower down.
/// </summary>
public sealed class PianoKeyboard : View
{
    /// <summary>
    /// One zone in the strip. MinKey and MaxKey are inclusive note numbers, clamped to 0..127 only
    /// when drawn. Tag identifies the zone to callbacks and keeps the selection across SetItems.
    /// </summary>
    public sealed class KeyRangeItem
    {
        public int MinKey;
        public int MaxKey;
        public int Transpose;
        public BasicColor Color;
        public string Label;
        public object Tag;
    }

    /// <summary>
    /// IsBlack is indexed by note % 12, with MIDI note 0 as C, so index 1 (C#) is black and index 4
    /// (E) is white.
    /// </summary>
    const int NoteCount = 128;
    const double OctaveBarHeight = 10;
    const double RangeStripHeight = 16;
    /// <summary>
    /// The character at position i plays semitone i of the active octave, so 'Q' is the octave's
    /// first note and '2' the next semitone.
    /// </summary>
    const string OctaveAKeys = "Q2W3ER5T6Y7U";
    const string OctaveBKeys = "ZSXDCVGBHNJM";
    static readonly bool[] IsBlack = { false, true, false, true, false, false, true, false, true, false, true, false };

    public Action<int, int> KeyDown;
    public Action<int> KeyUp;
    public Action SustainDown;
    public Action SustainUp;
    // The key range callbacks get the item's Tag
    public Action<object> KeyRangeSelected;
    public Action<object> KeyRangeCommitted;
    public Action<object> KeyRangeDoubleClicked;
    public Action<object, int, int> KeyRangeResized;
    public Action<object, int> KeyRangeTransposed;

    Action _octavesChanged;
    readonly bool[] _keyDown = new bool[NoteCount];
    /// <summary>
    /// Maps each held computer key code to the note it started. Releases use this stored note, and
    /// an auto-repeated key-down is ignored because its code is already present.
    /// </summary>
    readonly Dictionary<int, int> _computerKeys = new Dictionary<int, int>();
    List<KeyRangeItem> _items = new List<KeyRangeItem>();
    KeyRangeItem _selected;
    /// <summary>
    /// Octave numbers count from note 0, so octave 4 starts at note 48 and octave 3 at note 36.
    /// </summary>
    int _octaveA = 4;
    int _octaveB = 3;
    bool _compact;
    bool _octaveBarVisible = true;
    bool _keyRangesVisible;
    bool _sustain;
    /// <summary>
    /// Zero means no reference height has been set, and BlackHeight then falls back to the keys'
    /// own height.
    /// </summary>
    double _referenceHeight;

    // Pointer tracking
    int _mouseNote = -1;
    /// <summary>
    /// A drag stores the zone's starting values, and each move applies the total pointer delta to
    /// those values. Repeated moves therefore do not add up.
    /// </summary>
    DragMode _drag;
    int _dragStartNote;
    int _dragMin, _dragMax, _dragTranspose;

    enum DragMode { None, Keys, RangeMin, RangeMax, RangeMove }

    public PianoKeyboard()
    {
        TakesFocus = true;
    }

    #region Settings

    public bool IsCompact() => _compact;

    public void SetCompact(bool value)
    {
        _compact = value;
        Invalidate();
    }

    // The expanded height, so black keys keep their length in compact mode
    public void SetReferenceHeight(double height)
    {
        _referenceHeight = height;
        Invalidate();
    }

    public void SetOctaveBarVisible(bool value)
    {
        _octaveBarVisible = value;
        Invalidate();
    }

    public bool AreKeyRangesVisible() => _keyRangesVisible;

    public void SetKeyRangesVisible(bool value)
    {
        _keyRangesVisible = value;
        Invalidate();
    }

    public int GetActiveOctaveA() => _octaveA;

    public int GetActiveOctaveB() => _octaveB;

    public void SetActiveOctaves(int a, int b)
    {
        // Both octaves are clamped to 0..10. Octave 10 covers notes 120..131, but ComputerKeyNote
        // drops keys above 127, and its bar is only 5 white keys wide.
        _octaveA = Math.Max(0, Math.Min(10, a));
        _octaveB = Math.Max(0, Math.Min(10, b));
        Invalidate();
    }

    public void AddOctavesChangedHandler(Action handler) => _octavesChanged += handler;

    #endregion

    #region Keys

    public void SetKeyState(int note, bool down)
    {
        // Out-of-range notes are ignored, and so is a call that leaves the state unchanged, which
        // avoids a needless redraw.
        if (note < 0 || note >= NoteCount || _keyDown[note] == down)
            return;
        _keyDown[note] = down;
        Invalidate();
    }

    /// <summary>
    /// Only the display changes here: no KeyDown or KeyUp callbacks are raised.
    /// </summary>
    public void SetAllKeysDown(bool down)
    {
        for (int i = 0; i < NoteCount; i++)
            _keyDown[i] = down;
        Invalidate();
    }

    void PressNote(int note, int velocity)
    {
        SetKeyState(note, true);
        KeyDown?.Invoke(note, velocity);
    }

    void ReleaseNote(int note)
    {
        SetKeyState(note, false);
        KeyUp?.Invoke(note);
    }

    #endregion

    #region Key ranges

    public List<KeyRangeItem> GetItems() => _items;

    /// <summary>
    /// The previous selection is found again by its Tag. If no new item has that Tag, nothing is
    /// selected. Neither case raises KeyRangeSelected.
    /// </summary>
    public void SetItems(List<KeyRangeItem> items)
    {
        var selectedTag = _selected == null ? null : _selected.Tag;
        _items = items ?? new List<KeyRangeItem>();
        _selected = selectedTag == null ? null : FindItem(selectedTag);
        Invalidate();
    }

    public KeyRangeItem FindItem(object tag) => _items.FirstOrDefault(x => Equals(x.Tag, tag));

    public KeyRangeItem GetSelectedItem() => _selected;

    public void SelectItem(KeyRangeItem item)
    {
        _selected = item;
        Invalidate();
        if (item != null)
            KeyRangeSelected?.Invoke(item.Tag);
    }

    /// <summary>
    /// There are as many rows as the highest row number plus one, and they share the strip's
    /// height. For zones 60..72, 65..80 and 50..55, the rows are 0, 1 and 0, so there are 2 rows of
    /// 8 pixels each.
    /// </summary>
    public Rectangle GetItemBounds(KeyRangeItem item)
    {
        var strip = GetRangeStripRect();
        // Zones overlapping earlier ones go on further rows
        int row = GetItemRow(item);
        int rows = Math.Max(1, _items.Select(GetItemRow).DefaultIfEmpty(0).Max() + 1);
        double rowHeight = strip.Height / rows;
        double left = GetNoteRect(Math.Max(0, item.MinKey)).Left;
        double right = GetNoteRect(Math.Min(NoteCount - 1, item.MaxKey)).Right;
        return new Rectangle(left, strip.Top + row * rowHeight, Math.Max(1, right - left), rowHeight);
    }

    /// <summary>
    /// An item's row is one more than the highest row of any earlier item whose range overlaps its
    /// own. Items that overlap nothing earlier stay in row 0.
    /// </summary>
    int GetItemRow(KeyRangeItem item)
    {
        int row = 0;
        for (int i = 0; i < _items.Count && _items[i] != item; i++)
        {
            if (_items[i].MinKey <= item.MaxKey && item.MinKey <= _items[i].MaxKey)
                row = Math.Max(row, GetItemRow(_items[i]) + 1);
        }
        return row;
    }

    /// <summary>
    /// Searches from the end of the list because OnDraw paints items in list order. The zone drawn
    /// on top therefore wins the hit.
    /// </summary>
    KeyRangeItem HitTestItem(Vector pt)
    {
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            if (GetItemBounds(_items[i]).Contains(pt))
                return _items[i];
        }
        return null;
    }

    #endregion

    #region Geometry

    Rectangle GetOctaveBarRect() => new Rectangle(0, 0, Bounds.Width, _octaveBarVisible ? OctaveBarHeight : 0);

    /// <summary>
    /// The strip has zero height when ranges are hidden or the view is compact. Its hit tests and
    /// drawing are then skipped.
    /// </summary>
    Rectangle GetRangeStripRect()
    {
        var bar = GetOctaveBarRect();
        return new Rectangle(0, bar.Bottom, Bounds.Width, _keyRangesVisible && !_compact ? RangeStripHeight : 0);
    }

    Rectangle GetKeysRect()
    {
        double top = GetRangeStripRect().Bottom;
        return new Rectangle(0, top, Bounds.Width, Math.Max(0, Bounds.Height - top));
    }

    /// <summary>
    /// Counts white keys before the note. Note 60 gives 5*7 + 0 = 35 and note 61 gives 36, so a
    /// black key shares its index with the white key after it.
    /// </summary>
    static int WhiteIndex(int note)
    {
        int octave = note / 12, n = note % 12, whites = 0;
        for (int i = 0; i < n; i++)
            if (!IsBlack[i])
                whites++;
        return octave * 7 + whites;
    }

    /// <summary>
    /// Notes 0..127 contain 75 white keys, since WhiteIndex(127) is 74, so each white key is
    /// Bounds.Width / 75 wide.
    /// </summary>
    double WhiteWidth => Bounds.Width / (WhiteIndex(NoteCount - 1) + 1);

    double BlackHeight()
    {
        var keys = GetKeysRect();
        // In compact mode with a reference height, black keys keep 60% of the expanded height,
        // capped at the keys' actual height. With a reference of 100 and 40-pixel keys, the black
        // keys fill all 40 pixels.
        double full = _compact && _referenceHeight > 0 ? Math.Min(keys.Height, _referenceHeight * 0.6) : keys.Height * 0.6;
        return Math.Min(keys.Height, full);
    }

    Rectangle GetNoteRect(int note)
    {
        var keys = GetKeysRect();
        double w = WhiteWidth;
        if (!IsBlack[note % 12])
            return new Rectangle(WhiteIndex(note) * w, keys.Top, w, keys.Height);
        // A black key is 0.6 white widths wide and centred on the boundary before its white index.
        // Note 61 spans from 35.7w to 36.3w, across the edge between 60 and 62.
        return new Rectangle(WhiteIndex(note) * w - w * 0.3, keys.Top, w * 0.6, BlackHeight());
    }

    int NoteAt(Vector pt)
    {
        var keys = GetKeysRect();
        if (!keys.Contains(pt))
            return -1;
        // Converts x to a white index, then an octave, then that octave's first note. A white
        // index of 36 gives octave 5 and a guess of 60, and the scans below check notes 59..73.
        int guess = (int)(pt.X / WhiteWidth) / 7 * 12;
        // Black keys lie on top of the white ones, so they are tested first
        for (int note = Math.Max(0, guess - 1); note < Math.Min(NoteCount, guess + 14); note++)
            if (IsBlack[note % 12] && GetNoteRect(note).Contains(pt))
                return note;
        for (int note = Math.Max(0, guess - 1); note < Math.Min(NoteCount, guess + 14); note++)
            if (!IsBlack[note % 12] && GetNoteRect(note).Contains(pt))
                return note;
        return -1;
    }

    int VelocityAt(int note, Vector pt)
    {
        var r = GetNoteRect(note);
        // Velocity grows with the click's depth into the key, from 1 at the top to 127 at the
        // bottom. Halfway down a 100-pixel key gives 63.
        return Math.Max(1, Math.Min(127, (int)(127 * (pt.Y - r.Top) / Math.Max(1, r.Height))));
    }

    int NoteAtX(double x)
    {
        // Treats the width as 128 equal slots instead of following the key layout; it is used only
        // for drag deltas. On a 1280-pixel view, x = 640 gives 64.
        return Math.Max(0, Math.Min(NoteCount - 1, (int)Math.Round(x / Bounds.Width * NoteCount)));
    }

    #endregion

    #region Drawing

    /// <summary>
    /// Painting order sets the stacking: white keys, then black keys over them, then the octave
    /// bar, then zones in list order.
    /// </summary>
    protected override void OnDraw(DrawingContext dc)
    {
        double w = WhiteWidth;

        for (int note = 0; note < NoteCount; note++)
        {
            if (IsBlack[note % 12])
                continue;
            var r = GetNoteRect(note);
            dc.FillRectangle(r, _keyDown[note] ? GuiTheme.HighlightColor : Color.White);
            // A 1-pixel separator on each white key's right edge keeps neighbouring white keys
            // distinct.
            dc.FillRectangle(new Rectangle(r.Right - 1, r.Top, 1, r.Height), GuiTheme.SeparatorColor);
        }
        for (int note = 0; note < NoteCount; note++)
        {
            if (IsBlack[note % 12])
                dc.FillRectangle(GetNoteRect(note), _keyDown[note] ? GuiTheme.HighlightColor : Color.Black);
        }

        if (_octaveBarVisible)
        {
            var bar = GetOctaveBarRect();
            dc.FillRectangle(bar, GuiTheme.PanelColor);
            // Octave B is painted first at half opacity, so octave A stays fully visible when both
            // are the same octave.
            foreach (int octave in new[] { _octaveB, _octaveA })
            {
                double left = octave * 7 * w;
                var color = octave == _octaveA ? GuiTheme.SuccessColor : new Color(GuiTheme.SuccessColor, 0.5f);
                dc.FillRectangle(new Rectangle(left, bar.Top, Math.Min(7 * w, Bounds.Width - left), bar.Height), color);
            }
        }

        if (GetRangeStripRect().Height > 0)
        {
            dc.FillRectangle(GetRangeStripRect(), GuiTheme.PanelColor);
            foreach (var item in _items)
            {
                var r = GetItemBounds(item);
                // Auto uses the first state colour. Any index outside ControlStateColors falls
                // back to the button face colour. Unselected zones are drawn at 60% opacity.
                int index = item.Color == BasicColor.Auto ? 0 : (int)item.Color;
                var color = index >= 0 && index < GuiTheme.ControlStateColors.Length ? GuiTheme.ControlStateColors[index] : GuiTheme.ButtonFaceColor;
                dc.FillRectangle(r, item == _selected ? color : new Color(color, 0.6f));
                if (!string.IsNullOrEmpty(item.Label))
                    dc.DrawText(item.Label, r, GuiTheme.SmallFont, GuiTheme.TextColor, LineBreakMode.Ellipsis, Gravity.Center);
            }
        }
    }

    #endregion

    #region Pointer

    protected override void OnPointerEvent(PointerEvent e, int pointerId, Vector pt)
    {
        switch (e)
        {
            case PointerEvent.PrimaryDown:
            case PointerEvent.AltDown:
                TakeFocus();
                // On the octave bar, a primary press sets octave A and an alternate press sets
                // octave B. _octavesChanged fires even when the value did not change.
                if (GetOctaveBarRect().Contains(pt))
                {
                    int octave = (int)(pt.X / (7 * WhiteWidth));
                    if (e == PointerEvent.AltDown)
                        SetActiveOctaves(_octaveA, octave);
                    else
                        SetActiveOctaves(octave, _octaveB);
                    _octavesChanged?.Invoke();
                    return;
                }
                // An alternate press outside the octave bar skips the strip and keys and goes to
                // the base view.
                if (e != PointerEvent.PrimaryDown)
                    break;
                if (GetRangeStripRect().Contains(pt))
                {
                    // Pressing empty strip space selects nothing, which clears the current
                    // selection.
                    BeginRangeDrag(pt, pointerId);
                    return;
                }
                int note = NoteAt(pt);
                if (note >= 0)
                {
                    _drag = DragMode.Keys;
                    _mouseNote = note;
                    PressNote(note, VelocityAt(note, pt));
                    // Capturing the pointer keeps Drag and release events coming even after it
                    // leaves the view, so the note is still released.
                    CapturePointer(pointerId);
                }
                return;

            case PointerEvent.PrimaryDouble:
                var hit = GetRangeStripRect().Contains(pt) ? HitTestItem(pt) : null;
                if (hit != null)
                {
                    KeyRangeDoubleClicked?.Invoke(hit.Tag);
                    return;
                }
                break;

            case PointerEvent.Drag:
                if (_drag == DragMode.Keys)
                {
                    // Gliding over the keys plays each one in turn
                    int over = NoteAt(pt);
                    if (over != _mouseNote)
                    {
                        // The old note is released before the new one is pressed. Moving off the
                        // keys, where over is -1, only releases.
                        if (_mouseNote >= 0)
                            ReleaseNote(_mouseNote);
                        _mouseNote = over;
                        if (over >= 0)
                            PressNote(over, VelocityAt(over, pt));
                    }
                    return;
                }
                if (_drag != DragMode.None)
                {
                    DragRange(pt);
                    return;
                }
                break;

            case PointerEvent.PrimaryUp:
            case PointerEvent.Cancel:
            case PointerEvent.CaptureLost:
                // Cancel and CaptureLost end a drag the same way as a release, so no note stays
                // held. A zone drag reports the selected item's Tag as committed.
                if (_drag == DragMode.Keys && _mouseNote >= 0)
                    ReleaseNote(_mouseNote);
                else if (_drag != DragMode.None && _selected != null)
                    KeyRangeCommitted?.Invoke(_selected.Tag);
                _mouseNote = -1;
                _drag = DragMode.None;
                ReleasePointer(pointerId);
                return;
        }

        base.OnPointerEvent(e, pointerId, pt);
    }

    void BeginRangeDrag(Vector pt, int pointerId)
    {
        var item = HitTestItem(pt);
        SelectItem(item);
        if (item == null)
            return;

        var r = GetItemBounds(item);
        // Each edge grab zone is 6 pixels wide, or a third of the zone for narrow zones. A
        // 12-pixel zone gives 4 pixels each for min, move and max.
        double edge = Math.Min(6, r.Width / 3);
        _drag = pt.X < r.Left + edge ? DragMode.RangeMin : pt.X > r.Right - edge ? DragMode.RangeMax : DragMode.RangeMove;
        _dragStartNote = NoteAtX(pt.X);
        _dragMin = item.MinKey;
        _dragMax = item.MaxKey;
        _dragTranspose = item.Transpose;
        CapturePointer(pointerId);
    }

    void DragRange(Vector pt)
    {
        var item = _selected;
        if (item == null)
            return;

        // delta is measured from the drag's start, so each move recomputes from the stored
        // original values.
        int delta = NoteAtX(pt.X) - _dragStartNote;
        switch (_drag)
        {
            case DragMode.RangeMin:
                // The minimum stays between 0 and the original maximum. For a zone 60..72 dragged
                // 20 slots to the right, MinKey stops at 72.
                item.MinKey = Math.Max(0, Math.Min(_dragMax, _dragMin + delta));
                KeyRangeResized?.Invoke(item.Tag, item.MinKey, item.MaxKey);
                break;

            case DragMode.RangeMax:
                // The maximum stays between the original minimum and 127, so the range never
                // inverts.
                item.MaxKey = Math.Min(NoteCount - 1, Math.Max(_dragMin, _dragMax + delta));
                KeyRangeResized?.Invoke(item.Tag, item.MinKey, item.MaxKey);
                break;

            case DragMode.RangeMove:
                // Dragging the zone body transposes it, a semitone per key moved
                item.Transpose = _dragTranspose + delta;
                KeyRangeTransposed?.Invoke(item.Tag, item.Transpose);
                break;
        }
        Invalidate();
    }

    #endregion

    #region Computer keyboard

    protected override void OnKeyEvent(Key key)
    {
        // Character events are ignored, so only key-down and key-up events play notes.
        if (key.EventKind == KeyEventKind.Character)
            return;

        bool down = key.EventKind == KeyEventKind.Down;
        if (key.KeyCode == 0x20)
        {
            // Sustain changes only on a real transition. An auto-repeated space press does not
            // fire SustainDown again.
            if (down != _sustain && !(down && key.IsRepeat))
            {
                _sustain = down;
                (down ? SustainDown : SustainUp)?.Invoke();
            }
            return;
        }

        int note = ComputerKeyNote(key.KeyCode);
        if (note < 0)
        {
            // Keys that map to no note go to the base view.
            base.OnKeyEvent(key);
            return;
        }

        if (down)
        {
            if (!_computerKeys.ContainsKey(key.KeyCode))
            {
                _computerKeys[key.KeyCode] = note;
                PressNote(note, 100);
            }
        }
        else if (_computerKeys.TryGetValue(key.KeyCode, out int pressed))
        {
            // The note pressed is released, even if the octaves changed in between
            _computerKeys.Remove(key.KeyCode);
            ReleaseNote(pressed);
        }
    }

    int ComputerKeyNote(int keyCode)
    {
        int a = OctaveAKeys.IndexOf((char)keyCode);
        // Keys are looked up in the octave A string first, then in the octave B string. With A at
        // 4, 'E' (index 4) gives 52. With B at 3, 'Z' gives 36.
        int note = a >= 0 ? _octaveA * 12 + a : OctaveBKeys.IndexOf((char)keyCode) is int b && b >= 0 ? _octaveB * 12 + b : -1;
        return note < NoteCount ? note : -1;
    }

    #endregion
}

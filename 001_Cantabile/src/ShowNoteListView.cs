/*
 * Shows the show notes of the current song as a list of rows that can be edited, reordered,
 * hidden, coloured, copied and pasted. SetDocument picks up the song's note collection and
 * subscribes to its change events and to the document's undo manager. UpdateItemList builds
 * _items, which is either the collection itself or a filtered copy of its visible notes. The
 * insert, remove, move and flag handlers keep that copy and the ListView in step, mapping
 * collection indexes to view indexes. Commands and drag moves go the other way: they map view
 * positions back to collection indexes and change the collection inside undo batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;
using GuiKit.DataTransfer;

/// <summary>
/// The list row provider, command target and binding host for the notes list; row heights are
/// measured here and the nested row view draws them.
/// </summary>
public sealed class ShowNoteListView : LinearLayout, IListProvider, IListProviderWithMoveSupport, IProvideCommandTarget, IBindingHost
{
    /// <summary>
    /// Only a SongProject supplies a note collection; for any other document the list stays empty.
    /// </summary>
    RackDocument _document;
    CommandDispatcher _commandDispatcher;
    ListView _listView;
    DismissibleNoticeView _notice;
    /// <summary>
    /// The note collection of the current song, whose indexes count hidden notes too.
    /// </summary>
    ItemCollection _collection;
    /// <summary>
    /// View-side list: when hidden notes are shown this is the collection itself; otherwise it is a
    /// separate filtered List that the change handlers must update by hand. Null when there is no
    /// collection.
    /// </summary>
    IList<TextNote> _items;
    /// <summary>
    /// Row heights depend on width, so only a width change triggers a reload of the rows.
    /// </summary>
    double _lastListWidth;
    bool _showHiddenItems;
    /// <summary>
    /// True while the image scale is being changed from the keyboard, so that flag-change
    /// notifications raised meanwhile are ignored.
    /// </summary>
    bool _editRecurse;
    /// <summary>
    /// Bitmap cache keyed by file path, shared by height measurement and row drawing so each file
    /// is loaded once per document.
    /// </summary>
    Dictionary<string, Bitmap> _images;

    public ShowNoteListView()
        : base(Orientation.Vertical)
    {
        _images = new Dictionary<string, Bitmap>();

        var notice = new DismissibleNoticeView();
        notice.SetMessage(Localizer.Localize(StringTable2.Get(-1952180996)));
        // The flag value is passed through unchanged.
        notice.SetVisibilityFlags(64u);
        notice.SetUrl(StringTable2.Get(-1952180951));

        InitSubViews = new View[]
        {
            _notice = notice,

            _listView = new ListView
            {
                Background = GuiTheme.LinkColor,
                Width = -1,
                Height = -1,
                VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar,
                HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar,
                MultiSelect = true,
                ClearSelectionOnTap = true,
                Provider = this,
                InsertMarkerView = GuiTheme.CreateDivider(),
            }
        };

        // Selection changes are forwarded as focus so that focus-dependent state updates while the
        // view holds focus.
        _listView.SelectionChanged += OnSelectionChanged;

        // The dispatcher finds the Command and CommandState methods below and is returned for
        // every command tag.
        _commandDispatcher = new CommandDispatcher(this);
    }

    void OnSelectionChanged()
    {
        // Only reports focus when the view already has it, so a selection change never moves focus
        // here.
        if (FocusPresence != Presence.None)
        {
            OnChildFocus(this);
        }
    }

    public Scrollbar GetVerticalScrollbar()
    {
        return _listView.VerticalScrollbar;
    }

    protected override bool OnPreviewKeyEvent(View view, Key key)
    {
        if (key.EventKind == KeyEventKind.KeyDown)
        {
            switch (key.KeyCode)
            {
                // Escape and Enter are consumed, so they never reach the row views or the base
                // handler.
                case Keys.Escape:
                    _listView.ClearSelection();
                    return true;

                case Keys.Enter:
                    EditSelectedItem();
                    return true;

                case Keys.PageUp:
                case Keys.PageDown:
                    // Ctrl+PageUp or Ctrl+PageDown scales the image of a single selected note;
                    // without Ctrl the keys fall through to normal paging.
                    if (Keyboard.IsKeyPressed(Keys.Control))
                    {
                        var item = GetSingleSelectedItem();
                        if (item != null)
                        {
                            _editRecurse = true;
                            if (key.KeyCode == Keys.PageDown)
                            {
                                // Shrinking by 0.05 only happens above 0.1; for example 0.12
                                // becomes 0.07, and a further press is then ignored. Growing has
                                // no upper bound.
                                if (item.GetImageScale() > 0.1f)
                                    item.ApplyImageScale(item.GetImageScale() - 0.05f);
                            }
                            else
                            {
                                item.ApplyImageScale(item.GetImageScale() + 0.05f);
                            }
                            _editRecurse = false;
                            // Remeasures the row after the scale change, because the row height
                            // comes from the scaled image size.
                            InvalidateItem(item);
                        }
                        return true;
                    }
                    break;
            }
        }

        return base.OnPreviewKeyEvent(view, key);
    }

    protected override bool OnPreviewPointerEvent(View view, PointerEvent ev, int n, Vector vector)
    {
        // A double click anywhere in the view opens the editor, but only when exactly one note is
        // selected.
        if (ev == PointerEvent.ButtonDoubleClick)
        {
            EditSelectedItem();
            return true;
        }

        return base.OnPreviewPointerEvent(view, ev, n, vector);
    }

    public RackDocument GetDocument()
    {
        return _document;
    }

    public void SetDocument(RackDocument document)
    {
        // Unregister document
        if (_document != null)
        {
            _document.GetUndoManager().RemoveChanging(OnStartChanges);
            _document.GetUndoManager().RemoveChanged(OnEndChanges);
            _document = null;
        }

        // Unregister list
        if (_collection != null)
        {
            _collection.RemoveInsertedHandler(OnItemInserted);
            _collection.RemoveRemovedHandler(OnItemRemoved);
            _collection.RemoveMovedHandler(OnItemMoved);
            _collection.RemoveVisibilityHandler(OnItemFlagsChanged);
            _collection = null;
            _items = null;
        }

        // Save document
        _document = document;

        // Assign new list
        if (_document is SongProject)
        {
            _collection = (_document as SongProject).GetShowNotes();
        }

        // Register document
        if (_document != null)
        {
            _document.GetUndoManager().AddChanging(OnStartChanges);
            _document.GetUndoManager().AddChanged(OnEndChanges);
        }

        // Hookup new list
        if (_collection != null)
        {
            _collection.AddInsertedHandler(OnItemInserted);
            _collection.AddRemovedHandler(OnItemRemoved);
            _collection.AddMovedHandler(OnItemMoved);
            _collection.AddVisibilityHandler(OnItemFlagsChanged);
        }

        // Update
        DisposeImages();
        UpdateItemList();
    }

    public bool IsShowHiddenItems()
    {
        return _showHiddenItems;
    }

    public void SetShowHiddenItems(bool value)
    {
        // Skips the rebuild when the setting does not change.
        if (_showHiddenItems == value)
            return;

        _showHiddenItems = value;
        UpdateItemList();
    }

    void UpdateItemList()
    {
        if (_collection == null)
        {
            _items = null;
        }
        else if (_showHiddenItems)
        {
            // Aliases the collection, so inserts and removes already show up in _items and the
            // handlers only notify the view.
            _items = _collection;
        }
        else
        {
            // A snapshot of the visible notes; later changes reach it only through the change
            // handlers.
            _items = _collection.Where(x => !x.Hidden).ToList();
        }

        _listView.ReloadData();
    }

    protected override void OnBoundsChanged()
    {
        base.OnBoundsChanged();

        // Text wraps and images shrink to the width, so a new width can change every row height.
        if (Bounds.Width != _lastListWidth)
        {
            _lastListWidth = Bounds.Width;
            _listView.ReloadItems();
        }
    }

    ICommandTarget IProvideCommandTarget.GetCommandTarget(string tag)
    {
        return _commandDispatcher;
    }

    void OnStartChanges()
    {
        // Undo manager change brackets batch the list updates; InvalidateItem skips remeasuring
        // while such a batch is open.
        _listView.StartUpdates();
    }

    void OnEndChanges()
    {
        _listView.EndUpdates();
    }

    void OnItemInserted(int nTrackingIndex, TextNote item)
    {
        // If we're not configured to show hidden items, need to map the
        // item index to the index relative to the visible items
        if (!_showHiddenItems)
        {
            // Ignore inserts of hidden items
            if (item.Hidden)
                return;

            // Look up the item's position among the visible items
            nTrackingIndex = _collection.IndexOfVisible(item);

            // Insert into the visible list
            _items.Insert(nTrackingIndex, item);
        }

        // Notify view
        _listView.InsertItem(nTrackingIndex);
    }

    void OnItemRemoved(int nTrackingIndex, TextNote item)
    {
        // If we're not configured to show hidden items, need to map the
        // item index to the index relative to the visible items
        if (!_showHiddenItems)
        {
            // Ignore removal of hidden items
            if (item.Hidden)
                return;

            // Map the index
            nTrackingIndex = _items.IndexOf(item);

            // Remove from the visible list
            _items.RemoveAt(nTrackingIndex);
        }

        // Notify view
        _listView.DeleteItem(nTrackingIndex);
    }

    void OnItemMoved(int nOldTrackingIndex, int nNewTrackingIndex)
    {
        // If we're not configured to show hidden items, need to map the index
        if (!_showHiddenItems)
        {
            // Reads the note at its new collection index, because the collection has already moved
            // it.
            var item = _collection[nNewTrackingIndex];

            // Ignore moves of hidden items
            if (item.Hidden)
                return;

            // Its old view index comes from the filtered list and its new one from its place among
            // visible notes.
            nOldTrackingIndex = _items.IndexOf(item);
            nNewTrackingIndex = _collection.IndexOfVisible(item);

            // Move it
            _items.RemoveAt(nOldTrackingIndex);
            _items.Insert(nNewTrackingIndex, item);
        }

        // Notify the view
        _listView.StartUpdates();
        // The move is wrapped in its own update block so the view treats the remove and insert as
        // one change.
        _listView.MoveItem(nOldTrackingIndex, nNewTrackingIndex);
        _listView.EndUpdates();
    }

    void OnItemFlagsChanged(int nTrackingIndex, TextNote item, bool oldHidden)
    {
        // Notifications raised during the keyboard scale change are ignored; that change calls
        // InvalidateItem itself.
        if (_editRecurse)
            return;

        if (_showHiddenItems)
        {
            _listView.ReloadItem(nTrackingIndex);
        }
        else
        {
            // Four cases of old and new Hidden: stayed hidden (no row), became hidden (remove
            // row), became visible (insert row at its visible position), stayed visible (redraw
            // row).
            if (item.Hidden && oldHidden)
            {
                // Not visible
                return;
            }
            else if (item.Hidden && !oldHidden)
            {
                int nViewIndex = _items.IndexOf(item);
                _items.RemoveAt(nViewIndex);
                _listView.DeleteItem(nViewIndex);
            }
            else if (!item.Hidden && oldHidden)
            {
                // Insert into client array
                int nIndex = _collection.IndexOfVisible(item);
                _items.Insert(nIndex, item);

                _listView.InsertItem(nIndex);
            }
            else if (!item.Hidden && !oldHidden)
            {
                _listView.ReloadItem(_items.IndexOf(item));
            }
        }
    }

    void InvalidateItem(TextNote item)
    {
        // Remeasuring is skipped during a batch of updates, and for notes that have no row, such
        // as hidden notes when they are filtered out.
        if (!_listView.IsInUpdate)
        {
            int nListIndex = _items.IndexOf(item);
            if (nListIndex >= 0)
            {
                _listView.RemeasureItem(nListIndex);
            }
        }
    }

    public void AddNewItem()
    {
        // Nothing happens without a song's note collection.
        if (_collection == null)
            return;

        // Create the item
        var item = new TextNote();

        // Edit it
        var dlg = new ShowNoteEditorDialog(null, item);
        // A new note is added only when the editor dialog returns true; cancelling drops it.
        if (!dlg.DoModal())
            return;

        // Add it
        _collection.Insert2(-1, item);
    }

    void IListProvider.SetList(ListView listView)
    {
    }

    int IListProvider.GetItemCount()
    {
        // An empty list when there is no collection.
        return _items == null ? 0 : _items.Count;
    }

    View IListProvider.GetItemView(int index)
    {
        // Reuses a retired row view where the ListView offers one, else makes a new one; Bind sets
        // it up for the note either way.
        var row = _listView.GetReusableView<ShowNoteRowView>();

        if (row == null)
        {
            row = new ShowNoteRowView(this);
        }

        row.Bind(_items[index]);

        return row;
    }

    Size CalculateItemTextSize(TextNote item, double width)
    {
        // Empty or whitespace-only text takes no height.
        if (string.IsNullOrWhiteSpace(item.Text))
            return Size.Empty;

        // The text is resolved through the audio engine's binding template before measuring, so
        // the measured size matches the text after substitution.
        string text = HostController.GetInstance().GetAudioEngine().GetBindingTemplate().Resolve(item.Text, null);

        Font font = new Font(item.FixedPitch ? GuiTheme.FontResourceName : GuiTheme.GetDefaultFontName(), item.FontSize, item.Bold);

        // Fixed-pitch text is measured without a width limit, so it never wraps; other fonts wrap
        // to the width, up to a height of 10000.
        if (item.FixedPitch)
        {
            return font.MeasureString(text, PixelScale);
        }
        else
        {
            return font.MeasureString(text, PixelScale, new Size(width, 10000), LineBreakMode.WordWrap);
        }
    }

    Size CalculateItemImageSize(TextNote item, double width)
    {
        var bitmap = LoadImage(item.ImageFile);
        if (bitmap == null)
        {
            return Size.Empty;
        }

        // Converts pixel size to points, then applies the note's scale and the window scale. For
        // example 400x200 at PixelScale 2 with both scales 1 gives 200x100.
        Size sz = bitmap.PointSize * (1 / PixelScale) * item.GetImageScale() * WindowScale;

        // Wider images shrink to the width keeping their aspect: 200x100 fitted to 150 gives 150
        // by 100*150/200 = 75.
        if (sz.Width < width)
            return sz;

        return new Size(width, sz.Height * width / sz.Width);
    }

    double IListProvider.GetItemHeight(int index)
    {
        var item = _items[index];

        // Setup width and height
        var textHeight = CalculateItemTextSize(item, Bounds.Width - 20).Height;
        // Text and image share the row, so the height is the larger of the two plus 20 of padding;
        // text 40 and image 75 give a row of 95.
        var imageHeight = CalculateItemImageSize(item, Bounds.Width - 20).Height;

        return Math.Max(textHeight, imageHeight) + 20;
    }

    bool IListProvider.IsHeaderItem(int index)
    {
        return false;
    }

    void IListProvider.OnItemClicked(int index, PointerKind mouseButton)
    {
    }

    [Command("view.showHiddenItems")]
    void OnToggleShowHiddenItems()
    {
        SetShowHiddenItems(!IsShowHiddenItems());
    }

    [CommandState("view.showHiddenItems")]
    CommandState OnShowHiddenItemsState()
    {
        if (IsShowHiddenItems())
            return CommandState.CheckedOn;

        return CommandState.CheckedOff;
    }

    [CommandState("edit.copy")]
    CommandState OnCopyState()
    {
        // Copy, cut and delete are enabled once any row is selected; move up and down need exactly
        // one.
        if (!GetSelectedItems().Any())
        {
            return CommandState.Disabled;
        }
        return CommandState.Enabled;
    }

    [CommandState("edit.cut")]
    CommandState OnCutState()
    {
        if (!GetSelectedItems().Any())
        {
            return CommandState.Disabled;
        }
        return CommandState.Enabled;
    }

    [CommandState("edit.paste")]
    CommandState OnPasteState()
    {
        if (!CanPasteFromClipboard())
        {
            return CommandState.Disabled;
        }
        return CommandState.Enabled;
    }

    [CommandState("edit.deleteKeepConnections")]
    [CommandState("edit.delete")]
    CommandState OnDeleteState()
    {
        if (!GetSelectedItems().Any())
        {
            return CommandState.Disabled;
        }
        return CommandState.Enabled;
    }

    [CommandState("edit.moveUp")]
    CommandState OnMoveUpState()
    {
        if (!CanMoveUp())
        {
            return CommandState.Disabled;
        }
        return CommandState.Enabled;
    }

    [CommandState("edit.moveDown")]
    CommandState OnMoveDownState()
    {
        if (!CanMoveDown())
        {
            return CommandState.Disabled;
        }
        return CommandState.Enabled;
    }

    [Command("edit.cut")]
    void OnCut()
    {
        // Cut copies first so the clipboard holds the notes before they are removed; the removal
        // is its own undo batch.
        OnCopy();
        OnDelete();
    }

    public TextNote GetItemAt(int index)
    {
        // Returns null for indexes past the end, which GetSelectedItems filters out.
        if (index >= _items.Count)
            return null;
        return _items[index];
    }

    public IEnumerable<TextNote> GetSelectedItems()
    {
        // Selected view indexes mapped to notes; the query is lazy, so each enumeration reads the
        // current selection again.
        return _listView.SelectedItems
            .Select(i => GetItemAt(i))
            .Where(x => x != null);
    }

    public TextNote GetSingleSelectedItem()
    {
        var selectedItems = GetSelectedItems();
        // Null when nothing or more than one note is selected.
        if (selectedItems.Count() == 1)
        {
            return selectedItems.First();
        }
        else
        {
            return null;
        }
    }

    public bool CanPasteFromClipboard()
    {
        return DataBundle.QueryClipboardFormat(StringTable2.Get(-1952180752));
    }

    /// <summary>
    /// Returns a collection index for inserting pasted notes: the position of the current row, or
    /// the end of the collection when there is no current row or it is past the end.
    /// </summary>
    public int GetPasteIndex()
    {
        int nViewIndex = _listView.CurrentItem;
        if (nViewIndex == -1)
        {
            return _collection.Count;
        }

        if (nViewIndex >= _items.Count)
        {
            return _collection.Count;
        }

        if (!_showHiddenItems)
        {
            // With hidden notes filtered out the view index is mapped back, e.g. collection [A,
            // hidden, B] with B current gives 2, not 1.
            return _collection.IndexOf(_items[nViewIndex]);
        }
        else
        {
            return nViewIndex;
        }
    }

    [Command("edit.copy")]
    void OnCopy()
    {
        // Copy the selected items
        var list = GetSelectedItems().ToList();

        var db = new DataBundle();
        db.Add(StringTable2.Get(-1952180752), Serializer.Serialize(list, SerializeOptions.Default));
        db.SetClipboard();
    }

    [Command("edit.paste")]
    void OnPaste()
    {
        // Get list of items
        var db = DataBundle.FromClipboard();
        if (db.QueryFormat(StringTable2.Get(-1952180752)))
        {
            var set = Serializer.Deserialize<List<TextNote>>(db.GetData<string>(StringTable2.Get(-1952180752)), SerializeOptions.Default);
            // Nothing is pasted if the clipboard data cannot be read back as a list.
            if (set == null)
                return;

            foreach (var i in set)
            {
                // UniqueId is reset to zero on every pasted note before it goes into the
                // collection.
                i.UniqueId = 0;
            }

            int nIndex = GetPasteIndex();

            // The notes go in at consecutive indexes starting at the paste index, keeping their
            // copied order, all in one undo batch.
            _collection.GetCommandQueue().BeginBatch(StringTable2.Get(-1952083519));
            for (int i = 0; i < set.Count; i++)
            {
                _collection.Insert2(nIndex + i, set[i]);
            }
            _collection.GetCommandQueue().EndBatch();

            // Restore focus
            AppHost.Shell.Activate();
        }
    }

    [Command("edit.deleteKeepConnections")]
    [Command("edit.delete")]
    void OnDelete()
    {
        // A snapshot of the selection is taken because each removal changes _items and the
        // selection.
        _collection.GetCommandQueue().BeginBatch(Localizer.Localize(StringTable2.Get(-1952083467)));
        foreach (var v in GetSelectedItems().ToList())
        {
            _collection.Remove2(v);
        }
        _collection.GetCommandQueue().EndBatch();
    }

    /// <summary>
    /// Moves the single selected note by nDelta view rows, or with bTestOnly only reports whether
    /// it could; true when the target row lies inside the list.
    /// </summary>
    bool MoveItems(int nDelta, bool bTestOnly)
    {
        // Get targets
        var target = GetSingleSelectedItem();
        if (target == null)
            return false;

        // Figure out the new index
        int source = _items.IndexOf(target);
        int nDest = source + nDelta;
        if (nDest >= 0 && nDest < _items.Count)
        {
            if (!bTestOnly)
            {
                if (_showHiddenItems)
                {
                    // With hidden notes shown, view and collection indexes are the same.
                    _collection.Move2(source, source + nDelta);
                }
                else
                {
                    // Get the actual index of the destination item
                    int nFrom = _collection.IndexOf(target);
                    int nTo;

                    if (nDest == 0)
                    {
                        nTo = 0;
                    }
                    else if (nDest == _items.Count)
                    {
                        nTo = _collection.Count;
                    }
                    else
                    {
                        nTo = _collection.IndexOf(_items[nDest]);
                    }

                    _collection.Move2(nFrom, nTo);
                }
            }
            return true;
        }
        return false;
    }

    bool CanMoveUp()
    {
        return MoveItems(-1, true);
    }

    bool CanMoveDown()
    {
        return MoveItems(1, true);
    }

    [Command("edit.moveUp")]
    void OnMoveUp()
    {
        MoveItems(-1, false);
    }

    [Command("edit.moveDown")]
    void OnMoveDown()
    {
        MoveItems(1, false);
    }

    [Command("edit.showEditor")]
    void EditSelectedItem()
    {
        var item = GetSingleSelectedItem();
        if (item == null)
            return;

        var dlg = new ShowNoteEditorDialog(_collection, item);
        dlg.DoModal();
    }

    void SetItemsHidden(IEnumerable<TextNote> items, bool hidden)
    {
        string title;
        // The undo title depends on the direction and on whether one note or several are changed.
        if (hidden)
        {
            if (items.Count() > 1)
                title = Localizer.Localize(StringTable2.Get(-1952180838));
            else
                title = Localizer.Localize(StringTable2.Get(-1952180864));
        }
        else if (items.Count() > 1)
        {
            title = Localizer.Localize(StringTable2.Get(-1952180817));
        }
        else
        {
            title = Localizer.Localize(StringTable2.Get(-1952179625));
        }

        _collection.GetCommandQueue().BeginBatch(title);
        foreach (var item in items.ToList())
        {
            // Notes already in the requested state are skipped; all changes go through Modify
            // inside one undo batch.
            if (item.Hidden != hidden)
            {
                _collection.Modify(item, () => item.Hidden = hidden);
            }
        }
        _collection.GetCommandQueue().EndBatch();
    }

    public override void OnContextMenu(PointerKind kind, View source, Vector? loc)
    {
        var items = GetSelectedItems();
        // Hide is offered only when some selected note is visible, and Unhide only when some is
        // hidden.
        bool anyHidden = items.Any(x => x.Hidden);
        bool anyVisible = items.Any(x => !x.Hidden);

        var menu = new Menu(null)
        {
            InitItems = new MenuBase[]
            {
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952179588)), StringTable2.Get(-1952089017)),
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952179598)), StringTable2.Get(-1952081503)),
                new MenuSeparator(),
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952179684)), null)
                {
                    // items is the lazy selection query, so the click handlers act on whatever is
                    // selected when they run.
                    Clicked = m => SetItemsHidden(items, true),
                    Hidden = !anyVisible,
                },
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952179695)), null)
                {
                    Clicked = m => SetItemsHidden(items, false),
                    Hidden = !anyHidden,
                },
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952179708)), StringTable2.Get(-1952179668)),
                new MenuSeparator(),
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952085436)), StringTable2.Get(-1952085387)),
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952085401)), StringTable2.Get(-1952085482)),
                new MenuSeparator(),
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952083480)), StringTable2.Get(-1952086637)),
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952083486)), StringTable2.Get(-1952086604)),
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952083519)), StringTable2.Get(-1952067000)),
                new MenuItem(Localizer.Localize(StringTable2.Get(-1952083467)), StringTable2.Get(-1952085414)),
            }
        };

        if (items.Any())
        {
            // With a selection, the two colour entries and a separator are inserted after the
            // first two entries.
            menu.Items.Insert(2, new MenuSeparator());
            menu.Items.Insert(3, new CommandMenuItem(new BackgroundColorProvider(_collection, GetSelectedItems()), Localizer.Localize(StringTable2.Get(-1952179503)), false, null));
            menu.Items.Insert(4, new CommandMenuItem(new TextColorProvider(_collection, GetSelectedItems()), Localizer.Localize(StringTable2.Get(-1952179458)), false, null));
        }

        // Without a pointer location, the menu opens beside the current row, at x 120 and at the
        // height of the row's centre; otherwise at 5,5.
        if (!loc.HasValue && _listView.CurrentItem != -1)
        {
            var rc = _listView.ListLayout.GetItemRect(_listView.CurrentItem);
            loc = new Vector(120, _listView.ContentView.ConvertCoordsTo(this, rc.Center).Y);
        }
        TrackPopupMenu(menu, loc ?? new Vector(5, 5), kind);
    }

    Bitmap LoadImage(string filePath)
    {
        // Notes without an image file get no bitmap.
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        Bitmap bitmap;
        if (_images.TryGetValue(filePath, out bitmap))
            return bitmap;

        // A file that fails to load returns null and is not cached, so the next call tries it
        // again.
        try
        {
            bitmap = new Bitmap(filePath, 1);
            _images.Add(filePath, bitmap);
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    void DisposeImages()
    {
        // Disposes each cached bitmap before clearing the cache, so rows must be rebound after
        // this call.
        foreach (var i in _images)
            i.Value.Dispose();

        _images.Clear();
    }

    bool IListProviderWithMoveSupport.CanMove(IEnumerable<int> indicies)
    {
        return true;
    }

    bool IListProviderWithMoveSupport.CanMove(IEnumerable<int> indicies, ref int insertAt)
    {
        return true;
    }

    void IListProviderWithMoveSupport.Move(IEnumerable<int> from, int to)
    {
        // Converts view indexes to notes first, since the indexes go stale once the first note
        // moves; indexes past the end are dropped.
        var items = from.Where(x => x < _items.Count).Select(x => _items[x]).ToList();

        // Moving several notes is one undo step; a single move is not batched here.
        if (items.Count > 1)
        {
            _document.GetUndoManager().BeginBatch(StringTable2.Get(-1952179479));
        }

        // to is a view insert position; with hidden notes filtered out it becomes the collection
        // index of the note now at that row, or the collection end.
        if (!_showHiddenItems)
        {
            // Map to actual item index
            if (to == 0)
                to = 0;
            else if (to >= _items.Count)
                to = _collection.Count;
            else
                to = _collection.IndexOf(_items[to]);
        }

        foreach (var item in items)
        {
            int nActualFrom = _collection.IndexOf(item);
            int nActualTo = to;

            // Moving down, the target shrinks by one because removing the note shifts later
            // indexes. For example [A,B,C,D] with A dropped before D: Move2(0, 2) gives [B,C,A,D].
            if (nActualTo > nActualFrom)
                nActualTo--;

            _collection.Move2(nActualFrom, nActualTo);

            // Moving up, the target moves one further so the next note lands after the previous
            // one: C and D dropped at 0 give [C,A,B,D], then [C,D,A,B].
            if (nActualFrom >= nActualTo)
                to++;
        }

        if (items.Count > 1)
        {
            _document.GetUndoManager().EndBatch();
        }
    }

    bool IBindingHost.KeepsBindingObject()
    {
        return false;
    }

    object IBindingHost.GetBindingObject()
    {
        // Bindings see the single selected note, or null when there is none or several.
        return GetSingleSelectedItem();
    }

    /// <summary>
    /// Colour target for the text colour of several notes at once.
    /// </summary>
    sealed class TextColorProvider : ColorTarget
    {
        IEnumerable<TextNote> _items;
        ItemCollection _collection;

        public TextColorProvider(ItemCollection collection, IEnumerable<TextNote> items)
        {
            _items = items;
            _collection = collection;
        }

        public Cantabile.BasicColor Color
        {
            get
            {
                // Reports the shared colour, or Default when the notes differ; the menu creates
                // this only when there is a selection.
                TextNote first = null;
                foreach (var item in _items)
                {
                    if (first == null)
                    {
                        first = item;
                    }
                    else if (first.TextColor != item.TextColor)
                    {
                        return Cantabile.BasicColor.Default;
                    }
                }
                return first.TextColor;
            }
            set
            {
                // Sets the colour on every note through Modify in one undo batch.
                _collection.GetCommandQueue().BeginBatch(Localizer.Localize(StringTable2.Get(-1952181200)));
                foreach (var item in _items.ToList())
                {
                    _collection.Modify(item, () => item.TextColor = value);
                }
                _collection.GetCommandQueue().EndBatch();
            }
        }
    }

    /// <summary>
    /// The same as TextColorProvider, but for the background colour.
    /// </summary>
    sealed class BackgroundColorProvider : ColorTarget
    {
        IEnumerable<TextNote> _items;
        ItemCollection _collection;

        public BackgroundColorProvider(ItemCollection collection, IEnumerable<TextNote> items)
        {
            _items = items;
            _collection = collection;
        }

        Cantabile.BasicColor ColorTarget.Color
        {
            get
            {
                TextNote first = null;
                foreach (var item in _items)
                {
                    if (first == null)
                    {
                        first = item;
                    }
                    else if (first.BackgroundColor != item.BackgroundColor)
                    {
                        return Cantabile.BasicColor.Default;
                    }
                }
                return first.BackgroundColor;
            }
            set
            {
                _collection.GetCommandQueue().BeginBatch(Localizer.Localize(StringTable2.Get(-1952181233)));
                foreach (var item in _items.ToList())
                {
                    _collection.Modify(item, () => item.BackgroundColor = value);
                }
                _collection.GetCommandQueue().EndBatch();
            }
        }
    }

    sealed class ShowNoteRowView : ListViewRow, IRetirableView
    {
        ShowNoteListView _owner;
        TextNote _item;
        Bitmap _bitmap;
        BoundLabel _label;
        RowColorSwatch _swatch;

        public ShowNoteRowView(ShowNoteListView owner)
        {
            _owner = owner;

            // The same nine-slice image is given for two of the states; the other states get null.
            Background = new SelectDrawable(
                null,
                null,
                new NineSliceImage(StringTable2.Get(-1952181025), new EdgeInsets(5), 1f),
                null,
                null,
                null,
                null,
                null,
                new NineSliceImage(StringTable2.Get(-1952181025), new EdgeInsets(5), 1f));

            _label = new BoundLabel(null);
            _label.TextColor = GuiTheme.SuccessColor;
            SubViews.Add(_label);
            // Text changes after binding remeasure the row through the owner.
            _label.AddTextChanged(OnTextChanged);

            _swatch = new RowColorSwatch(this);
            SubViews.Add(_swatch);
        }

        void OnTextChanged()
        {
            if (_item != null)
            {
                _owner.InvalidateItem(_item);
            }
        }

        protected override void OnViewRetired()
        {
            // A retired row drops its note so later text changes do not remeasure a row that is no
            // longer in use.
            _item = null;
            base.OnViewRetired();
        }

        public void Bind(TextNote item)
        {
            // _item stays null during setup so the SetText call below does not remeasure the row
            // while it is being bound.
            _item = null;
            _bitmap = _owner.LoadImage(item.ImageFile);
            _label.SetText(item.Text);
            _label.Font = new Font(item.FixedPitch ? GuiTheme.FontResourceName : GuiTheme.GetDefaultFontName(), item.FontSize, item.Bold);

            // Default uses the theme text colour; other values index the frame colour table by
            // their enum value.
            if (item.TextColor == Cantabile.BasicColor.Default)
            {
                _label.TextColor = GuiTheme.SuccessColor;
            }
            else
            {
                _label.TextColor = GuiTheme.ControlStateFrameColors[(int)item.TextColor];
            }

            if (item.FixedPitch)
            {
                // Fixed-pitch text has no padding; LayoutSubviews places its frame by hand instead
                // of using gravity.
                _label.Gravity = Gravity.Left | Gravity.Top;
                _label.Padding = EdgeInsets.Zero;
            }
            else
            {
                switch (item.TextAlignment)
                {
                    case Cantabile.ShowNotes.ShowNoteAlignment.Left:
                        _label.Gravity = Gravity.Left | Gravity.Top;
                        break;

                    case Cantabile.ShowNotes.ShowNoteAlignment.Right:
                        _label.Gravity = Gravity.Right | Gravity.Top;
                        break;

                    default:
                        _label.Gravity = Gravity.CenterHorizontal | Gravity.Top;
                        break;
                }
                _label.Padding = new EdgeInsets(10, 10, 10, 10);
            }

            _item = item;
            // The swatch is shown only on hidden notes, as a half-transparent overlay.
            _swatch.Gone = !_item.Hidden;
        }

        public override void LayoutSubviews()
        {
            // Fixed-pitch text gets a frame the size of its measured text, aligned inside a margin
            // of 10. With width 300 and text 100 wide, Right gives left 300-10-100 = 190 and
            // Center gives (300-100)/2 = 100. Text wider than 280 stays at 10.
            if (_item.FixedPitch)
            {
                var size = _owner.CalculateItemTextSize(_item, Bounds.Width - 20);
                double left = 10;
                switch (_item.TextAlignment)
                {
                    case Cantabile.ShowNotes.ShowNoteAlignment.Right:
                        if (size.Width < Bounds.Width - 20)
                            left = Bounds.Width - 10 - size.Width;
                        break;

                    case Cantabile.ShowNotes.ShowNoteAlignment.Center:
                        if (size.Width < Bounds.Width - 20)
                            left = (Bounds.Width - size.Width) / 2;
                        break;
                }
                _label.Frame = new Rectangle(left, 10, size.Width + 1, size.Height + 1);
            }
            else
            {
                // Wrapped text fills the row and aligns through the gravity and padding set in
                // Bind.
                _label.Frame = Bounds;
            }

            _swatch.Frame = Bounds;
        }

        protected override void OnDraw(DrawingContext dc)
        {
            // The background is drawn first, then the label, then the image on top, centred and
            // anchored to the top.
            Color background = GuiTheme.LinkColor;
            if (_item.BackgroundColor != Cantabile.BasicColor.Default)
            {
                background = GuiTheme.ControlStateColors[(int)_item.BackgroundColor];
            }
            dc.DrawDrawable(background, Bounds, ControlState.Normal);

            base.OnDraw(dc);

            if (_bitmap != null)
            {
                // Uses the same width and sizing as GetItemHeight, so the image fits the measured
                // row height.
                var size = _owner.CalculateItemImageSize(_item, Bounds.Width - 20);
                dc.DrawBitmap(_bitmap, Bounds.ApplyGravity(size, Gravity.CenterHorizontal | Gravity.Top), 1f);
            }
        }

        /// <summary>
        /// Overlay that tints the whole row with its background colour at alpha 128 out of 255.
        /// </summary>
        internal sealed class RowColorSwatch : View
        {
            ShowNoteRowView _row;

            public RowColorSwatch(ShowNoteRowView row)
            {
                _row = row;
            }

            protected override void OnDraw(DrawingContext dc)
            {
                // Reads the note from the owning row, so it is drawn only while that row is bound.
                var item = _row._item;
                Color color = GuiTheme.LinkColor;
                if (item.BackgroundColor != Cantabile.BasicColor.Default)
                {
                    color = GuiTheme.ControlStateColors[(int)item.BackgroundColor];
                }
                dc.FillRectangle(Bounds, new Color(color, 128));
            }
        }
    }
}

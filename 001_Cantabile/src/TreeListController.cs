/*
 * Shows a document's MIDI assignment list as an expandable grouped list, with one section per
 * group, one child row per binding, an action-menu row closing each group, and a trailing actions
 * section. SetDocument subscribes to the document's undo manager and item list so that model
 * events become list inserts, removes and moves, batched between the undo manager's changing and
 * changed notifications. Clipboard, delete and move-up/down commands resolve list positions to
 * groups or bindings through GetObjectAt and GetSelectedObjects. Drag moves use the
 * IListProviderWithMoveSupport methods, which turn flat list indices into (section, row)
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;
using GuiKit.DataTransfer;

public sealed class TreeListController : GroupedListBase, IProvideCommandTarget, IListProviderWithMoveSupport
{
	/// <summary>
	/// Document whose MIDI assignments are shown; null when unbound, in which case SourceCount and
	/// GetChildCount report zero.
	/// </summary>
	RackDocument _boundTo;
	CommandDispatcher _commandDispatcher;
	/// <summary>
	/// Item list taken from _boundTo; the command and move methods index into it without null
	/// checks, so they need a bound document.
	/// </summary>
	ItemList _group;
	/// <summary>
	/// Starts at 5 and is read and written only through RestoreFocusId and SaveFocusId.
	/// </summary>
	int _indentSize = 5;

	public TreeListController()
		: base(CreateColumns())
	{
		// Set VerticalListLayout item height
		(list.ListLayout as VerticalListLayout).FixedItemHeight = 30;

		// Create command dispatcher for this class
		_commandDispatcher = new CommandDispatcher(this);

		// The header message and URL come from string table entries.
		GetHeader().SetMessage(Localizer.Localize(StringTable2.Get(-1952082954)));
		GetHeader().SetVisibilityFlags(2);
		GetHeader().SetUrl(StringTable2.Get(-1952083759));

		// Any selection change closes an open learn dialog.
		list.SelectionChanged += () => LearnBindingDialog.CloseInstance();
		list.InsertMarkerView = GuiTheme.CreateDivider();
	}

	ICommandTarget IProvideCommandTarget.GetCommandTarget(string name)
	{
		return _commandDispatcher;
	}

	public RackDocument GetDocument()
	{
		return _boundTo;
	}

	/// <summary>
	/// Event handlers are detached from the old document and item list before the new ones are
	/// attached, so a rebind never leaves handlers on both lists; passing null just unbinds and
	/// empties the list.
	/// </summary>
	public void SetDocument(RackDocument boundTo)
	{
		// Unsubscribe from current document
		if (_boundTo != null)
		{
			_boundTo.GetUndoManager().RemoveChanging(OnBeginChanges);
			_boundTo.GetUndoManager().RemoveChanged(OnEndChanges);
			_boundTo = null;
		}

		// Detach from current item list
		if (_group != null)
		{
			_group.RemoveBindingInsertedHandler(OnBindingInsert);
			_group.RemoveBindingRemovedHandler(OnBindingRemove);
			_group.RemoveBindingMovedHandler(OnBindingMove);
			_group.RemoveGroupInsertedHandler(OnSignalInsert);
			_group.RemoveGroupRemovedHandler(OnSignalRemove);
			_group.RemoveGroupMovedHandler(OnSignalMove);
			_group.RemoveGroupChangedHandler(OnSignalGroupChanged);
			_group = null;
		}

		// Set the bound to document
		_boundTo = boundTo;

		// Subscribe to the new document
		if (_boundTo != null)
		{
			// The item list comes from the document, so _group is only non-null while _boundTo is.
			_group = _boundTo.GetMidiAssignments();
			_boundTo.GetUndoManager().AddChanging(OnBeginChanges);
			_boundTo.GetUndoManager().AddChanged(OnEndChanges);
		}

		if (_group != null)
		{
			_group.AddBindingInsertedHandler(OnBindingInsert);
			_group.AddBindingRemovedHandler(OnBindingRemove);
			_group.AddBindingMovedHandler(OnBindingMove);
			_group.AddGroupInsertedHandler(OnSignalInsert);
			_group.AddGroupRemovedHandler(OnSignalRemove);
			_group.AddGroupMovedHandler(OnSignalMove);
			_group.AddGroupChangedHandler(OnSignalGroupChanged);
		}

		// Reload entries
		ReloadEntries();

		// Reset
		if (_boundTo != null)
		{
			// After a rebind, the first row becomes the current item.
			list.MoveCurrentItem(0, SelectMode.Move, true);
		}
	}

	/// <summary>
	/// Paired with OnEndChanges so that all list edits raised during one undoable change are
	/// applied as a single update.
	/// </summary>
	void OnBeginChanges()
	{
		list.StartUpdates();
	}

	void OnEndChanges()
	{
		// Selection is restored only after the batched updates end, so it sees the final row
		// layout.
		list.EndUpdates();
		list.UpdateSelectionToLastUpdate();
	}

	/// <summary>
	/// The select flag comes from the item list; when it is false only the group's own data changes
	/// and the selection stays as it is.
	/// </summary>
	void OnSignalGroupChanged(int index, bool select)
	{
		if (select)
			SelectGroupAfterUpdate(index);
	}

	void OnSignalInsert(ItemList s, int index, PlaylistItem signal)
	{
		InsertGroup(index);
	}

	void OnSignalRemove(ItemList s, int index, PlaylistItem signal)
	{
		RemoveGroup(index);
	}

	void OnSignalMove(ItemList s, int index1, int index2)
	{
		MoveGroup(index1, index2);
	}

	/// <summary>
	/// The group's position in GetGroups is its section number, so each binding event is turned
	/// into a (section, row) child change.
	/// </summary>
	void OnBindingInsert(ItemList s, PlaylistItem signal, int index, ParameterBinding binding)
	{
		int index1 = s.GetGroups().IndexOf(signal);
		InsertChild(index1, index);
	}

	void OnBindingRemove(ItemList s, PlaylistItem signal, int index, ParameterBinding binding)
	{
		int index1 = s.GetGroups().IndexOf(signal);
		RemoveChild(index1, index);
	}

	void OnBindingMove(ItemList s, PlaylistItem signal, int from, int to)
	{
		int index1 = s.GetGroups().IndexOf(signal);
		MoveChild(index1, from, to);
	}

	/// <summary>
	/// Column widths are saved and restored under the key columnLayout as a map from segment key to
	/// width.
	/// </summary>
	[Configurable("columnLayout")]
	public Dictionary<string, double> ColumnLayout
	{
		get { return GetEditor().GetWidths(); }
		set { GetEditor().SetWidths(value); }
	}

	/// <summary>
	/// The segments with empty labels and keys sep1 to sep4 are resizable spacers between the
	/// labelled columns; the name column is the only one that cannot be resized.
	/// </summary>
	static SegmentedBar.Segment[] CreateColumns()
	{
		return new SegmentedBar.Segment[] 
		{ 
			new SegmentedBar.Segment { Key = "OSC.signalName", Label = Localizer.Localize("NAME"), Width = 122 },
			new SegmentedBar.Segment { Key = "group.channel", Label = Localizer.Localize("CHANNEL"), Width = 150, IsResizable = true },
			new SegmentedBar.Segment { Key = "sep1", Label = "", Width = 75, IsResizable = true },
			new SegmentedBar.Segment { Key = "group.data1", Label = Localizer.Localize("DATA 1"), Width = 150, IsResizable = true },
			new SegmentedBar.Segment { Key = "sep2", Label = "", Width = 75, IsResizable = true },
			new SegmentedBar.Segment { Key = "group.data2", Label = Localizer.Localize("DATA 2"), Width = 150, IsResizable = true },
			new SegmentedBar.Segment { Key = "sep3", Label = "", Width = 75, IsResizable = true },
			new SegmentedBar.Segment { Key = "group.minMaxA", Label = Localizer.Localize("MIN / MAX"), Width = 75, IsResizable = true },
			new SegmentedBar.Segment { Key = "sep4", Label = "", Width = 75, IsResizable = true },
			new SegmentedBar.Segment { Key = "settings.filter", Label = Localizer.Localize("FILTER"), Width = 100, IsResizable = true },
			new SegmentedBar.Segment { Key = "OSC.expression", Label = Localizer.Localize("EXPRESSION"), Width = 300, IsResizable = true },
		};
	}

	/// <summary>
	/// Returns early when the state already matches, which avoids a needless refresh of the group's
	/// rows.
	/// </summary>
	public void SetItemChecked(PlaylistItem sg, bool bExpand)
	{
		if (sg.GetExpanded() == bExpand)
			return;

		sg.SetExpanded(bExpand);
		RefreshGroupState(_group.GetGroups().IndexOf(sg));
	}

	/// <summary>
	/// The extra section after the last group holds the ActionsPanel that GetItemView builds; for
	/// example, 3 groups give 4 sections.
	/// </summary>
	public override int SourceCount()
	{
		if (_group == null)
			return 0;
		return _group.GetGroups().Count + 1;
	}

	public override int GetChildCount(int section)
	{
		if (_group == null)
			return 0;
		// The trailing actions section has no children.
		if (section >= _group.GetGroups().Count)
			return 0;

		var sg = _group.GetGroups()[section];
		// The extra row at the end of each group is the action menu row built by GetChildView.
		return sg.GetItemCount() + 1;
	}

	/// <summary>
	/// Rows are reused by view type: the last section gets an ActionsPanel and every other section
	/// gets a TrackPanel bound to its group.
	/// </summary>
	public override NavigableListRow GetItemView(int section)
	{
		if (section >= _group.GetGroups().Count)
		{
			var oldView = list.GetReusableView<ActionsPanel>();
			return oldView ?? new ActionsPanel();
		}
		else
		{
			var oldView = list.GetReusableView<TrackPanel>();
			var view = oldView ?? new TrackPanel();
			view.BindModel(_group.GetGroups()[section]);
			return view;
		}
	}

	/// <summary>
	/// Row indices below the group's item count are bindings; the single row past them is the
	/// action menu that targets the group.
	/// </summary>
	public override NavigableListRow GetChildView(int section, int row)
	{
		var sg = _group.GetGroups()[section];
		if (row >= sg.GetItemCount())
		{
			var oldView = list.GetReusableView<ActionMenuView>();
			var view = oldView ?? new ActionMenuView();
			view.SetTarget(sg);
			return view;
		}
		else
		{
			var oldView = list.GetReusableView<BindingEditorView>();
			var view = oldView ?? new BindingEditorView();
			view.Bind(sg[row]);
			return view;
		}
	}

	public override bool IsExpanded(int section)
	{
		if (_group == null || section >= _group.GetGroups().Count)
			return false;
		return _group.GetGroups()[section].GetExpanded();
	}

	public override void SetExpanded(int section, bool value)
	{
		_group.GetGroups()[section].SetExpanded(value);
	}

	/// <summary>
	/// Returns the stored _indentSize whatever the type.
	/// </summary>
	public override int RestoreFocusId(System.Type type)
	{
		return _indentSize;
	}

	public override void SaveFocusId(System.Type type, int level)
	{
		_indentSize = level;
	}

	/// <summary>
	/// Each state handler hides its command when it has nothing to act on, so the command and the
	/// context-menu entry disappear instead of being greyed.
	/// </summary>
	[CommandState("edit.copy")]
	CommandState OnCopyState()
	{
		if (!GetSelectedObjects().Any())
			return CommandState.Hidden;

		return CommandState.Normal;
	}

	[CommandState("edit.cut")]
	CommandState OnCutState()
	{
		if (!GetSelectedObjects().Any())
			return CommandState.Hidden;

		return CommandState.Normal;
	}

	[CommandState("edit.paste")]
	CommandState OnPasteState()
	{
		if (!HasClipboardData())
			return CommandState.Hidden;

		return CommandState.Normal;
	}

	/// <summary>
	/// Both delete commands share this state because both remove the current selection.
	/// </summary>
	[CommandState("edit.deleteKeepConnections")]
	[CommandState("edit.delete")]
	CommandState OnDeleteState()
	{
		if (!GetSelectedObjects().Any())
			return CommandState.Hidden;

		return CommandState.Normal;
	}

	[CommandState("edit.moveUp")]
	CommandState OnMoveUpState()
	{
		if (!CanMoveSelectionUp())
			return CommandState.Hidden;

		return CommandState.Normal;
	}

	[CommandState("edit.moveDown")]
	CommandState OnMoveDownState()
	{
		if (!CanMoveSelectionDown())
			return CommandState.Hidden;

		return CommandState.Normal;
	}

	/// <summary>
	/// Cut copies first and then deletes with bKeepConnections true, so the deletable selection is
	/// used: selected groups, or only bindings when no group is selected.
	/// </summary>
	[Command("edit.cut")]
	void Cut()
	{
		Copy();
		DeleteSelection(true);
	}

	/// <summary>
	/// Maps a list position to its model object; row -1 is the group header, and null marks the
	/// action-menu row or the trailing actions section, which have no object.
	/// </summary>
	public object GetObjectAt(int section, int row)
	{
		if (section >= _group.GetGroups().Count)
			return null;

		var sg = _group.GetGroups()[section];
		if (row == -1)
			return sg;

		if (row == sg.GetItemCount())
			return null;

		return sg[row];
	}

	// Get all selected items
	public IEnumerable<object> GetSelectedObjects()
	{
		// Null results from action rows are dropped, and Distinct removes repeats when several
		// positions resolve to one object.
		return GetSelectedPositions().Select(a => GetObjectAt(a.Key, a.Value)).Where(a => a != null).Distinct();
	}

	// Get the selection with bindings of selected groups removed
	public IEnumerable<object> GetTopLevelSelection()
	{
		// A binding whose owning group is also selected is left out, so copy and delete handle it
		// once, through its group.
		var selectedSignals = new HashSet<PlaylistItem>(GetSelectedObjects().OfType<PlaylistItem>());
		return GetSelectedObjects().Where((a)=>
		{
			var b = a as ParameterBinding;
			if (b != null && selectedSignals.Contains(b.GetOwner()))
				return false;

			return true;
		});
	}

	// Get all the selected groups, if any are selected, else returns all selected bindings
	public IEnumerable<object> GetDeletableSelection()
	{
		// When groups and bindings are both selected, only the groups are returned.
		var sigs = GetSelectedObjects().OfType<PlaylistItem>();
		if (sigs.Any())
			return sigs;
		return GetSelectedObjects().OfType<ParameterBinding>();
	}

	// Get the selected item, assuming there is just one selected item
	public object GetSingleSelection()
	{
		// Returns null for an empty selection and for a selection of two or more.
		var selection = GetSelectedObjects();
		if (selection.Count() == 1)
			return selection.First();
		return null;
	}

	// Test if there's item(s) on the clipboard that can be pasted
	public bool HasClipboardData()
	{
		// Checks only the format id, not the content, so Paste may still find data it cannot
		// deserialize.
		return DataBundle.QueryClipboardFormat(StringTable2.Get(-1952083490));
	}

	[Command("edit.copy")]
	void Copy()
	{
		// Selected groups are wrapped in BindingGroup so each carries its bindings in the
		// clipboard data.
		var items = GetTopLevelSelection().ToList();
		var bundle = new ClipboardPayload()
		{
			Groups = items.OfType<PlaylistItem>().Select(a => new BindingGroup(a)).ToList(),
			Bindings = items.OfType<ParameterBinding>().ToList()
		};

		// Only one list is kept: when any group is selected, loose bindings are not copied, and
		// Paste reads null lists as absent.
		if (bundle.Groups.Any())
			bundle.Bindings = null;
		else
			bundle.Groups = null;

		var db = new DataBundle();
		db.Add(StringTable2.Get(-1952083490), Serializer.Serialize(bundle, SerializeOptions.Default));
		db.SetClipboard();
	}

	/// <summary>
	/// Serializable form of a group with its bindings, used for clipboard round trips.
	/// </summary>
	class BindingGroup
	{
		public BindingGroup()
		{
		}

		public BindingGroup(PlaylistItem signal)
		{
			Group = signal;
			Bindings = signal.GetItems().ToList();
		}

		/// <summary>
		/// Adds the stored bindings back into the deserialized group and returns that group for
		/// insertion.
		/// </summary>
		public PlaylistItem Commit()
		{
			foreach (var binding in Bindings)
			{
				Group.AddItem(binding);
			}
			return Group;
		}

		[Configurable("bindingGroup")]
		public PlaylistItem Group;

		[Configurable("bindings")]
		public List<ParameterBinding> Bindings;
	}

	class ClipboardPayload
	{
		[Configurable("groups")]
		public List<BindingGroup> Groups;

		[Configurable("bindings")]
		public List<ParameterBinding> Bindings;
	}

	[Command("edit.paste")]
	void Paste()
	{
		// Nothing happens when the clipboard lacks this list's format or its data deserializes to
		// null.
		var db = DataBundle.FromClipboard();
		if (db.QueryFormat(StringTable2.Get(-1952083490)))
		{
			var bundle = Serializer.Deserialize<ClipboardPayload>(db.GetData<string>(StringTable2.Get(-1952083490)), SerializeOptions.Default);
			if (bundle == null)
				return;

			// Setting unique ids to zero on groups, their bindings and loose bindings lets pasted
			// copies get ids apart from the copied originals.
			var groups = bundle.Groups?.Select(a => a.Commit()).ToList();
			groups?.ForEach(a => a.UniqueId = 0);		// Force new ids for groups

			if (groups != null)
				EnumerableExtensions2.ForEach(groups.SelectMany(a => a.GetItems()), a => a.uniqueId = 0);

			bundle.Bindings?.ForEach(a => a.uniqueId = 0);

			// Every insert below falls in one undo batch, so a single undo removes the whole
			// paste.
			_group.GetUndoManager().BeginBatch("Paste");

			if (groups != null)
			{
				// Actually paste the groups
				var pasteSelStart = CurrentPosition();
				// Groups go in at the current section, in order; with no current position (-1)
				// they are appended after the last group.
				var pasteSig = pasteSelStart.Key;		
				if (pasteSig == -1)
					pasteSig = _group.GetGroups().Count;

				for (int i=0; i<groups.Count; i++)
				{
					_group.InsertGroup(pasteSig + i, groups[i]);
				}
			}

			if (bundle.Bindings != null)
			{
				// Actually paste the bindings
				// Get paste target
				PlaylistItem pasteBg = null;
				int pasteBind = -1;
				var pasteSelStart = CurrentPosition();
				// When the current section is a real group, bindings go at the current row; a
				// header (-1), action row or out-of-range row appends at the group's end.
				// Otherwise they go to the end of the default group.
				if (pasteSelStart.Key >= 0 && pasteSelStart.Key < _group.GetGroups().Count)
				{
					pasteBg = _group.GetGroups()[pasteSelStart.Key];
					pasteBind = pasteSelStart.Value;
					if (pasteBind < 0 || pasteBind >= pasteBg.GetItemCount())
						pasteBind = pasteBg.GetItemCount();
				}
				else
				{
					pasteBg = _group.GetDefaultGroup();
					pasteBind = pasteBg.GetItemCount();
				}

				// Paste the bindings
				for (int i=0; i<bundle.Bindings.Count; i++)
				{
					_group.InsertBinding(pasteBg, pasteBind + i, bundle.Bindings[i]);
				}
			}

			// The shell is activated after the batch closes.
			_group.GetUndoManager().EndBatch();
			AppHost.Shell.Activate();
		}
	}

	[Command("edit.deleteKeepConnections")]
	[Command("edit.delete")]
	void DeleteSelection()
	{
		DeleteSelection(false);
	}

	/// <summary>
	/// All removals share one undo batch; bKeepConnections picks the group-first selection over the
	/// top-level selection.
	/// </summary>
	void DeleteSelection(bool bKeepConnections)
	{
		_boundTo.GetUndoManager().BeginBatch(Localizer.Localize("Delete"));

		List<object> sel;
		if (bKeepConnections)
			sel = GetDeletableSelection().ToList();
		else
			sel = GetTopLevelSelection().ToList();

		foreach (var i in sel)
		{
			var prov = i as PlaylistItem;
			if (prov != null)
			{
				_group.RemoveGroup(prov);
			}
			else
			{
				_group.RemoveBinding((ParameterBinding)i);
			}
		}

		_boundTo.GetUndoManager().EndBatch();
	}

	/// <summary>
	/// Moves the single selected group or binding one step in direction dir (-1 up, 1 down); with
	/// bTestOnly true it only reports whether the move is possible, which drives the command
	/// states.
	/// </summary>
	bool MoveSelectionUpDown(int dir, bool bTestOnly)
	{
		var selItem = GetSingleSelection();
		if (selItem == null)
			return false;

		var isig = selItem as PlaylistItem;
		if (isig != null)
		{
			var index = _group.GetGroups().IndexOf(isig);
			var dest = index + dir;
			if (dest >= 0 && dest < _group.GetGroups().Count)
			{
				if (!bTestOnly)
					_group.MoveGroup(index, index + dir);
				return true;
			}
			return false;
		}

		var binding = selItem as ParameterBinding;
		if (binding != null)
		{
			// A binding first moves within its group; at an edge it crosses into the neighbouring
			// group.
			var bindIndex = binding.GetOwner().IndexOfItem(binding);
			var dest = bindIndex + dir;
			var sigs = binding.GetRackNode().GetGroups();
			var currentRow = sigs.IndexOf(binding.GetOwner());
			if (dest >= 0 && dest < binding.GetOwner().GetItemCount())
			{
				if (!bTestOnly)
					binding.GetRackNode().MoveBinding(binding.GetOwner(), bindIndex, bindIndex + dir);
				return true;
			}

			// Moving up from the first binding sends it to the previous group with index -1; for
			// example, the binding at row 0 of group 2 goes to the end of group 1.
			if (dest < 0 && currentRow > 0)
			{
				if (!bTestOnly)
					binding.GetRackNode().MoveBindings(Enumerable.Repeat(binding, 1), sigs[currentRow - 1], -1);
				return true;
			}

			// Moving down from the last binding sends it to row 0 of the next group.
			if (dest > 0 && currentRow + 1 < sigs.Count)
			{
				if (!bTestOnly)
					binding.GetRackNode().MoveBindings(Enumerable.Repeat(binding, 1), sigs[currentRow + 1], 0);
				return true;
			}
		}

		return false;
	}

	bool CanMoveSelectionUp()
	{
		return MoveSelectionUpDown(-1, true);
	}

	bool CanMoveSelectionDown()
	{
		return MoveSelectionUpDown(1, true);
	}

	[Command("edit.moveUp")]
	void MoveSelectionUp()
	{
		MoveSelectionUpDown(-1, false);
	}

	[Command("edit.moveDown")]
	void MoveSelectionDown()
	{
		MoveSelectionUpDown(1, false);
	}

	/// <summary>
	/// Builds edit commands plus a colour entry for selected colour targets; a source-selection
	/// submenu is appended only when bindings are selected.
	/// </summary>
	public override void OnContextMenu(PointerKind type, View hitTest, Vector? location)
	{
		Menu menu = new Menu(null);
		menu.InitItems = new MenuBase[] {
			new MenuItem(Localizer.Localize("Cut"), "edit.cut"),
			new MenuItem(Localizer.Localize("Copy"), "edit.copy"),
			new MenuItem(Localizer.Localize("Paste"), "edit.paste"),
			new MenuItem(Localizer.Localize("Delete"), "edit.delete"),
			new MenuSeparator(),
			new CommandMenuItem(new TrackGroup(GetSelectedObjects().OfType<ColorTarget>()), null, false, null)
		};

		var sel = GetSelectedObjects().OfType<ParameterBinding>();
		if (sel.Any())
		{
			menu.Items.Add(new MenuSeparator());
			menu.Items.Add(new SourceSelectionMenu(_group, sel));
		}

		// With no pointer location, as from a keyboard, the menu opens at x 120 on the vertical
		// centre of the current row.
		if (!location.HasValue && list.CurrentItem != -1)
		{
			var itemRect = list.ListLayout.GetItemRect(list.CurrentItem);
			location = new Vector(120, list.ContentView.ConvertCoordsTo(this, itemRect.Center).Y);
		}

		// Falls back to (5, 5) when there is neither a location nor a current row.
		TrackPopupMenu(menu, location ?? new Vector(5, 5), type);
	}

	public void AddEmptyRow()
	{
		GetDocument().GetMidiAssignments().InsertBinding(null, -1, new ParameterBinding());
	}

	public void ShowItemEditor()
	{
		LearnBindingDialog.Open(_group.GetDocument(), null, null, null);
	}

	/// <summary>
	/// Lazily turns flat list indices into groups (header rows) and bindings, skipping invalid
	/// indices, the trailing actions section and action-menu rows; yields nothing without a
	/// document.
	/// </summary>
	IEnumerable<object> GetItemsForIndices(IEnumerable<int> indices)
	{
		if (_boundTo == null)
			yield break;

		foreach (var i in indices)
		{
			int section;
			int row;
			if (!TryGetPosition(i, out section, out row))
				continue;

			if (section >= _group.GetGroups().Count)
				continue;

			var sg = _group.GetGroups()[section];
			if (row < 0)
			{
				yield return sg;
				continue;
			}

			if (row >= sg.GetItemCount())
				continue;

			yield return sg[row];
		}
	}

	/// <summary>
	/// If any group is among the indices only groups are returned, so a mixed drag moves only
	/// groups.
	/// </summary>
	IEnumerable<object> GetItemsOrSignalsForIndices(IEnumerable<int> indices)
	{
		var l1 = GetItemsForIndices(indices).OfType<PlaylistItem>();
		if (l1.Any())
			return l1;

		return GetItemsForIndices(indices).OfType<ParameterBinding>();
	}

	bool IListProviderWithMoveSupport.CanMove(IEnumerable<int> indices)
	{
		return GetItemsOrSignalsForIndices(indices).Any();
	}

	bool IListProviderWithMoveSupport.CanMove(IEnumerable<int> indices, ref int destination)
	{
		// The first TryGetPosition output is the section, so rowDest holds the group index and
		// sectionDest the row inside it.
		bool bSignals = GetItemsOrSignalsForIndices(indices).FirstOrDefault() is PlaylistItem;
		if (bSignals)
		{
			int rowDest, sectionDest;

			// An invalid position past index 0 is read as a drop after the last group; index 0 or
			// less cancels the move.
			if (!TryGetPosition(destination, out rowDest, out sectionDest))
			{
				// Moving to a non-valid destination?
				if (destination > 0)
					rowDest = _group.GetGroups().Count;	// At the end of the list
				else
					return false;
			}

			// Group drops are clamped to 0..Count and snapped to the header of the target, or to
			// the end position when it equals Count.
			if (rowDest < 0)
				rowDest = 0;
			if (rowDest >= _group.GetGroups().Count)
				rowDest = _group.GetGroups().Count;

			destination = GetFlatIndex(rowDest, -1);
			return true;
		}

		bool bBindings = GetItemsOrSignalsForIndices(indices).FirstOrDefault() is ParameterBinding;
		if (bBindings)
		{
			int rowDest, sectionDest;

			// Binding drops clamp to the last group when out of range, using its item count to
			// mean after its last binding.
			if (!TryGetPosition(destination, out rowDest, out sectionDest))
				return false;

			if (rowDest < 0)
				rowDest = _group.GetGroups().Count - 1;
			if (rowDest >= _group.GetGroups().Count)
			{
				rowDest = _group.GetGroups().Count - 1;
				sectionDest = _group.GetGroups()[rowDest].GetItemCount();	// Go after end of section
			}

			// A drop on a header maps to the first child of an expanded group, or to the index
			// just after the header of a collapsed one.
			var dest = _group.GetGroups()[rowDest];
			if (sectionDest < 0)
			{
				if (dest.GetExpanded())
					destination = GetFlatIndex(rowDest, 0);	// Move first
				else
					destination = GetFlatIndex(rowDest, -1) + 1;	// Move after header
				return true;
			}

			destination = GetFlatIndex(rowDest, sectionDest);
			return true;
		}

		return false;
	}

	void IListProviderWithMoveSupport.Move(IEnumerable<int> indices, int destination)
	{
		int rowDest, sectionDest;

		// Groups and bindings are handled in separate passes; by GetItemsOrSignalsForIndices only
		// one kind is present.
		var groups = GetItemsOrSignalsForIndices(indices).OfType<PlaylistItem>().ToList();
		if (groups.Count > 0)
		{
			if (!TryGetPosition(destination, out rowDest, out sectionDest))
			{
				// Moving to a non-valid destination?
				if (destination > 0)
					rowDest = _group.GetGroups().Count;	// At the end of the list
				else
					return;
			}

			if (rowDest < 0)
				rowDest = 0;
			if (rowDest >= _group.GetGroups().Count)
				rowDest = _group.GetGroups().Count;

			// Several groups move in one undo batch; a single move needs none.
			if (groups.Count > 1)
				_group.GetUndoManager().BeginBatch("Move");

			foreach (var i in groups)
			{
				int from = _group.GetGroups().IndexOf(i);
				// Each move shifts later groups up, so rowDest drops by one when moving forward.
				// Example: A,B,C,D moving A (0) to 3 gives rowDest 2, yielding B,C,A,D, and
				// rowDest becomes 3 for the next group.
				if (rowDest > from)
					rowDest--;

				_group.MoveGroup(from, rowDest);
				rowDest++;
			}

			if (groups.Count() > 1)
				_group.GetUndoManager().EndBatch();
		}

		var bindings = GetItemsOrSignalsForIndices(indices).OfType<ParameterBinding>().ToList();
		if (bindings.Count > 0)
		{
			if (!TryGetPosition(destination, out rowDest, out sectionDest))
				return;

			// Dropping on a header targets the group before it; a drop on the first header
			// (rowDest becomes -1) is ignored.
			if (sectionDest < 0)
				rowDest--;

			if (rowDest < 0)
				return;

			if (rowDest >= _group.GetGroups().Count)
				rowDest = _group.GetGroups().Count - 1;

			var dest = _group.GetGroups()[rowDest];
			// Into that group an expanded target appends at its end, and a collapsed one inserts
			// at row 0.
			if (sectionDest < 0)
			{
				if (dest.GetExpanded())
					sectionDest = dest.GetItemCount();
				else
					sectionDest = 0;
			}

			// Rows past the end are clamped to append, as the action-menu row sits one past the
			// last binding.
			if (sectionDest > dest.GetItemCount())
				sectionDest = dest.GetItemCount();

			_group.MoveBindings(bindings, dest, sectionDest);
		}
	}
}

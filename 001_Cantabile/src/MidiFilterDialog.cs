/*
 * Edits the ordered list of MIDI filter items held by a ChannelGroup, reached through a
 * FilterDocument or given directly, in one reusable window. The list view mirrors the group's
 * items index for index, plus one trailing null row that stands for the add prompt. Every insert,
 * remove and move goes through a reversible command on an undo stack stored in the group's tag, so
 * each group keeps its own history across dialog sessions. Selecting exactly one filter builds, or
 * reuses from a per-item cache, an editor panel shown in the options box. Preview mode points a
 * monitor endpoint at the group's inputs and forwards incoming MIDI to the focused editor, and
 * SetSlot(null) tears everything down when the document changes or the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile.Core;
using GuiKit;
using GuiKit.DataTransfer;
using GuiKit.Forms;

/// <summary>
/// Dialog window for creating and editting MIDI signal chains.
/// </summary>
public sealed class MidiFilterDialog : Dialog
{
	/// <summary>
	/// Single window shared by OpenFor; later calls retarget it to another slot instead of creating
	/// a second dialog.
	/// </summary>
	static MidiFilterDialog _instance;

	// UI Controls
	CheckBox chkPreview;
	/// <summary>
	/// In non-modal use OnWillAppear hides this button and relabels Cancel as Close.
	/// </summary>
	Button btnOK;
	Button btnCancel;
	/// <summary>
	/// Items match _filterContext.GetItems() at the same indices, plus one trailing null for the
	/// add row; every command changes both lists at the same index so they stay aligned.
	/// </summary>
	ListView<MidiFilterItem> lstItems;
	GroupBox grpOptions;
	/// <summary>
	/// Editors are cached per filter item, so reselecting a filter reuses its built form; SetSlot
	/// disposes their host forms and clears the cache when the edited slot changes.
	/// </summary>
	Dictionary<MidiFilterItem, MappingEditorBase> _editors;

	// Editing context
	MidiFilterItem _selectedFilter;
	/// <summary>
	/// Right-click menu for the list; the Edit... button gets its own instance from the same
	/// factory, with the same handlers.
	/// </summary>
	Menu _addMidiFilterMenu;
	/// <summary>
	/// Taken from the DialogState in the current group's tag, so it is shared by every dialog that
	/// edits that group.
	/// </summary>
	ScreenStack<MidiFilterDialog> _undoSystem;

	// Filtering status
	bool _isPreview;

	/// <summary>
	/// Attached to the engine's main graph while the engine runs; it gets a target only during
	/// preview, and its handler is OnToolbarUpdated.
	/// </summary>
	EndpointNode _monitor;

	// What filter chain we're editting
	ChannelGroup _filterContext;

	/// <summary>
	/// Document whose channel group is edited; null while the dialog has nothing to edit.
	/// </summary>
	FilterDocument _slot;

	/// <summary>
	/// Returns without showing anything unless the edition has the InputProcessing feature. The
	/// first call creates the dialog owned by the shell; later calls reuse it through SetSlot. In
	/// both cases the window is shown and activated.
	/// </summary>
	public static void OpenFor(FilterDocument slot)
	{
		if (!AppInfo.HasEdition(FeatureFlag.InputProcessing))
			return;

		if (_instance == null)
		{
			_instance = new MidiFilterDialog(slot);
			_instance.Owner = AppHost.Shell;
			_instance.Show();
		}
		else
		{
			// SetSlot returns at once for the slot already shown, so reopening the same document
			// keeps its selection and cached editors.
			_instance.SetSlot(slot);
			_instance.Show();
		}
		_instance.Activate();
	}

	/// <summary>
	/// Edits a group without a document: _slot stays null, so no slot events are subscribed and the
	/// title keeps its default text.
	/// </summary>
	public MidiFilterDialog(ChannelGroup filterContext)
		: this()
	{
		SetFilterContext(filterContext);
	}

	public MidiFilterDialog(FilterDocument slot)
		: this()
	{
		SetSlot(slot);
	}

	/// <summary>
	/// The controls are assigned inside the Content initializer, so lstItems, chkPreview and
	/// grpOptions exist before the public constructors call SetSlot or SetFilterContext. The
	/// preview checkbox starts hidden unless the audio engine is already running.
	/// </summary>
	private MidiFilterDialog()
	{
		_editors = new Dictionary<MidiFilterItem, MappingEditorBase>();
		// Setup window
		Title = Localizer.Localize("MIDI Filter Chain Editor");
		Resizeable = false;

		// Create the main context menu
		_addMidiFilterMenu = CreateContextMenuInternal();

		// Setup content
		Content = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(10),
			Spacing=5,
			InitSubViews = new View[]{
				new Label(Localizer.Localize("MIDI Filters:")),
				lstItems=new ListView<MidiFilterItem>()
				{
					Width=-1,
					Height=-1,
					MinHeight=80,
					SelectionChanged=OnSelectionChanged,
					HasCheckBoxes=true,
					ShowColumnHeaders=false,
					MultiSelect=true,
					LoadColumns=new ListViewColumn[] { 
						new ListViewColumn(Localizer.Localize("Midi Filter"), 180, 0, Gravity.Stretch),
					},
					// Each item has a check box that allows the item to be enabled/disabled
					GetItemCheck=(a) => a != null ? (bool?)a.Enabled : null,
					SetItemCheck=(f,b)=>{
						// The empty hook runs before the flag changes, and RefreshItem runs after
						// it so the row's "(disabled)" prefix is redrawn. The null add row has no
						// check value, because GetItemCheck returns null for it.
						OnItemChecking(f);
						f.Enabled = b;
						RefreshItem(f);
					},
					// Render a listbox item
					FormatItem = (a,pos) =>
					{
						// Null is the placeholder row that SetFilterContext appends after the real
						// filters.
						if (a == null)
							return Localizer.Localize("(Add Midi Filter...)");

						// Disabled?
						if (!a.Enabled)
						{
							return Localizer.Localize("((disabled)) ") + a.GetTitle();
						}

						// Normal
						return a.GetTitle();
					},

					// Context menu for the list
					ProvideContextMenu=()=>{
						// Returns the same menu instance every time; its MenuOpening handlers
						// recompute Enabled each time it opens.
						return _addMidiFilterMenu;
					},

					// Handle special keys
					KeyDown=OnListBoxKeyDown,
					KeyChar=(_)=> (((int)Keyboard.CurrentModifiers) & (int)KeyModifier.Control) != 0 ? false : true
				},
				grpOptions=new GroupBox(Localizer.Localize("<no filter selected>")) { Height = 195, Width = 490 },
				new LinearLayout(Orientation.Horizontal)
				{
					Gravity=Gravity.Bottom,
					Height=Length.WrapContent,
					Spacing=5,
					InitSubViews = new View[]
					{
						chkPreview = new CheckBox(Localizer.Localize("Real time preview")) { Checked=false, Click=OnPreviewChecked, Visible=HostController.GetInstance().GetAudioEngine().IsRunning() },
						new Label(string.Empty) { Width = -1 },
						new Button(Localizer.Localize("Cut/Copy/Paste...")) { HasDropArrow=true, PopupMenu=CreateCopyMenu() },
						new Button(Localizer.Localize("Add MIDI Filter...")) 
						{ 
							HasDropArrow=true, 
							PopupMenu = new Menu() 
							{ 
								InitItems = (new MenuItem[] 
								{ 
									new FilterTypeMenuItem(MidiFilterItemType.ChannelMap), 
									new FilterTypeMenuItem(MidiFilterItemType.ChannelSelect), 
									new FilterTypeMenuItem(MidiFilterItemType.CCMap), 
									new FilterTypeMenuItem(MidiFilterItemType.CCLatch), 
									new FilterTypeMenuItem(MidiFilterItemType.CCToProgramMap), 
									new FilterTypeMenuItem(MidiFilterItemType.Transpose), 
									new FilterTypeMenuItem(MidiFilterItemType.VelocityCurve), 
									new FilterTypeMenuItem(MidiFilterItemType.VelocityGate), 
									new FilterTypeMenuItem(MidiFilterItemType.PitchedVelocityRamp),	
									new FilterTypeMenuItem(MidiFilterItemType.ParameterAutomation),
									new FilterTypeMenuItem(MidiFilterItemType.NoteAsController),
									new FilterTypeMenuItem(MidiFilterItemType.AfterTouchToController),
									new FilterTypeMenuItem(MidiFilterItemType.Split),
									new FilterTypeMenuItem(MidiFilterItemType.KeyRange),
									new FilterTypeMenuItem(MidiFilterItemType.KeyRangeToNote),
									new FilterTypeMenuItem(MidiFilterItemType.SuppressEvents),
									new FilterTypeMenuItem(MidiFilterItemType.ButtonBank),
									new FilterTypeMenuItem(MidiFilterItemType.HuiSwitchDecoder),
									new FilterTypeMenuItem(MidiFilterItemType.ProgramMap),									
									new FilterTypeMenuItem(MidiFilterItemType.Sostenuto),
									new FilterTypeMenuItem(MidiFilterItemType.SysexEncoder),
									new FilterTypeMenuItem(MidiFilterItemType.SysexDecoder),
									new FilterTypeMenuItem(MidiFilterItemType.StickyNote),
								}).OrderBy(x => x.Title.Replace(" Filter", string.Empty)),
								MenuOpening = (mnu) =>
								{
									// The items were sorted by title with " Filter" removed, so
									// the automation entry is found by type, not by position. It
									// is enabled only when the current group has routing, and the
									// check runs each time the menu opens.
									mnu.Items.OfType<FilterTypeMenuItem>().First(x=>x.GetFilterType() == MidiFilterItemType.ParameterAutomation).Enabled = _filterContext.GetRouting() != null;
								},
								ContainedItemClicked = Menu_ItemClicked,
							} 
						},
						new Button(Localizer.Localize("Edit...")) { HasDropArrow=true, PopupMenu=CreateContextMenuInternal() },
						btnOK=new Button(Localizer.Localize("OK")){ IsDefault=true, },
						btnCancel=new Button(Localizer.Localize("Cancel")){ IsCancel=true }
					}
				}
			}
		};

		(Client as Form).DebugName = "admin";

		// Create the preview monitor
		_monitor = new EndpointNode();
		_monitor.SetLabel("midi_filter_monitor");
		// Every MIDI message the monitor receives is passed to OnToolbarUpdated.
		_monitor.SetHandler(OnToolbarUpdated);
	}

	/// <summary>
	/// Updates the title or the slot being edited
	/// </summary>
	void UpdateTitle()
	{
		// Also registered as the slot's name-changed handler, so the title follows renames; it
		// needs _slot to be non-null.
		Title = string.Format(Localizer.Localize("Edit MIDI filter Chain '{0}'"), _slot.GetTitle());
	}

	/// <summary>
	/// Changes the current slot being editted or cancle's the dialog if slot is null
	/// </summary>
	/// <param name="slot"></param>
	void SetSlot(FilterDocument slot)
	{
		// Same-slot calls do nothing, which includes SetSlot(null) when no slot is set.
		if (_slot == slot)
			return;

		// Clean up old editors
		_editors.Values.ToList().ForEach(a => a.HostForm.Dispose());
		_editors.Clear();

		// Update subscriptions
		if (_slot != null)
		{
			// Unsubscribe from the outgoing slot so its events stop reaching this dialog.
			_slot.RemoveModifiedHandler(Slot_Modified);
			_slot.RemoveNameChangedHandler(UpdateTitle);
		}

		// Save slot reference
		_slot = slot;

		if (slot != null)
		{
			// Link up to slot
			_slot.AddModifiedHandler(Slot_Modified);
			// Subscribe before filling the list; SetFilterContext populates the items and
			// UpdateTitle then uses the new slot's title.
			_slot.AddNameChangedHandler(UpdateTitle);

			// Do the initial configuration
			SetFilterContext(slot == null ? null : slot.GetChannelGroup());
			UpdateTitle();
		}
		else
		{
			SetFilterContext(null);
			// A null slot empties the list and hides the window; Slot_Modified, OnWillDisappear
			// and non-modal OnClose all end editing this way.
			Hide();
		}
	}

	/// <summary>
	/// Any modification of the slot drops the dialog's target and hides it, rather than leaving the
	/// window showing the previous chain.
	/// </summary>
	void Slot_Modified()
	{
		SetSlot(null);
	}


	/// <summary>
	/// Sets the filter chain being editted
	/// </summary>
	/// <param name="filterContext"></param>
	void SetFilterContext(ChannelGroup filterContext)
	{
		// Stop preview
		if (_filterContext != null)
		{
			// Preview is stopped while the old group is still in the field, because StopPreview
			// clears the selection marker on _filterContext and resets the monitor target.
			StopPreview();
		}

		// Update field
		_filterContext = filterContext;

		// Resubscribe
		if (_filterContext != null)
		{
			// Grab the shared data
			var data = _filterContext.GetTag() as DialogState;
			if (data == null)
			{
				// The first dialog to see this group creates its state and stores it as the
				// group's tag; later visits find it there, so the undo history is per group.
				data = new DialogState()
				{
					UndoStack = new ScreenStack<MidiFilterDialog>(),
				};
				_filterContext.SetTag(data);
			}
			_undoSystem = data.UndoStack;

			// Start preview
			if (chkPreview.Checked)
			{
				// The checkbox state carries over between groups, so an active preview restarts on
				// the new group. StopPreview above reset _isPreview, so the restart is not skipped
				// by StartPreview's guard.
				StartPreview();
			}

			// Populate the dialog
			lstItems.Items.Clear();
			lstItems.Items.AddRange(_filterContext.GetItems());
			// With an empty chain, index 0 is this add row, so the selection then reports no
			// filters.
			lstItems.Items.Add(null);		// Dummy entry for add new...
			lstItems.SelectedIndex = 0;
		}
		else
		{
			lstItems.Items.Clear();
			lstItems.SelectedIndex = -1;
		}
		// Selection handling is raised explicitly so grpOptions and _selectedFilter are recomputed
		// for the new contents.
		lstItems.OnSelectionChanged();
	}

	/// <summary>
	/// Detaches the preview monitor from the audio engine
	/// </summary>
	void DetachMonitor()
	{
		_monitor.SetContainer(null);
	}

	/// <summary>
	/// Attaches the preview monitor to the audio engine
	/// </summary>
	void AttachMonitor()
	{
		// Registered as the engine's started handler while the dialog is visible, and called
		// directly when it appears with the engine already running.
		_monitor.SetContainer(HostController.GetInstance().GetAudioEngine().GetMainGraph());
	}

	/// <summary>
	/// Non-modal windows show only a Close button. The three engine handlers added here are removed
	/// in OnWillDisappear, so each appearance pairs one add with one remove.
	/// </summary>
	protected override void OnWillAppear()
	{
		if (!IsModal)
		{
			// OK button gone
			btnOK.Gone = true;
			btnCancel.Text = Localizer.Localize("Close");
		}

		HostController.GetInstance().GetAudioEngine().AddStartedHandler(AttachMonitor);
		HostController.GetInstance().GetAudioEngine().AddStoppedHandler(DetachMonitor);
		HostController.GetInstance().GetAudioEngine().AddRunningChangedHandler(OnLiveButttonPreviewChanged);

		// The started event has already fired if the engine is running, so the monitor is attached
		// here instead.
		if (HostController.GetInstance().GetAudioEngine().IsRunning())
			AttachMonitor();

		base.OnWillAppear();
	}

	protected override void OnWillDisappear()
	{
		DetachMonitor();

		HostController.GetInstance().GetAudioEngine().RemoveStartedHandler(AttachMonitor);
		HostController.GetInstance().GetAudioEngine().RemoveStoppedHandler(DetachMonitor);
		HostController.GetInstance().GetAudioEngine().RemoveRunningChangedHandler(OnLiveButttonPreviewChanged);

		// Clearing the slot also disposes the editors and empties the list, so the next OpenFor
		// passes SetSlot's same-slot check and rebuilds from the document it is given.
		SetSlot(null);

		base.OnWillDisappear();
	}

	/// <summary>
	/// A non-modal dialog only clears its slot, which hides it, and base.OnClose is not called;
	/// modal dialogs use the base behaviour.
	/// </summary>
	public override void OnClose()
	{
		if(!IsModal)
		{
			SetSlot(null);
		}
		else
		{
			base.OnClose();
		}
	}

	/// <summary>
	/// On any engine running-state change, the checkbox is visible only while the engine runs, is
	/// unchecked, and preview is stopped.
	/// </summary>
	void OnLiveButttonPreviewChanged()
	{
		chkPreview.Visible = HostController.GetInstance().GetAudioEngine().IsRunning();
		chkPreview.Checked = false;
		StopPreview();
	}

	/// <summary>
	/// Messages go to the cached editor of the single selected filter, together with the view that
	/// last had focus. This happens only while the preview box is checked; if that filter's editor
	/// hasn't been built, nothing happens.
	/// </summary>
	void OnToolbarUpdated(MidiMessage e)
	{
		// Send external change to the filter UI that has focus
		var focus = ((Form)Client).LastFocusedView;
		MappingEditorBase filterUI;
		if (focus != null && _selectedFilter!=null && chkPreview.Checked)
		{
			if (_editors.TryGetValue(_selectedFilter, out filterUI))
			{
				filterUI.ApplyMidiMessage(focus, e);
			}
		}
	}

	/// <summary>
	/// Starts preview mode
	/// </summary>
	void StartPreview()
	{
		if (!_isPreview)
		{
			// The guard makes repeated starts harmless: the monitor is aimed at the group's inputs
			// and the current filter is marked on the group once.
			_monitor.SetTarget(_filterContext.GetInputs());
			_filterContext.SetSelected(_selectedFilter);
			_isPreview = true;
		}
	}

	/// <summary>
	/// Stops preview mode
	/// </summary>
	void StopPreview()
	{
		if (_isPreview)
		{
			// Undoes StartPreview's two steps in reverse order.
			_filterContext.SetSelected(null);
			_monitor.SetTarget(null);
			_isPreview = false;
		}
	}

	/// <summary>
	/// Drops the null add row and is evaluated again on each enumeration, so it always reflects the
	/// current list selection.
	/// </summary>
	IEnumerable<MidiFilterItem> SelectedFilters
	{
		get
		{
			return lstItems.SelectedItems.Where(x=>x!=null);
		}
	}

	/// <summary>
	/// All real filters in list order, which matches the chain order.
	/// </summary>
	IEnumerable<MidiFilterItem> ActualFilters
	{
		get
		{
			return lstItems.Items.Where(x => x!=null);
		}
	}


	bool AnySelectedFilters
	{
		get
		{
			return SelectedFilters.Any();
		}
	}

	/// <summary>
	/// Counts real filters only; for example, a filter selected together with the add row still
	/// counts as one.
	/// </summary>
	bool OnlyOneSelectedFilter
	{
		get
		{
			return SelectedFilters.Count() == 1;
		}
	}

	/// <summary>
	/// With zero or several filters selected, the options box is emptied and the group's selected
	/// marker is cleared whether or not preview is on. With exactly one, its editor is created or
	/// reused and shown.
	/// </summary>
	void OnSelectionChanged()
	{
		var sel = SelectedFilters.ToList();
		if (sel.Count == 0)
		{
			grpOptions.Text = Localizer.Localize("<no filter selected>");
			grpOptions.Content = null;

			_selectedFilter = null;
			if (_filterContext != null)
			{
				_filterContext.SetSelected(null);
			}
		}
		else if (sel.Count > 1)
		{
			grpOptions.Text = Localizer.Localize("<multiple filters selected>");
			grpOptions.Content = null;

			_selectedFilter = null;
			if (_filterContext != null)
			{
				_filterContext.SetSelected(null);
			}
		}
		else
		{
			var newSel = sel[0];
			// Reselecting the filter already shown changes nothing, including the options box
			// content.
			if (_selectedFilter == sel[0])
				return;

			_selectedFilter = newSel;
			// The filter is marked on the chain only while previewing, as StartPreview does.
			if (_isPreview)
				_filterContext.SetSelected(newSel);

			// The header uses the type's display name with " Filter" removed, as the Add menu does
			// when it sorts its items.
			grpOptions.Text = MidiFilterItem.GetDisplayName(newSel.GetItemType()).Replace(" Filter", string.Empty);	// Group header text

			// Create the UI
			MappingEditorBase filterUI;
			if (!_editors.TryGetValue(newSel, out filterUI))
			{
				filterUI = CreateFilterUI(newSel);
				// For a type with no editor, the header changes but the content and cache do not,
				// so the next selection tries to build the editor again.
				if (filterUI == null)
					return;

				filterUI.UndoManager= this;
				// The host form is built only when the editor doesn't already have one, and
				// PullFromModel then loads the filter's current values into the controls.
				if (filterUI.HostForm == null)
				{
					filterUI.HostForm = new Form(filterUI.BuildView())
					{
						DebugName = Localizer.Localize("filter_ui"),
						Width = Length.WrapContent
					};
					filterUI.PullFromModel();
				}

				_editors.Add(newSel, filterUI);

			}

			grpOptions.Content = filterUI.HostForm;
		}
	}



	/// <summary>
	/// Empty hook, called before a row's enabled flag changes.
	/// </summary>
	public void OnItemChecking(MidiFilterItem filter)
	{
	}

	/// <summary>
	/// Redraws one row so FormatItem's text, such as the disabled prefix, is current.
	/// </summary>
	public void RefreshItem(MidiFilterItem filter)
	{
		lstItems.UpdateItem(filter);
	}

	/// <summary>
	/// Creates an ui for the filter
	/// </summary>
	/// <param name="filter"></param>
	/// <returns></returns>
	static MappingEditorBase CreateFilterUI(MidiFilterItem filter)
	{
		// Every type offered by the Add menu has a case here. A type added to the menu without a
		// case gets null, and selecting it shows no editor.
		switch (filter.GetItemType())
		{
			case MidiFilterItemType.ChannelMap:
				return new MidiRoutingPanel(filter);
			case MidiFilterItemType.CCMap:
				return new CCMapEditor(filter);
			case MidiFilterItemType.ChannelSelect:
				return new MidiChannelBarView(filter);
			case MidiFilterItemType.Transpose:
				return new TransposeEditor(filter);
			case MidiFilterItemType.CCLatch:
				return new MidiMappingEditor(filter);
			case MidiFilterItemType.CCToProgramMap:
				return new ProgramChangePanel(filter);
			case MidiFilterItemType.VelocityCurve:
				return new MidiEventMappingEditor(filter);

			case MidiFilterItemType.VelocityGate:
				return new VelocityFilterEditor(filter);

			case MidiFilterItemType.Split:
				return new SplitEditor(filter);

			case MidiFilterItemType.KeyRange:
				return new KeyRangeEditor(filter);

			case MidiFilterItemType.PitchedVelocityRamp:
				return new NoteTransformPanel(filter);

			case MidiFilterItemType.NoteAsController:
				return new NoteModifierEditor(filter);

			case MidiFilterItemType.SuppressEvents:
				return new MidiFilterEditorView(filter);

			case MidiFilterItemType.ButtonBank:
				return new BankSelectEditor(filter);

			case MidiFilterItemType.AfterTouchToController:
				return new SourceEditorPanel(filter);

			case MidiFilterItemType.ParameterAutomation:
				return new ControllerMappingPanel(filter);

			case MidiFilterItemType.HuiSwitchDecoder:
				return new CcToProgramMapEditor(filter);

			case MidiFilterItemType.ProgramMap:
				return new ProgramChangeEditor(filter);

			case MidiFilterItemType.Sostenuto:
				return new SostenutoEditor(filter);

			case MidiFilterItemType.SysexEncoder:
				return new ControllerMappingEditor(filter);

			case MidiFilterItemType.SysexDecoder:
				return new ControllerMappingEditor2(filter);

			case MidiFilterItemType.KeyRangeToNote:
				return new MidiInputEditor(filter);

			case MidiFilterItemType.StickyNote:
				return new StickyNoteEditor(filter);
		}
		return null;
	}

	/// <summary>
	/// Prompts for file and loads MIDI filters
	/// </summary>
	void LoadMidiFilters()
	{
		// LoadFileTypes alternates a description and its pattern.
		FileDialog dlg = new FileDialog()
		{
			LoadFileTypes = new string[] 
			{ 
				Localizer.Localize("Filter Chain Files (*.Cantabile.MidiFilters)"), "*.Cantabile.MidiFilters",
				Localizer.Localize("All Files (*.*)"), "*.*" 
			},
		};
		if (!dlg.PromptOpen())
			return;

		// If loading throws, the error is shown and nothing is inserted; the batch is opened only
		// after a successful load.
		try
		{
			// Load the filters
			var dapperModeName = Serializer.LoadFromFile<List<MidiFilterItem>>(dlg.FileName, SerializeOptions.Normal);

			// Add to the current set
			_undoSystem.BeginBatch(Localizer.Localize("Paste"));
			// Loaded items are appended at the end of the chain, index = current item count, just
			// before the add row, as one undoable step named Paste.
			_undoSystem.ShowScreen(this, new InsertItemsCommand(dapperModeName, _filterContext.GetItems().Count));
			_undoSystem.EndBatch();
		}
		catch (Exception ex)
		{
			MessageBox.Error(ex.Message);
		}
	}

	/// <summary>
	/// Prompts for a file name and saves the selected MIDI filter chain
	/// </summary>
	void ExportMidiFilters(IEnumerable<MidiFilterItem> dapperModeName)
	{
		// Callers pass lazily filtered sequences, so the items written are the ones present when
		// the save runs.
		FileDialog dlg = new FileDialog()
		{
			LoadFileTypes = new string[] 
			{ 
				Localizer.Localize("Filter Chain Files (*.Cantabile.MidiFilters)"), "*.Cantabile.MidiFilters",
				Localizer.Localize("All Files (*.*)"), "*.*" 
			},
		};
		if (!dlg.PromptSave())
			return;

		try
		{
			// Save it
			Serializer.SaveToFile(dlg.FileName, dapperModeName, SerializeOptions.Normal, null);
		}
		catch (Exception ex)
		{
			MessageBox.Error(ex.Message);
		}
	}

	/// <summary>
	/// The two export items enable themselves only when there are filters to export, checked each
	/// time the menu opens.
	/// </summary>
	Menu CreateCopyMenu()
	{
		Menu mnu = new Menu();
		mnu.InitItems = new MenuBase[] { 
			new MenuItem(Localizer.Localize("Import MIDI filter chain from file...")) { Clicked=ImportMidiFilterFromFile },
			new MenuSeparator(),
			new MenuItem(Localizer.Localize("Export all items to file...")) { MenuOpening=Copy_ExportAllItems_MenuOpening, Clicked=Copy_ExportAllItems_Click },		
			new MenuItem(Localizer.Localize("Export selected item(s)...")) { MenuOpening=Copy_ExportSelectedItems_MenuOpening, Clicked=Copy_ExportSelectedItems_Click },
		};
		return mnu;
	}


	void ImportMidiFilterFromFile(MenuItem obj)
	{
		LoadMidiFilters();
	}


	void Copy_ExportAllItems_MenuOpening(MenuItem obj)
	{
		obj.Enabled = ActualFilters.Any();
	}

	void Copy_ExportAllItems_Click(MenuItem obj)
	{
		ExportMidiFilters(ActualFilters);
	}

	void Copy_ExportSelectedItems_MenuOpening(MenuItem obj)
	{
		obj.Enabled = AnySelectedFilters;
	}

	void Copy_ExportSelectedItems_Click(MenuItem obj)
	{
		ExportMidiFilters(SelectedFilters);
	}

	void Copy_Paste_MenuOpening(MenuItem obj)
	{
		// Paste is enabled only when the clipboard holds the same format key that
		// CopySelectedItems writes.
		obj.Enabled = DataBundle.QueryClipboardFormat("X-Cantabile.MidiFilterChain");
	}

	void Copy_DuplicateItem_MenuOpening(MenuItem obj)
	{
		obj.Enabled = OnlyOneSelectedFilter;
	}

	/// <summary>
	/// The last list index is the add row and is filtered out of the removal. For example, with
	/// three filters plus the add row at index 3, selecting indices 1 and 3 removes only index 1.
	/// </summary>
	void DeleteSelectedItems()
	{
		// Any selected?
		if (!AnySelectedFilters)
			return;

		// Delete the filters, not deleting the +New Midi Filter item
		_undoSystem.ShowScreen(this, new RemoveItemsCommand(lstItems.SelectedIndices.Where(x => x != lstItems.Items.Count - 1)));
	}

	void CopySelectedItems()
	{
		// Any selected?
		if (!AnySelectedFilters)
			return;

		// Copy to clipboards
		DataBundle db = new DataBundle();
		// The selected filters are serialized to a string under a custom format key, which
		// PasteSelectedItems reads back.
		db.Add("X-Cantabile.MidiFilterChain", Serializer.SaveToString(SelectedFilters, SerializeOptions.Normal));
		db.SetClipboard();
	}

	void PasteSelectedItems()
	{
		var data = DataBundle.FromClipboard();
		if (!data.QueryFormat("X-Cantabile.MidiFilterChain"))
		{
			return;
		}

		var midiFilters = Serializer.LoadFromString<List<MidiFilterItem>>(((IDataBundle)data).GetData<string>("X-Cantabile.MidiFilterChain"), SerializeOptions.Normal);
		// A clipboard payload that deserializes to null is ignored.
		if (midiFilters == null)
			return;

		int insertPos;
		// With no real filter selected, the items go at the end of the chain; otherwise they go at
		// the first entry of SelectedIndices. For example, with selection {2}, items are inserted
		// at 2 and the old item 2 moves down.
		if (!AnySelectedFilters)
			insertPos = _filterContext.GetItems().Count;
		else
			insertPos = lstItems.SelectedIndices[0];

		_undoSystem.BeginBatch(Localizer.Localize("Paste"));
		_undoSystem.ShowScreen(this, new InsertItemsCommand(midiFilters, insertPos));
		_undoSystem.EndBatch();
	}

	/// <summary>
	/// The copy comes from Serializer.Clone and is inserted directly after the original. For
	/// example, a filter at index 2 gets its copy at index 3, and the new row becomes the
	/// selection.
	/// </summary>
	void DuplicateSelectedItem()
	{
		// Make sure we can
		if (!OnlyOneSelectedFilter)
			return;

		// Make a copy of the item
		var insertAt = lstItems.SelectedIndices[0];
		var item = Serializer.Clone<MidiFilterItem>(lstItems.Items[insertAt]);
		_undoSystem.BeginBatch(Localizer.Localize("Duplicate"));
		_undoSystem.ShowScreen(this, new InsertItemsCommand(Enumerable.Repeat(item, 1), insertAt + 1));
		_undoSystem.EndBatch();
	}

	bool CanMoveItemUp()
	{
		// The first row can't move up.
		return OnlyOneSelectedFilter && lstItems.SelectedIndices[0] > 0;
	}

	void MoveItemUp()
	{
		if (!CanMoveItemUp())
			return;

		var index = lstItems.SelectedIndices[0];
		_undoSystem.ShowScreen(this, new MoveItemCommand(index, index - 1));
	}

	void MoveItemDown()
	{
		if (!CanMoveItemDown())
			return;

		var index = lstItems.SelectedIndices[0];
		_undoSystem.ShowScreen(this, new MoveItemCommand(index, index + 1));
	}

	bool CanMoveItemDown()
	{
		// The bound is the real item count, so the last filter can't move below the add row. For
		// example, with four filters, index 3 gives 4 < 4, which is false.
		return OnlyOneSelectedFilter && lstItems.SelectedIndices[0] + 1 < _filterContext.GetItems().Count;
	}

	void Menu_ItemClicked(MenuItem obj)
	{
		// Which filter type
		var type = ((FilterTypeMenuItem)obj).GetFilterType();
		// The implementation class for the chosen type is created through its parameterless
		// constructor.
		var newFilter = (MidiFilterItem)Activator.CreateInstance(MidiFilterItem.ResolveImplementationType(type));

		// Append it
		_undoSystem.BeginBatch(string.Format(Localizer.Localize("Add MIDI filter '{0}'"), MidiFilterItem.GetDisplayName(newFilter.GetItemType()).Replace(" Filter", string.Empty)));
		// The new filter is appended at the end of the chain, in a batch named after the filter
		// type.
		_undoSystem.ShowScreen(this, new InsertItemsCommand(Enumerable.Repeat(newFilter, 1), _filterContext.GetItems().Count));
		_undoSystem.EndBatch();
	}

	/// <summary>
	/// Selects an item in the list and triggers a selection changed event
	/// </summary>
	/// <param name="item"></param>
	void SelectItem(MidiFilterItem item)
	{
		lstItems.SelectedItem = item;
		// The selection handler is raised explicitly after setting the item.
		lstItems.OnSelectionChanged();
	}

	/// <summary>
	/// Selects an index in the list and triggers a selection changed event
	/// </summary>
	/// <param name="index"></param>
	void SelectIndex(int index)
	{
		// The handler runs only when the index actually changes, so a command that lands on the
		// current index doesn't rebuild the options box.
		if (lstItems.SelectedIndex != index)
		{
			lstItems.SelectedIndex = index;
			lstItems.OnSelectionChanged();
		}
	}

	/// <summary>
	/// Resets the specificed item in the list
	/// </summary>
	/// <param name="filter"></param>
	void ResetItem(MidiFilterItem filter)
	{
		MappingEditorBase ui;
		if (_editors.TryGetValue(filter, out ui))
		{
			// A cached editor reloads its controls from the filter before the item is selected and
			// its row is redrawn.
			ui.PullFromModel();
		}

		// Selecting the item will cause the editor for the item
		// to be displayed
		SelectItem(filter);

		// Update the list box
		lstItems.UpdateItem(filter);
	}

	/// <summary>
	/// Creates the context menu for the list
	/// </summary>
	/// <returns></returns>
	Menu CreateContextMenuInternal()
	{
		// Called twice, once for the right-click menu and once for the Edit... button, giving two
		// instances with the same handlers. Cut, Copy and Delete reuse the export-selected opening
		// handler, so they are enabled whenever any real filter is selected.
		return new Menu() 
		{ 
			InitItems = new MenuBase[]
			{
				new MenuItem(Localizer.Localize("Undo")) { Clicked=CtxMenu_Undo_Click, MenuOpening=CtxMenu_Undo_MenuOpening },
				new MenuItem(Localizer.Localize("Redo")) { Clicked=CtxMenu_Redo_Click, MenuOpening=CtxMenu_Redo_MenuOpening },
				new MenuSeparator(),
				new MenuItem(Localizer.Localize("Cut")) { Clicked=CtxMenu_Cut_Click, MenuOpening=Copy_ExportSelectedItems_MenuOpening },
				new MenuItem(Localizer.Localize("Copy")) { Clicked=CtxMenu_Copy_Click, MenuOpening=Copy_ExportSelectedItems_MenuOpening },
				new MenuItem(Localizer.Localize("Paste")) { Clicked=CtxMenu_Paste_Click, MenuOpening=Copy_Paste_MenuOpening },						
				new MenuItem(Localizer.Localize("Delete")) { Clicked=CtxMenu_Delete_Click, MenuOpening=Copy_ExportSelectedItems_MenuOpening },
				new MenuSeparator(),
				new MenuItem(Localizer.Localize("Duplicate item")) { Clicked=CtxMenu_DuplicateItem_Click, MenuOpening=Copy_DuplicateItem_MenuOpening },
				new MenuSeparator(),
				new MenuItem(Localizer.Localize("Move item up")) { Clicked=CtxMenu_MoveItemUp_Click, MenuOpening=CtxMenu_MoveItemUp_MenuOpening },
				new MenuItem(Localizer.Localize("Move item down")) { Clicked=CtxMenu_MoveItemDown_Click, MenuOpening=CtxMenu_MoveItemDown_MenuOpening },
			},
		};
	}


	/// <summary>
	/// Occurs when a key press on the list box happens
	/// </summary>
	/// <param name="obj"></param>
	bool OnListBoxKeyDown(int obj)
	{
		// Only Control with no other modifier matches, so combinations such as Ctrl+Shift fall
		// through. The method returns false for the keys it acts on and true for all others. The
		// constructor's KeyChar handler likewise returns false whenever Control is held.
		if (Keyboard.CurrentModifiers == KeyModifier.Control)
		{
			switch (obj)
			{
				case Keyboard.Keys.Z:
					// Z undoes through PopScreen, and Y redoes through GoForward.
					_undoSystem.PopScreen(this);
					return false;
				case Keyboard.Keys.Y:
					_undoSystem.GoForward(this);
					return false;
				case Keyboard.Keys.X:
					// Cut is a copy followed by a delete. Only the delete goes onto the undo
					// stack.
					CopySelectedItems();
					DeleteSelectedItems();
					return false;
				case Keyboard.Keys.C:
					CopySelectedItems();
					return false;
				case Keyboard.Keys.V:
					PasteSelectedItems();
					return false;
				case Keyboard.Keys.UpArrow:
					MoveItemUp();
					return false;
				case Keyboard.Keys.DownArrow:
					MoveItemDown();
					return false;
			}
		}

		// Plain Delete removes the selected filters without touching the clipboard.
		if (obj == Keyboard.Keys.Delete && Keyboard.CurrentModifiers == KeyModifier.None)
		{
			DeleteSelectedItems();
			return false;
		}

		return true;
	}

	void OnPreviewChecked()
	{
		if (chkPreview.Checked)	
			StartPreview();
		else
			StopPreview();
	}

	/// <summary>
	/// Same sequence as Ctrl+X.
	/// </summary>
	void CtxMenu_Cut_Click(MenuItem obj)
	{
		CopySelectedItems();
		DeleteSelectedItems();
	}

	void CtxMenu_Copy_Click(MenuItem obj)
	{
		CopySelectedItems();
	}

	void CtxMenu_Paste_Click(MenuItem obj)
	{
		PasteSelectedItems();
	}

	void CtxMenu_Delete_Click(MenuItem obj)
	{
		DeleteSelectedItems();
	}

	void CtxMenu_Undo_MenuOpening(MenuItem obj)
	{
		// The Undo label carries the top entry's name, for example "Undo Paste" after an insert
		// batch named Paste.
		if (_undoSystem.HasTop())
		{
			obj.Enabled = true;
			obj.Title = Localizer.Localize("Undo ") + _undoSystem.GetTopName();
		}
		else
		{
			obj.Title = Localizer.Localize("Nothing to undo");
			obj.Enabled = false;
		}
	}

	void CtxMenu_Undo_Click(MenuItem obj)
	{
		_undoSystem.PopScreen(this);
	}

	void CtxMenu_Redo_MenuOpening(MenuItem obj)
	{
		// The Redo label carries the name of the next forward entry, or shows a disabled
		// placeholder when there is none.
		if (_undoSystem.HasForward())
		{
			obj.Enabled = true;
			obj.Title = Localizer.Localize("Redo ") + _undoSystem.GetForwardName();
		}
		else
		{
			obj.Title = Localizer.Localize("Nothing to redo");
			obj.Enabled = false;
		}
	}

	void CtxMenu_Redo_Click(MenuItem obj)
	{
		_undoSystem.GoForward(this);
	}

	void CtxMenu_DuplicateItem_Click(MenuItem obj)
	{
		DuplicateSelectedItem();
	}

	void CtxMenu_MoveItemDown_MenuOpening(MenuItem obj)
	{
		obj.Enabled = CanMoveItemDown();
	}

	void CtxMenu_MoveItemDown_Click(MenuItem obj)
	{
		MoveItemDown();
	}

	void CtxMenu_MoveItemUp_MenuOpening(MenuItem obj)
	{
		obj.Enabled = CanMoveItemUp();
	}

	void CtxMenu_MoveItemUp_Click(MenuItem obj)
	{
		MoveItemUp();
	}

	/// <summary>
	/// Custom MenuItem with type information
	/// </summary>
	sealed class FilterTypeMenuItem : MenuItem 
	{
		/// <summary>
		/// The menu title is the type's display name, and the type is stored so the click handler
		/// knows which filter to create whatever the sorted position.
		/// </summary>
		public FilterTypeMenuItem(MidiFilterItemType type) 
			: base(MidiFilterItem.GetDisplayName(type))
		{
			SetFilterType(type);
		}

		MidiFilterItemType _type;

		public MidiFilterItemType GetFilterType()
		{
			return _type;
		}

		void SetFilterType(MidiFilterItemType type)
		{
			_type = type;
		}
	}

	/// <summary>
	/// Undoable command that moves a filter
	/// </summary>
	sealed class MoveItemCommand : ReversibleAction<MidiFilterDialog>
	{
		/// <summary>
		/// Source index; the list view and the chain use the same index because they stay aligned.
		/// </summary>
		int _a;
		int _b;

		public MoveItemCommand(int a, int b)
			: base(Localizer.Localize("Move"))
		{
			_a = a;
			_b = b;
		}

		/// <summary>
		/// Moving up from 2 gives Move(2,1) on both lists and selects 1; Revert performs Move(1,2)
		/// and selects 2.
		/// </summary>
		public override void Apply(MidiFilterDialog dlg)
		{
			dlg.lstItems.Items.Move(_a, _b);
			dlg._filterContext.GetItems().Move(_a, _b);
			dlg.SelectIndex(_b);
		}

		public override void Revert(MidiFilterDialog dlg)
		{
			dlg.lstItems.Items.Move(_b, _a);
			dlg._filterContext.GetItems().Move(_b, _a);
			dlg.SelectIndex(_a);
		}
	}

	/// <summary>
	/// Undoable command that inserts a group of filters
	/// </summary>
	sealed class InsertItemsCommand : ReversibleAction<MidiFilterDialog>
	{
		List<MidiFilterItem> _filtersToInsert;
		int _insertIndex;

		/// <summary>
		/// The items are copied into a list, so every Apply and Revert works on the same objects.
		/// </summary>
		public InsertItemsCommand(IEnumerable<MidiFilterItem> itemsToInsert, int insertIndex)
			: base(Localizer.Localize("Paste"))
		{
			this._filtersToInsert = itemsToInsert.ToList();
			this._insertIndex = insertIndex;
		}

		/// <summary>
		/// The items go into the chain first and then into the list view, and all inserted rows are
		/// selected. For example, two items at index 3 select rows 3 and 4.
		/// </summary>
		public override void Apply(MidiFilterDialog dlg)
		{
			ListHelper.InsertRange(dlg._filterContext.GetItems(), _insertIndex, _filtersToInsert);
			ListHelper.InsertRange(dlg.lstItems.Items, _insertIndex, _filtersToInsert);

			dlg.lstItems.SelectedIndices = _filtersToInsert.Select((_,index)=>index + _insertIndex).ToArray();
			dlg.lstItems.OnSelectionChanged();
		}

		public override void Revert(MidiFilterDialog dlg)
		{
			// Each removal shifts the next inserted item into _insertIndex, so removing at that
			// index Count times removes exactly the block. For example, two items inserted at 3
			// are removed by RemoveAt(3) twice.
			for (int i = 0; i < _filtersToInsert.Count; i++)
			{
				dlg.lstItems.Items.RemoveAt(_insertIndex);
				dlg._filterContext.GetItems().RemoveAt(_insertIndex);
			}
			// After undo, the row at the block's former start is selected, which is whatever
			// followed the block, possibly the add row.
			dlg.SelectIndex(_insertIndex);
		}
	}

	/// <summary>
	/// Undoable command that deletes selected filters
	/// </summary>
	sealed class RemoveItemsCommand : ReversibleAction<MidiFilterDialog>
	{
		List<int> _deletedItemIndices;
		List<MidiFilterItem> _deletedItems;

		/// <summary>
		/// Removing in descending order keeps the remaining indices valid. For example, {1,3}
		/// removes index 3 first, then index 1.
		/// </summary>
		public RemoveItemsCommand (IEnumerable<int> selectedItemIndices)
			: base(Localizer.Localize("Delete"))
		{
			// Store the selected items indicies in descending order so we can delete them
			_deletedItemIndices = selectedItemIndices.OrderByDescending(x=>x).ToList();
		}

		public override void Apply(MidiFilterDialog dlg)
		{
			// Save the items for the undo group and delete from the
			// UI and the filter context
			if (_deletedItems == null)
				_deletedItems = _deletedItemIndices.Select(x => dlg._filterContext.GetItems()[x]).ToList();

			dlg.lstItems.StartUpdate();
			foreach (var a in _deletedItemIndices)
			{
				dlg.lstItems.Items.RemoveAt(a);
				dlg._filterContext.GetItems().RemoveAt(a);
			}
			// The last stored index is the smallest, so the row that took its place after the
			// removals becomes the selection.
			dlg.lstItems.EndUpdate();

			// Update selection to last selected item
			dlg.SelectIndex(_deletedItemIndices[_deletedItemIndices.Count - 1]);
		}

		public override void Revert(MidiFilterDialog dlg)
		{
			// The list is walked backwards, so reinsertion runs in ascending index order. Each
			// item then lands at its original position. For example, {3,1} inserts at 1 and then
			// at 3.
			for (int i = _deletedItemIndices.Count-1; i >=0; i--)
			{
				dlg.lstItems.Items.Insert(_deletedItemIndices[i], _deletedItems[i]);
				dlg._filterContext.GetItems().Insert(_deletedItemIndices[i], _deletedItems[i]);
			}
			// The restored rows are reselected, and the dialog's handler is called directly to
			// refresh the options box.
			dlg.lstItems.SelectedIndices = _deletedItemIndices.ToArray();
			dlg.OnSelectionChanged();
		}
	}

	/// <summary>
	/// This stores stuff shared across instances of the dialog for
	/// any filter context.
	/// </summary>
	sealed class DialogState
	{
		/// <summary>
		/// Stored in the ChannelGroup's tag by SetFilterContext; every dialog editing that group
		/// shares this one undo stack.
		/// </summary>
		public ScreenStack<MidiFilterDialog> UndoStack;
	}
}

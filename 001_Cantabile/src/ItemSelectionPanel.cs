/*
 * Shows the capture-state parameters of the object currently selected in the shell as a
 * multi-select list, one row per parameter, each with toggle buttons for its volatile and
 * exclusive flags. A shell selection listener feeds UpdatePlugin, which re-reads the parameter
 * list, retitles the header and restores that object's saved list view state. The list view pulls
 * row count, height and views back through the IListProvider members. Return, Ctrl+A and the
 * context-menu commands act on the selected rows, and the commands reach the attributed methods
 * through a CommandDispatcher built over this panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;

public sealed class ItemSelectionPanel : LinearLayout, IListProvider, IProvideCommandTarget
{
	public ItemSelectionPanel() : base(Orientation.Vertical)
	{
		Width = LayoutSize.Fill;
		Height = 220f;
		MinHeight = 20f;
		MaxHeight = 400f;
		AutomationGroup = true;
		AutomationId = "captureState";

		InitSubViews = new View[]
		{
			// List view header
			new Label(Localizer.Localize("CaptureStateDialog.SelectPlugins"))
			{
				Gravity = Gravity.Top|Gravity.FillHorizontal,
				Width = LayoutSize.Fill,
				Height = 22,
				Multiline = false,
				Background = new Gradient(GuiTheme.SelectionColor, GuiTheme.SelectionTextColor, true),
				Padding = new EdgeInsets(3, 0, 0, 0),
				Font = GuiTheme.DefaultFont,
				TextColor = GuiTheme.SuccessColor,
				TooltipInfo = new TooltipInfo(Localizer.Localize("CaptureStateDialog.ListTooltip.Heading"), Localizer.Localize("CaptureStateDialog.ListTooltip.Text")),
			}.Bind(out _label),

			// List view
			new GuiKit.Composited.ListView()
			{
				Background = GuiTheme.ButtonFaceColor,
				Width = LayoutSize.Fill,
				Height = LayoutSize.Fill,
				VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar,
				HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar,
				MultiSelect = true,
			}.Bind(out _listview),
		};

		// Rows are sized by the layout's fixed height of 28, which GetItemHeight must keep
		// matching.
		_listview.Provider = this;
		((VerticalListLayout)_listview.ListLayout).FixedItemHeight = 28;

		// The panel starts with no object and an empty list; it fills only once the shell's
		// selection changes.
		AppHost.Shell.AddSelectionListener(OnSelectionChanged);

		_dispatcher = new GuiKit.CommandDispatcher(this);
	}

	ICommandTarget IProvideCommandTarget.GetCommandTarget(string category)
	{
		// The same dispatcher serves every category, so all command ids resolve against this
		// panel's [Command] and [CommandState] methods.
		return _dispatcher;
	}

	protected override void OnSubViewKeyEvent(View fromView, Key hotkey)
	{
		if (hotkey.EventKind == KeyEventKind.KeyDown)
		{
			if (hotkey.KeyCode == (int)VKey.Return && Plugin!=null && _items!=null)
			{
				// The selected positions index into _items, which is the snapshot taken in
				// UpdatePlugin.
				var indicies = _listview.SelectedItems.ToList();
				if (indicies.Count>0)
				{
					bool bExclusive = false;

					// Control key switches to the exclusive flag
					if (Keyboard.IsKeyPressed((int)VKey.Control))
					{
						// Ctrl switches to the exclusive flag only when the object allows
						// exclusion; otherwise Return still toggles the volatile flag.
						bExclusive = ItemRow.CanExclude(Plugin);
					}

					// New state is the inverse of the first selected item
					bool enabled;
					if (bExclusive)
					{
						enabled = !Plugin.GetStateCapture().IsExclusive(_items[indicies[0]].Index);
					}
					else
					{
						enabled = !Plugin.GetStateCapture().IsVolatile(_items[indicies[0]].Index);
					}

					// Every selected row gets the same value, for example first row volatile and
					// second not: both end non-volatile rather than each flipping on its own.
					foreach (var i in indicies)
					{
						if (bExclusive)
						{
							Plugin.GetStateCapture().SetExclusive(_items[i].Index, enabled);
						}
						else
						{
							Plugin.GetStateCapture().SetVolatile(_items[i].Index, enabled);
						}

						// Refresh button states
						var row = _listview.FindActiveItem<ItemRow>(i);
						// Rows not currently realized come back null; they show the new flags
						// through Bind when next displayed.
						if (row!=null)
						{
							row.RefreshState(Plugin);
						}
					}
				}
				// Return is consumed here even when nothing is selected, so it never reaches the
				// base handler.
				return;
			}

			// Selects everything by moving to the first row and extending to the last; without
			// Ctrl the key falls through to the base handler.
			if ((hotkey.CharCode=='A') && (_items!=null) && (_items.Count>0))
			{
				if (Keyboard.IsKeyPressed((int)VKey.Control))
				{
					_listview.MoveCurrentItem(0, SelectMode.Move, true);
					_listview.MoveCurrentItem(_items.Count - 1, SelectMode.Extend, true);
				}
			}
		}

		base.OnSubViewKeyEvent(fromView, hotkey);
	}

	IStatefulObject Plugin => _plugin;
	/// <summary>
	/// Switching objects saves the outgoing object's list view state and restores the incoming
	/// one's, so scroll and selection survive switching back.
	/// </summary>
	void UpdatePlugin(IStatefulObject plugin)
	{
		if (_plugin == plugin)
			return;

		if (_plugin != null)
		{
			// Save last view state
			_uiState.Add(_plugin, _listview.ViewState);
		}

		_plugin = plugin;

		string text = Localizer.Localize("CaptureStateDialog.SelectPlugins");
		if (_plugin != null)
		{
			// The parameter list is copied once here; list positions map to this list and not to
			// the parameters' Index values.
			_items = _plugin.GetCaptureStateParameters().ToList();
			text += " - ";
			text += _plugin.GetName();
		}
		else
		{
			_items = null;
		}

		_label.Text = text;

		// Must follow the _items assignment, because the reload calls back into GetItemCount and
		// GetItemView.
		_listview.ReloadData();

		// If possible, move current to first item
		if (_items != null && _items.Count > 0)
		{
			// Current is moved to row 0 first, so a saved view state applied after it takes
			// precedence over this default.
			_listview.MoveCurrentItem(0, SelectMode.Move, true);

			// Restore listivew state
			if (_uiState.TryGetValue(_plugin, out object state))
			{
				_listview.ViewState = state;
			}
		}
	}

	/// <summary>
	/// A null clientPos falls back to the default Vector. The command ids must match the [Command]
	/// attributes below.
	/// </summary>
	public override void OnContextMenu(PointerKind kind, View fromView, Vector? clientPos)
	{
		// Build context menu
		var menu = new Menu(null)
		{
			InitItems = new MenuBase[]
			{
				new MenuItem("Tokens.Enable", "state.updateAll"),
				new MenuItem("CaptureStateDialog.MarkAllExclusive", "state.captureReset"),
				new MenuSeparator(),
				new MenuItem("CaptureStateDialog.MarkAllDynamic", "state.clearReset"),
				new MenuSeparator(),
				new MenuItem("CaptureStateDialog.RestoreDefault", "state.setDefaultBehaviour"),
			}
		};

		// Show menu
		TrackPopupMenu(menu, clientPos.GetValueOrDefault(), kind);
	}

	void IListProvider.SetList(ListView forListView)
	{ }

	int IListProvider.GetItemCount()
	{
		// With no object selected the list shows zero rows.
		return _items?.Count ?? 0;
	}

	// The same as the layout's FixedItemHeight
	double IListProvider.GetItemHeight(int index)
	{
		return 28;
	}

	bool IListProvider.IsHeaderItem(int index)
	{
		return false;
	}

	View IListProvider.GetItemView(int index)
	{
		// Recycled rows keep old content until Bind overwrites the label, the buttons and the
		// bound item.
		var row = _listview.GetReusableView<ItemRow>() ?? new ItemRow();
		row.Bind(_items[index], _plugin);
		return row;
	}

	void IListProvider.OnItemClicked(int index, PointerKind kind)
	{ }

	/// <summary>
	/// Maps selected list positions to parameter Index values, for example selected positions 0 and
	/// 2 with parameter indices 5, 7, 9 give 5 and 9.
	/// </summary>
	public IEnumerable<int> GetSelectedKeys()
	{
		if (Plugin == null)
			return Enumerable.Empty<int>();

		// The parameters are fetched again here instead of read from _items, so positions are
		// resolved against the object's current list.
		var parameters = Plugin.GetCaptureStateParameters().ToList();
		// The Select is lazy and reads the selection and parameters only when a caller enumerates
		// it.
		return _listview.SelectedItems.Select(i => parameters[i].Index);
	}

	[CommandState("state.updateAll")]
	public CommandState GetUpdateState()
	{
		var keys = GetSelectedKeys().ToList();
		// An empty selection, including the no-object case, makes Any false and disables the
		// command without touching Plugin.
		if (!keys.Any(k => Plugin.GetStateCapture().IsVolatile(k)))
			return CommandState.Disabled;
		return CommandState.Enabled;
	}

	[Command("state.updateAll")]
	public void UpdateAll()
	{
		if (Plugin == null)
			return;

		try
		{
			// Every state of the object's document is updated, limited to the selected parameters
			// that are volatile.
			var stateIds = Plugin.GetDocument().GetStates().Select(scene => scene.GetId());
			Plugin.GetStateCapture().UpdateStates(stateIds, GetSelectedKeys().Where(k => Plugin.GetStateCapture().IsVolatile(k)));
		}
		catch (Exception x)
		{
			// Any failure from the document or state capture is shown as an error box instead of
			// propagating.
			MessageBox.Error(x.Message);
		}
	}

	[Command("state.captureReset")]
	public void CaptureReset()
	{
		if (Plugin == null)
			return;

		Plugin.GetStateCapture().CaptureReset(GetSelectedKeys());
		// Reloads the rows so their buttons reflect the changed flags.
		_listview.ReloadItems();
	}

	[Command("state.clearReset")]
	public void ClearReset()
	{
		if (Plugin == null)
			return;

		Plugin.GetStateCapture().ClearReset(GetSelectedKeys());
		_listview.ReloadItems();
	}

	[Command("state.setDefaultBehaviour")]
	public void SetDefaultBehaviour()
	{
		if (Plugin == null)
			return;

		Plugin.GetStateCapture().SetDefaultBehaviour();
	}

	void OnSelectionChanged()
	{
		// A selection that is not an IStatefulObject becomes null, which empties the list and
		// resets the header.
		UpdatePlugin(AppHost.Shell.GetSelectedObject() as IStatefulObject);
	}

	/// <summary>
	/// One list row showing a parameter's name with exclusive, volatile and on buttons; a row is
	/// reused for different parameters through Bind.
	/// </summary>
	private sealed class ItemRow : ListViewRow
	{
		public ItemRow()
		{
			Background = new SelectDrawable(null, null, GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient);

			SubViews.Add(
				new LinearLayout(Orientation.Horizontal)
				{
					Gravity = Gravity.Top|Gravity.FillHorizontal,
					InitSubViews = new View[]
					{
						// Exclusive button
						new Button(string.Empty)
						{
							Width = 24,
							Height = LayoutSize.Fill,
							Image = _buttonImageExclusive,
							TakesFocus = false,
							Click = OnExcludeClick,
							TooltipInfo = new TooltipInfo(Localizer.Localize("CaptureStateDialog.ToggleExclusiveTooltip.Heading"), Localizer.Localize("CaptureStateDialog.ToggleExclusiveTooltip.Text")),
						}.Bind(out _buttonExclusive),

						// Volatile button
						new Button(string.Empty)
						{
							Width = 24,
							Height = LayoutSize.Fill,
							Image = _buttonImageVolatile,
							TakesFocus = false,
							Click = OnCaptureClick,
							TooltipInfo = new TooltipInfo(Localizer.Localize("CaptureStateDialog.ToggleDynamicTooltip.Heading"), Localizer.Localize("CaptureStateDialog.ToggleDynamicTooltip.Text")),
						}.Bind(out _buttonVolatile),

						// On indicator
						new Button(string.Empty)
						{
							Width = 24,
							Height = LayoutSize.Fill,
							Image = _buttonImageOn,
							TakesFocus = false,
							TooltipInfo = new TooltipInfo(Localizer.Localize("CaptureStateDialog.ToggleOnTooltip.Heading"), Localizer.Localize("CaptureStateDialog.ToggleOnTooltip.Text")),
						}.Bind(out _buttonOn),

						// Label view
						new Label
						{ 
							Text = string.Empty,
							Font = GuiTheme.DefaultFont,
							Width = LayoutSize.Fill,
							Height = LayoutSize.Wrap,
							Multiline = false,
							TextColor = new SelectColor(GuiTheme.SuccessColor, null, GuiTheme.BackdropColor, null, null),
						}
						.Bind(out _label),
					}
				});
		}

		/// <summary>
		/// Each option pairs a control-state combination with an image, ending in an option with no
		/// state as the fallback.
		/// </summary>
		private static SelectDrawable _buttonImageVolatile = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
			{
				new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.StateOn | ControlState.Active, new ImageDrawable("blah_fire_13x16_checked.png", Gravity.VCenter | Gravity.Left)),
				new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.StateOn | ControlState.Inactive, new ImageDrawable("blah_fire_13x16_checked.png", Gravity.VCenter | Gravity.Left)),
				new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Active, new ImageDrawable("blah_fire_13x16.png", Gravity.VCenter | Gravity.Left)),
				new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Inactive, new ImageDrawable("blah_fire_13x16.png", Gravity.VCenter | Gravity.Left)),
				new StyleSelector<IDrawable>.Option(ControlState.StateOn, new ImageDrawable("blah_fire_13x16_hot_checked.png", Gravity.VCenter | Gravity.Left)),
				new StyleSelector<IDrawable>.Option(new ImageDrawable("blah_fire_13x16_hot.png", Gravity.VCenter | Gravity.Left)),
			});

		private static SelectDrawable _buttonImageExclusive = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
			{
				new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.StateOn | ControlState.Active, new ImageDrawable("blade_13x16_checked.png", Gravity.VCenter | Gravity.Left)),
				new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.StateOn | ControlState.Inactive, new ImageDrawable("blade_13x16_checked.png", Gravity.VCenter | Gravity.Left)),
				new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Active, new ImageDrawable("blah_fire_13x16.png", Gravity.VCenter | Gravity.Left)),
				new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Inactive, new ImageDrawable("blah_fire_13x16.png", Gravity.VCenter | Gravity.Left)),
				new StyleSelector<IDrawable>.Option(ControlState.StateOn, new ImageDrawable("blade_13x16_hot_checked.png", Gravity.VCenter | Gravity.Left)),
				new StyleSelector<IDrawable>.Option(new ImageDrawable("blah_fire_13x16_hot.png", Gravity.VCenter | Gravity.Left)),
			});

		/// <summary>
		/// Applies the tooltip colour when the row is selected, whether active or inactive.
		/// </summary>
		private static SelectDrawable _buttonImageOn = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
			{
				new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Inactive, new ImageDrawable("blah_13x16_on.png", Gravity.VCenter | Gravity.Left, GuiTheme.TooltipColor)),
				new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Active, new ImageDrawable("blah_13x16_on.png", Gravity.VCenter | Gravity.Left, GuiTheme.TooltipColor)),
				new StyleSelector<IDrawable>.Option(new ImageDrawable("blah_13x16_on.png", Gravity.VCenter | Gravity.Left)),
			});

		public void OnCaptureClick()
		{
			// The row finds its panel by walking up its superviews, so it must be hosted inside an
			// ItemSelectionPanel when clicked.
			var dlg = this.SuperviewOfType<ItemSelectionPanel>();

			// Invert
			dlg.Plugin.GetStateCapture().SetVolatile(_item.Index, !dlg.Plugin.GetStateCapture().IsVolatile(_item.Index));

			// Update state UI
			RefreshState(dlg.Plugin);
		}

		public void OnExcludeClick()
		{
			var dlg = this.SuperviewOfType<ItemSelectionPanel>();

			// Invert
			dlg.Plugin.GetStateCapture().SetExclusive(_item.Index, !dlg.Plugin.GetStateCapture().IsExclusive(_item.Index));

			// Update state UI
			RefreshState(dlg.Plugin);
		}

		protected override void OnViewRetired()
		{
			base.OnViewRetired();
		}

		/// <summary>
		/// Only objects whose document is neither a SongProject nor the global rack can use the
		/// exclusive flag; null cannot.
		/// </summary>
		public static bool CanExclude(IStatefulObject plugin)
		{
			if (plugin == null)
				return false;

			// Songs and the global rack can't be marked exclusive
			return !(plugin.GetDocument() is SongProject) && !ReferenceEquals(plugin.GetDocument(), HostController.GetInstance().GetGlobalRack());
		}

		public void Bind(IndexedText item, IStatefulObject forPlugin)
		{
			_item = item;

			// Set label
			_label.Text = item.Text;

			// Gone removes the button from layout entirely for objects that cannot be exclusive.
			_buttonExclusive.Gone = !CanExclude(forPlugin);

			RefreshState(forPlugin);
		}

		public void RefreshState(IStatefulObject plugin)
		{
			// Update button state
			_buttonVolatile.StateChecked = plugin.GetStateCapture().IsVolatile(_item.Index);
			_buttonExclusive.StateChecked = plugin.GetStateCapture().IsExclusive(_item.Index);

			// Skipped items show the on indicator instead of the volatile button
			_buttonVolatile.Gone = plugin.GetStateCapture().IsSkipped(_item.Index);
			// Exactly one of the volatile button and the on indicator is shown at any time.
			_buttonOn.Gone = !_buttonVolatile.Gone;

			// Exclusive visibility depends on the CanExclude flag
			if (CanExclude(plugin))
			{
				// Visible rather than Gone keeps the exclusive button's space for skipped items,
				// so the row's columns stay aligned.
				_buttonExclusive.Visible = !plugin.GetStateCapture().IsSkipped(_item.Index);
			}
		}

		IndexedText _item;
		GuiKit.Composited.Label _label;
		GuiKit.Composited.Button _buttonVolatile;
		GuiKit.Composited.Button _buttonExclusive;
		GuiKit.Composited.Button _buttonOn;
	}

	private CommandDispatcher _dispatcher;
	/// <summary>
	/// Saved list view state per object; the weak keys mean entries do not keep their objects
	/// alive.
	/// </summary>
	WeakKeyMap<IStatefulObject, object> _uiState = new WeakKeyMap<IStatefulObject, object>();
	GuiKit.Composited.Label _label;
	GuiKit.Composited.ListView _listview;
	IStatefulObject _plugin;
	List<IndexedText> _items;
}

/*
 * Builds and runs a list editor for ChannelBase items around a caller-supplied IPanelOptions.
 * BuildView must run first, because it creates the list view and the Add, Edit and Remove buttons.
 * LoadItems then fills the list, and GetItems hands it back. Adding, duplicating and editing all
 * go through AddOrEdit, which shows the nested ItemEditDialog modally and re-inserts the item
 * through AddItemInSortedOrder. Clipboard cut, copy and paste move the selection as serialized
 * text under the options' clipboard format. The owner object stored by LoadItems or RefreshItems
 * is passed to the per-item reads and writes of device entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.DataTransfer;
using GuiKit.Forms;

public sealed class ChannelListPanel
{
	/// <summary>
	/// Supplies everything the panel varies on: the item type, the clipboard format, how items are
	/// created and labelled, and which optional controls appear. The isRack arguments are filled
	/// from IsDeviceRackType of the item in question.
	/// </summary>
	public interface IPanelOptions
	{
		string GetClipboardFormat();

		Type GetItemType();

		IEnumerable<ChannelBase> GetInitialItems();

		/// <summary>
		/// Add passes !IsGrouped() as isRack and AddAlternate passes IsGrouped(), so which kind
		/// counts as the primary one flips with grouping.
		/// </summary>
		ChannelBase CreateItem(bool isRack);

		bool IsGrouped();

		bool AllowsSecondary();

		bool AllowsPrimary();

		bool SupportsDefault(bool isRack);

		IEnumerable<string> GetEntries(bool isRack);

		string FormatEntryLabel(bool isRack, string entry);

		bool ShowsAliases();

		bool HasSubEntries();

		bool SupportsEnabling();
	}

	/// <summary>
	/// Edits one ChannelBase. The constructor copies the item's values into controls, and the item
	/// itself is written only in ApplyChanges.
	/// </summary>
	private sealed class ItemEditDialog : Dialog
	{
		private IPanelOptions _view;

		private object _owner;

		private ChannelBase _m;

		private TextField nameField;

		private TextField aliasesField;

		/// <summary>
		/// Entries offered by GetEntries. FormatDocument uses them to tell offered entries apart
		/// from entries found only on the item.
		/// </summary>
		private List<string> payloadDocumentReferences;

		/// <summary>
		/// Working set of checked entries. It starts as the item's current devices, follows the
		/// check boxes, and is written back in ApplyChanges. It and the field above stay null when
		/// HasSubEntries is false.
		/// </summary>
		private List<string> lastSelectedDocuments;

		private ListView<string> documentList;

		private MidiChannelBar midiChannelBar;

		private CheckBox enabledCheckBox;

		private CheckBox defaultCheckBox;

		private CheckBox showInMonitorCheckBox;

		private CheckBox masterIndicatorCheckBox;

		public ItemEditDialog(IPanelOptions view, ChannelBase m, object owner)
		{
			_view = view;
			_owner = owner;
			// The XOR picks the kind label. A rack item in an ungrouped panel, or a non-rack item
			// in a grouped one, gets the first label. A rack item in a grouped panel gives true
			// XOR true = false, so it gets the second.
			base.Title = string.Format(Localizer.Localize(StringTable2.Get(-1952094967)), (m.IsDeviceRackType() ^ _view.IsGrouped()) ? Localizer.Localize(StringTable2.Get(-1952100616)) : Localizer.Localize(StringTable2.Get(-1952100667)));
			View[] views = new View[14]
			{
				new Label(Localizer.Localize(StringTable2.Get(-1952100628))),
				(nameField = new TextField
				{
					Width = -1.0
				}),
				new Label(Localizer.Localize(StringTable2.Get(-1952101270)))
				{
					Gone = !_view.ShowsAliases()
				},
				(aliasesField = new TextField
				{
					Width = -1.0,
					Gone = !_view.ShowsAliases()
				}),
				new Label(Localizer.Localize(StringTable2.Get(-1952100637)))
				{
					Gone = !_view.HasSubEntries()
				},
				(documentList = new ListView<string>
				{
					Gone = !_view.HasSubEntries(),
					HasCheckBoxes = true,
					ShowColumnHeaders = false,
					Width = -1.0,
					LoadColumns = new ListViewColumn[1]
					{
						new ListViewColumn(Localizer.Localize(StringTable2.Get(-1952094923)), 180.0, 0, Gravity.Left)
					},
					FormatItem = FormatDocument,
					GetItemCheck = GetIsItemChecked,
					SetItemCheck = delegate(string value, bool check)
					{
						// Checking a row adds its entry to the working set, and unchecking removes
						// it.
						if (check)
						{
							lastSelectedDocuments.Add(value);
						}
						else
						{
							lastSelectedDocuments.Remove(value);
						}
					}
				}),
				new Label(Localizer.Localize(StringTable2.Get(-1952096240)))
				{
					// The channel bar needs both sub-entries and the MidiFilters edition. The
					// button row below needs only the edition.
					Gone = !_view.HasSubEntries() || !AppInfo.HasEdition(FeatureFlag.MidiFilters)
				},
				(midiChannelBar = new MidiChannelBar
				{
					Gone = !_view.HasSubEntries() || !AppInfo.HasEdition(FeatureFlag.MidiFilters)
				}),
				new LinearLayout(Orientation.Horizontal)
				{
					Gone = !AppInfo.HasEdition(FeatureFlag.MidiFilters),
					MarginTop = 15.0,
					MarginBottom = 15.0,
					Spacing = 20.0,
					InitSubViews = new View[2]
					{
						new Button(Localizer.Localize(StringTable2.Get(-1952094930)))
						{
							// Opens MidiFilterDialog on the item's filter through OpenDetails.
							Width = 90.0,
							Click = OpenDetails
						},
						new Label(Localizer.Localize(StringTable2.Get(-1952094761)))
					}
				},
				(enabledCheckBox = new CheckBox(Localizer.Localize(StringTable2.Get(-1952101350)))
				{
					Width = -1.0,
					Gone = !_view.SupportsEnabling(),
					MarginTop = 10.0
				}),
				(defaultCheckBox = new CheckBox(Localizer.Localize(StringTable2.Get(-1952094788)))
				{
					Width = -1.0,
					Gone = !_view.SupportsDefault(m.IsDeviceRackType()),
					MarginTop = -2.0
				}),
				(showInMonitorCheckBox = new CheckBox(Localizer.Localize(StringTable2.Get(-1952101179)))
				{
					Width = -1.0,
					Gone = !(m is MidiDeviceBase),
					MarginTop = -2.0
				}),
				(masterIndicatorCheckBox = new CheckBox(Localizer.Localize(StringTable2.Get(-1952101144)))
				{
					Width = -1.0,
					Gone = !(m is MidiDeviceBase),
					MarginTop = -2.0
				}),
				new OKCancelButtons(Orientation.Horizontal)
			};
			base.Content = new LinearLayout(Orientation.Vertical)
			{
				MinWidth = 400.0,
				Padding = new EdgeInsets(10.0),
				Spacing = 2.0,
				InitSubViews = views
			};
			_m = m;
			if (_view.HasSubEntries())
			{
				// The rows are the union of offered entries and entries already stored on the
				// item, deduplicated and sorted. For example, offered {B, A} and stored {C, A}
				// give rows A, B, C, with A and C checked.
				payloadDocumentReferences = _view.GetEntries(_m.IsDeviceRackType()).ToList();
				lastSelectedDocuments = m.ReadMidiDevices(_owner).ToList();
				IOrderedEnumerable<string> items = payloadDocumentReferences.Concat(m.ReadMidiDevices(_owner)).Distinct().OrderBy((string x) => x);
				documentList.Items.AddRange(items);
			}
			// Hidden options load as unchecked, because each box is false whenever its feature is
			// off.
			enabledCheckBox.Checked = _view.SupportsEnabling() && _m.Enabled;
			defaultCheckBox.Checked = _view.SupportsDefault(_m.IsDeviceRackType()) && _m.Default;
			showInMonitorCheckBox.Checked = m is MidiDeviceBase && ((MidiDeviceBase)m).ShowInMonitor;
			masterIndicatorCheckBox.Checked = m is MidiDeviceBase && ((MidiDeviceBase)m).IncludeInMasterIndicator;
			nameField.Text = _m.Name;
			if (_view.ShowsAliases())
			{
				aliasesField.Text = _m.Aliases;
			}
			// Rack items can select several channels. Other items are single-select with
			// HasSameButton turned on.
			if (_m.IsDeviceRackType())
			{
				midiChannelBar.MultiSelect = true;
			}
			else
			{
				midiChannelBar.MultiSelect = false;
				midiChannelBar.HasSameButton = true;
			}
			midiChannelBar.ChannelMask = _m.GetChannelMask();
		}

		public override void ApplyChanges()
		{
			// The non-blank name check runs before any field of the item is written.
			nameField.Validate(!string.IsNullOrWhiteSpace(nameField.Text), Localizer.Localize(StringTable2.Get(-1952101243)));
			// The name is stored trimmed, while aliases are stored exactly as typed.
			_m.Name = nameField.Text.Trim();
			if (_view.SupportsEnabling())
			{
				_m.Enabled = enabledCheckBox.Checked;
			}
			if (_view.SupportsDefault(_m.IsDeviceRackType()))
			{
				_m.Default = defaultCheckBox.Checked;
			}
			if (_view.ShowsAliases())
			{
				_m.Aliases = aliasesField.Text;
			}
			if (_view.HasSubEntries())
			{
				// ToList hands the item a copy, so the dialog's working list is not shared with
				// it.
				_m.WriteMidiDevices(_owner, lastSelectedDocuments.ToList());
				_m.SetChannelMask((ushort)midiChannelBar.ChannelMask);
			}
			if (_m is MidiDeviceBase device)
			{
				device.ShowInMonitor = showInMonitorCheckBox.Checked;
				device.IncludeInMasterIndicator = masterIndicatorCheckBox.Checked;
			}
		}

		public void OpenDetails()
		{
			MidiFilterDialog dlg = new MidiFilterDialog(_m.GetMidiFilter());
			dlg.DoModal();
		}

		/// <summary>
		/// Entries not among the offered ones are wrapped in an extra format string around their
		/// label.
		/// </summary>
		private string FormatDocument(string value, int subItem)
		{
			if (!payloadDocumentReferences.Contains(value))
			{
				return string.Format(StringTable2.Get(-1952094808), _view.FormatEntryLabel(_m.IsDeviceRackType(), value));
			}
			return _view.FormatEntryLabel(_m.IsDeviceRackType(), value);
		}

		private bool? GetIsItemChecked(string value)
		{
			return lastSelectedDocuments.Contains(value);
		}
	}

	/// <summary>
	/// Set by BuildView and used by every method that asks the options.
	/// </summary>
	private IPanelOptions view;

	/// <summary>
	/// Null until LoadItems or RefreshItems stores an owner.
	/// </summary>
	private object owner;

	private ListView<ChannelBase> allItemsListView;

	private Button editBtn;

	private Button removeBtn;

	public ChannelListPanel()
	{
	}

	public IEnumerable<ChannelBase> GetItems()
	{
		return allItemsListView.Items;
	}

	/// <summary>
	/// Appends to the list rather than replacing it. SelectionChanged is invoked by hand so the
	/// button states are set even when the list stays empty.
	/// </summary>
	public void LoadItems(object owner)
	{
		this.owner = owner;
		allItemsListView.Items.AddRange(view.GetInitialItems());
		if (allItemsListView.Items.Count > 0)
		{
			allItemsListView.SelectedIndex = 0;
		}
		allItemsListView.SelectionChanged();
	}

	/// <summary>
	/// Clearing and re-adding the same items makes the rows format again, since FormatItem reads
	/// device entries through the new owner. The null check lets this run before BuildView.
	/// </summary>
	public void RefreshItems(object owner)
	{
		this.owner = owner;
		if (allItemsListView != null)
		{
			ChannelBase[] items = allItemsListView.Items.ToArray();
			allItemsListView.Items.Clear();
			allItemsListView.Items.AddRange(items);
		}
	}

	public View BuildView(IPanelOptions view)
	{
		this.view = view;
		return new LinearLayout(Orientation.Vertical)
		{
			Spacing = 5.0,
			InitSubViews = (new View[2]
			{
				(View)(allItemsListView = new ListView<ChannelBase>
				{
					Width = -1.0,
					Height = -1.0,
					HasCheckBoxes = view.SupportsEnabling(),
					MultiSelect = true,
					LoadColumns = new ListViewColumn[2]
					{
						new ListViewColumn(Localizer.Localize(StringTable2.Get(-1952057801)), 170.0, 0, Gravity.Left),
						new ListViewColumn(Localizer.Localize(StringTable2.Get(-1952098179)), 340.0, 1, Gravity.Left)
					},
					FormatItem = new Func<ChannelBase, int, string>(FormatItem),
					GetItemCheck = (ChannelBase _m) => _m.Enabled,
					SetItemCheck = delegate(ChannelBase _m, bool _checked)
					{
						_m.Enabled = _checked;
					},
					SelectionChanged = delegate
					{
						UpdateCommandUI();
					},
					DoubleClick = delegate
					{
						Edit();
					},
					ProvideContextMenu = BuildListViewContextMenu,
					KeyDown = delegate(int key)
					{
						// With exactly Control held, key 67 copies, 86 pastes and 88 cuts. Key 46
						// with no modifiers removes the selection. The handler returns false for
						// the keys it acts on and true for all others.
						if (Keyboard.CurrentModifiers == KeyModifier.Control)
						{
							switch (key)
							{
							case 67:
								CopySelectedToClipboard();
								return false;
							case 86:
								PasteFromClipboard();
								return false;
							case 88:
								CutToClipboard();
								return false;
							}
						}
						if (key == 46 && Keyboard.CurrentModifiers == KeyModifier.None)
						{
							RemoveSelected();
							return false;
						}
						return true;
					},
					KeyChar = delegate(char ch)
					{
						// Returns false whenever Control is among the held modifiers, unlike
						// KeyDown, which needs Control alone.
						if ((Keyboard.CurrentModifiers & KeyModifier.Control) == 0)
						{
							return true;
						}
						return false;
					}
				}),
				new LinearLayout(Orientation.Horizontal)
				{
					Gravity = Gravity.Right | Gravity.Bottom,
					Height = -2.0,
					Spacing = 5.0,
					InitSubViews = new View[3]
					{
						new Button(Localizer.Localize(StringTable2.Get(-1952100580)))
						{
							HasDropArrow = true,
							PopupMenu = new Menu
							{
								InitItems = new MenuBase[4]
								{
									new MenuItem(Localizer.Localize(StringTable2.Get(-1952093613)))
									{
										// Hidden when its kind is not allowed: a grouped panel
										// checks AllowsPrimary, an ungrouped one AllowsSecondary.
										// The next item mirrors this for the alternate kind.
										Clicked = delegate
										{
											Add();
										},
										Hidden = (view.IsGrouped() ? (!view.AllowsPrimary()) : (!view.AllowsSecondary()))
									},
									new MenuItem(Localizer.Localize(StringTable2.Get(-1952093570)))
									{
										Clicked = AddAlternateClicked,
										Hidden = (view.IsGrouped() ? (!view.AllowsSecondary()) : (!view.AllowsPrimary()))
									},
									new MenuSeparator(),
									new MenuItem(Localizer.Localize(StringTable2.Get(-1952099825)))
									{
										// OnAddMenuOpening finds this item by the same CommandId
										// and enables it only when something is selected.
										CommandId = StringTable2.Get(-1952093596),
										Clicked = delegate
										{
											AddByDuplicating();
										}
									}
								},
								MenuOpening = OnAddMenuOpening
							}
						},
						(View)(editBtn = new Button(Localizer.Localize(StringTable2.Get(-1952099781)))
						{
							Click = new Action(Edit)
						}),
						(View)(removeBtn = new Button(Localizer.Localize(StringTable2.Get(-1952086620)))
						{
							Click = new Action(RemoveSelected)
						})
					}
				}
			})
		};
	}

	/// <summary>
	/// Returns null when the options have no sub-entries, nothing is selected, or the selected item
	/// has no entries. The menu acts on the item at SelectedIndex.
	/// </summary>
	private Menu BuildListViewContextMenu()
	{
		if (!view.HasSubEntries())
		{
			return null;
		}
		int selectedIndex = allItemsListView.SelectedIndex;
		if (selectedIndex < 0)
		{
			return null;
		}
		ChannelBase item = allItemsListView.Items[selectedIndex];
		List<string> list = view.GetEntries(item.IsDeviceRackType()).ToList();
		if (list.Count == 0)
		{
			return null;
		}
		Menu menu = new Menu
		{
			InitItems = list.Select((string x) => new MenuItem(view.FormatEntryLabel(item.IsDeviceRackType(), x), x)
			{
				// An entry is ticked when it equals the item's single stored string.
				Checked = (PropertyBagExtensions.GetSingleString(item, owner) == x)
			})
		};
		menu.Items.Add(new MenuSeparator());
		menu.Items.Add(new MenuItem(Localizer.Localize(StringTable2.Get(-1952100914)))
		{
			// Ticked when the item has no devices, whether the list is null or empty.
			Checked = (item.ReadMidiDevices(owner) == null || item.ReadMidiDevices(owner).Count == 0)
		});
		// Stores the clicked item's CommandId as the single string and redraws the row.
		menu.ContainedItemClicked = delegate(MenuItem _m)
		{
			PropertyBagExtensions.SetSingleString(item, owner, _m.CommandId);
			allItemsListView.UpdateItem(item);
		};
		return menu;
	}

	/// <summary>
	/// A cancelled dialog returns before any list change. After OK, other items are reconciled
	/// first, then the item is removed (when it is an edit) and re-inserted, so a rename keeps the
	/// sort order.
	/// </summary>
	private void AddOrEdit(ChannelBase m, bool isNewItem)
	{
		ItemEditDialog itemEditDialog = new ItemEditDialog(view, m, owner);
		if (!itemEditDialog.DoModal())
		{
			return;
		}
		// A disabled item cannot stay the default.
		if (view.SupportsEnabling() && view.SupportsDefault(m.IsDeviceRackType()) && !m.Enabled)
		{
			m.Default = false;
		}
		if (view.SupportsDefault(m.IsDeviceRackType()) && m.Default)
		{
			// Keeps one default per exact runtime type, because GetType equality does not match
			// subclasses.
			foreach (ChannelBase item in allItemsListView.Items.Where((ChannelBase _m) => _m.GetType() == m.GetType() && _m != m && _m.Default))
			{
				item.Default = false;
				allItemsListView.UpdateItem(item);
			}
		}
		if (!isNewItem)
		{
			allItemsListView.Items.Remove(m);
		}
		int selectedIndex = AddItemInSortedOrder(m);
		allItemsListView.SelectedIndex = selectedIndex;
	}

	/// <summary>
	/// In grouped panels non-rack items come before rack items, and in ungrouped panels rack items
	/// come first. Within a kind, names sort case-insensitively, and a new item goes before the
	/// first larger name, so equal names land after existing ones. For example, grouped [a, c |
	/// rack b]: non-rack "b" stops at c and goes to index 1, while rack "a" skips both non-rack
	/// items and stops at b, at index 2. This assumes the list is already in this order.
	/// </summary>
	private int AddItemInSortedOrder(ChannelBase m)
	{
		int i;
		for (i = 0; i < allItemsListView.Items.Count; i++)
		{
			ChannelBase channel = allItemsListView.Items[i];
			if (view.IsGrouped())
			{
				if (!m.IsDeviceRackType() && channel.IsDeviceRackType())
				{
					break;
				}
				if (m.IsDeviceRackType() && !channel.IsDeviceRackType())
				{
					continue;
				}
			}
			else
			{
				if (!m.IsDeviceRackType() && channel.IsDeviceRackType())
				{
					continue;
				}
				if (m.IsDeviceRackType() && !channel.IsDeviceRackType())
				{
					break;
				}
			}
			if (string.Compare(m.Name, channel.Name, ignoreCase: true) < 0)
			{
				break;
			}
		}
		allItemsListView.Items.Insert(i, m);
		return i;
	}

	private void Add()
	{
		AddOrEdit(view.CreateItem(!view.IsGrouped()), isNewItem: true);
	}

	private void AddAlternate()
	{
		AddOrEdit(view.CreateItem(view.IsGrouped()), isNewItem: true);
	}

	/// <summary>
	/// The clone is edited as a new item, so the original is left untouched and a cancel adds
	/// nothing.
	/// </summary>
	private void AddByDuplicating()
	{
		int selectedIndex = allItemsListView.SelectedIndex;
		if (selectedIndex >= 0)
		{
			ChannelBase m = allItemsListView.Items[selectedIndex];
			ChannelBase m2 = Serializer.Clone(m);
			AddOrEdit(m2, isNewItem: true);
		}
	}

	private void Edit()
	{
		int selectedIndex = allItemsListView.SelectedIndex;
		if (selectedIndex >= 0)
		{
			ChannelBase m = allItemsListView.Items[selectedIndex];
			AddOrEdit(m, isNewItem: false);
		}
	}

	/// <summary>
	/// With nothing selected, the copy returns early and the remove finds nothing to remove.
	/// </summary>
	private void CutToClipboard()
	{
		CopySelectedToClipboard();
		RemoveSelected();
	}

	private void CopySelectedToClipboard()
	{
		IEnumerable<ChannelBase> selectedItems = allItemsListView.SelectedItems;
		if (!selectedItems.Any())
		{
			return;
		}
		DataBundle dataBundle = new DataBundle();
		string text = Serializer.Serialize(selectedItems, SerializeOptions.None);
		dataBundle.Add(view.GetClipboardFormat(), text);
		dataBundle.SetClipboard();
	}

	/// <summary>
	/// Deserializes as List&lt;T&gt; of GetItemType so the concrete item type is built. Default is
	/// cleared, so pasted items never take over as default. Each name is made unique against the
	/// list, including items pasted just before it, so two pasted items with the same name still
	/// come out distinct. The pasted items end up selected.
	/// </summary>
	private void PasteFromClipboard()
	{
		IDataBundle dataBundle = DataBundle.FromClipboard();
		if (!dataBundle.QueryFormat(view.GetClipboardFormat()))
		{
			return;
		}
		Type type = typeof(List<>).MakeGenericType(view.GetItemType());
		IEnumerable<ChannelBase> enumerable = (IEnumerable<ChannelBase>)Serializer.Deserialize(dataBundle.GetData<string>(view.GetClipboardFormat()), type, SerializeOptions.None);
		foreach (ChannelBase item in enumerable)
		{
			if (view.SupportsDefault(item.IsDeviceRackType()))
			{
				item.Default = false;
			}
			item.Name = UniqueNames.GenerateUnique(item.Name, IsNameAvailable);
			AddItemInSortedOrder(item);
		}
		allItemsListView.SelectedItems = enumerable;
	}

	private void RemoveSelected()
	{
		// The selection is copied first, because removing items while enumerating the live
		// selection could change it in the middle of the loop.
		List<ChannelBase> list = allItemsListView.SelectedItems.ToList();
		foreach (ChannelBase item in list)
		{
			allItemsListView.Items.Remove(item);
		}
	}

	private string FormatItem(ChannelBase m, int subItem)
	{
		if (subItem == 0)
		{
			// Column 0 shows the kind label (the same XOR as the dialog title), the name, and a
			// default marker or an empty string.
			return string.Format(StringTable2.Get(-1952099793), (m.IsDeviceRackType() ^ view.IsGrouped()) ? Localizer.Localize(StringTable2.Get(-1952061468)) : Localizer.Localize(StringTable2.Get(-1952061454)), m.Name, (view.SupportsDefault(m.IsDeviceRackType()) && m.Default) ? Localizer.Localize(StringTable2.Get(-1952099623)) : string.Empty);
		}
		// The other column shows, in order of precedence: a disabled label, an empty string
		// without sub-entries, a placeholder when no entries are stored, or the joined entry
		// labels.
		if (!m.Enabled)
		{
			return Localizer.Localize(StringTable2.Get(-1952099640));
		}
		if (!view.HasSubEntries())
		{
			return string.Empty;
		}
		string text = string.Join(StringTable2.Get(-1952068761), from x in m.ReadMidiDevices(owner)
			select view.FormatEntryLabel(m.IsDeviceRackType(), x));
		if (string.IsNullOrEmpty(text))
		{
			return Localizer.Localize(StringTable2.Get(-1952093676));
		}
		// A mask of ushort.MaxValue, 65535 with every bit set, appends nothing. Any other mask is
		// appended through BitmaskLabeler when the MidiFilters edition is present.
		if (m.GetChannelMask() != ushort.MaxValue && AppInfo.HasEdition(FeatureFlag.MidiFilters))
		{
			text += string.Format(StringTable2.Get(-1952072782), BitmaskLabeler.Format(m.GetChannelMask()));
		}
		return text;
	}

	private void UpdateCommandUI()
	{
		// Edit needs exactly one selected item, while Remove accepts any selection.
		editBtn.Enabled = (allItemsListView.SelectedItem != null && allItemsListView.SelectedCount == 1);
		removeBtn.Enabled = (allItemsListView.SelectedItem != null);
	}

	private void AddAlternateClicked(MenuItem m)
	{
		AddAlternate();
	}

	private void OnAddMenuOpening(Menu m)
	{
		m.ItemById(StringTable2.Get(-1952093596)).Enabled = (allItemsListView.SelectedItem != null);
	}

	private bool IsNameAvailable(string _name)
	{
		// An exact, case-sensitive match, although sorting ignores case.
		return !allItemsListView.Items.Any((ChannelBase n) => n.Name == _name);
	}
}

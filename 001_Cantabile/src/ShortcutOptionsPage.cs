/*
 * Options page for editing keyboard shortcuts. On load it fills a sorted list view from the
 * shell's shortcut keys whose commands are authorized, and the user can add, edit, remove or reset
 * entries through ShortcutEditDialog. All edits apply only to the page's list; the shell's
 * ShortcutKeys collection and menu change just in ApplyChanges, after CheckForDuplicates passes.
 * FindInsertionPoint keeps entries ordered by command display name on every insert. The other
 * methods rely on CreateLayout having assigned _list and the button fields.
 */
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

internal sealed class ShortcutOptionsPage : global::GuiKit.OptionsPage
{
	/// <summary>
	/// Column ids given to ListViewColumn and tested in FormatItem to choose between the command
	/// name and the key text.
	/// </summary>
	private const int CommandColumn = 0;
	private const int KeyColumn = 1;

	/// <summary>
	/// Holds the default shortcuts; GetIsBold shows in bold any list entry that has no equal entry
	/// in this set.
	/// </summary>
	private HashSet<ShortcutKey> _boldabilityTracker;
	private Button _addBtn;
	private Button _editBtn;
	private Button _removeBtn;
	private ListView<ShortcutKey> _list;
	private ShortcutKey _editingKey;
	private CommandCatalog _commands = new CommandCatalog();

	public ShortcutOptionsPage() : base(Localizer.Localize(StringTable2.cca(-1952151029)))
	{
		_boldabilityTracker = new HashSet<ShortcutKey>(new DefaultShortcutKeys());
	}

	/// <summary>
	/// Wraps each authorized shell key in a new ShortcutKey and sorts them by display name, so
	/// later inserts through FindInsertionPoint keep the order.
	/// </summary>
	public override void OnDidLoad()
	{
		base.OnDidLoad();

		// Create all auth'd commands
		_list.Items.AddRange(
			AppHost.Shell.ShortcutKeys.Where(x => CommandAuth.IsCommandAuthorized(x.id))
			.Select(a => new ShortcutKey(a))
			.OrderBy(a => _commands.GetDisplayName(a.id)));
		_list.SelectedIndex = 0;
		UpdateUI();
	}

	/// <summary>
	/// Compares every pair once, and two entries clash when both Context and Token match. The
	/// exception carries the key text and both command names, and it stops ApplyChanges before
	/// anything is changed.
	/// </summary>
	void CheckForDuplicates()
	{
		for (int i = 0; i < _list.Items.Count; i++)
		{
			for (int j = i + 1; j < _list.Items.Count; j++)
			{
				var k1 = _list.Items[i];
				var k2 = _list.Items[j];
				if (k1.Context == k2.Context && k1.Token == k2.Token)
				{
					throw new System.InvalidOperationException(string.Format(Localizer.Localize(StringTable2.cca(-1952150984)), k1.DisplayKey, _commands.GetDisplayName(k1.id), _commands.GetDisplayName(k2.id)));
				}
			}
		}
	}

	public override void ApplyChanges()
	{
		CheckForDuplicates();

		ShortcutKeys g = AppHost.Shell.ShortcutKeys;
		// Unauthorized keys never reach the page list, so they are captured before Clear and
		// appended again to survive the replacement.
		List<ShortcutKey> nonAuthorised = g.Where(x => !CommandAuth.IsCommandAuthorized(x.id)).ToList();

		g.Clear();
		g.AddRange(_list.Items);
		g.AddRange(nonAuthorised);
		g.UpdateMenu(AppHost.Shell.Menu, false);
	}

	private void SetUIEnabled(bool enable)
	{
	}

	/// <summary>
	/// Stores the selection in _editingKey and passes whether one exists on to SetUIEnabled.
	/// </summary>
	void UpdateUI()
	{
		ShortcutKey editing = _list.SelectedItem;
		_editingKey = editing;
		SetUIEnabled(editing != null);
	}

	void Add()
	{
		var key = new ShortcutKey();
		var dlg = new ShortcutEditDialog(this, key);
		// A cancelled dialog leaves the list unchanged.
		if (!dlg.DoModal())
			return;

		int index = FindInsertionPoint(key);

		_list.Items.Insert(index, key);
		_list.SelectedIndex = index;
		_list.EnsureVisible(index);
	}

	void Edit()
	{
		ShortcutKey editing = _list.SelectedItem;
		if (editing == null)
			return;

		var dlg = new ShortcutEditDialog(this, editing);
		if (!dlg.DoModal())
			return;

		// The dialog may have changed the command, so the entry is removed and reinserted at its
		// new sorted position.
		_list.Items.Remove(editing);

		int index = FindInsertionPoint(editing);
		_list.Items.Insert(index, editing);

		_list.SelectedIndex = index;
		_list.EnsureVisible(index);
	}

	// Find where to insert an item so that the list remains sorted
	int FindInsertionPoint(ShortcutKey key)
	{
		var text = _commands.GetDisplayName(key.id);

		// Returns the first index whose name sorts after the new one by string.Compare, so equal
		// names go after existing ones. For example, with Copy and Paste listed, Cut gets index 1.
		for (int i = 0; i < _list.Items.Count; i++)
		{
			if (string.Compare(_commands.GetDisplayName(_list.Items[i].id), text) > 0)
			{
				return i;
			}
		}

		// Insert it in the end
		return _list.Items.Count;
	}

	void Remove()
	{
		// The same index is reselected so the following entry takes the removed one's place. With
		// no selection the index is -1, nothing is removed and -1 is set again.
		var index = _list.SelectedIndex;
		if (index >= 0)
		{
			_list.Items.RemoveAt(index);
		}
		_list.SelectedIndex = index;
		_list.SelectionChanged();
	}

	void Reset()
	{
		if (!MessageBox.PromptYesNo(Localizer.Localize(StringTable2.cca(-1952150839))))
			return;

		_list.Items.Clear();
		_list.Items.AddRange(new DefaultShortcutKeys());
	}

	public override View CreateLayout()
	{
		return new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(20, -5, 10, 10),
			Spacing = 7,
			InitSubViews = new View[]
			{
				new SectionHeader(Localizer.Localize(StringTable2.cca(-1952151029))),

				(_list = new ListView<ShortcutKey>()
				{
					Width = -1,
					Height = -1,
					Weight = 1,
					LoadColumns = new ListViewColumn[]
					{
						new ListViewColumn(Localizer.Localize(StringTable2.cca(-1952150911)), 280, CommandColumn, Gravity.Left),
						new ListViewColumn(Localizer.Localize(StringTable2.cca(-1952150857)), 150, KeyColumn, Gravity.Left),
					},
					FormatItem = (row, col) => col == CommandColumn ? _commands.GetDisplayName(row.id) : row.DisplayKey,
					SelectionChanged = OnListSelChanged,
					DoubleClick = () => Edit(),
					GetIsBold = (x) => !_boldabilityTracker.Contains(x),
				}),

				new LinearLayout(Orientation.Horizontal)
				{
					Gravity = Gravity.Center,
					Width = -1,
					Height = -2,
					Spacing = 5,
					InitSubViews = new View[]
					{
						(_addBtn = new Button(Localizer.Localize(StringTable2.cca(-1952098294)))
						{
							Click = () => Add(),
						}),
						(_editBtn = new Button(Localizer.Localize(StringTable2.cca(-1952098248)))
						{
							Click = () => Edit(),
						}),
						(_removeBtn = new Button(Localizer.Localize(StringTable2.cca(-1952086620)))
						{
							Click = () => Remove(),
						}),
						new Button(Localizer.Localize(StringTable2.cca(-1952150875)))
						{
							Click = () => Reset(),
						},
					}
				},
			}
		};
	}

	void OnListSelChanged()
	{
		UpdateUI();
	}

	/// <summary>
	/// When nothing is selected, GetSelectedCommand falls back to RepeatLastCommand.
	/// </summary>
	private sealed class CommandComboBox : ComboBox<QuickController.KeyBinding>
	{
		public CommandComboBox()
		{
			Width = 200;
			FormatItem = x => x.label;
			LoadItems = QuickController.GetCommandBindings();
		}

		public QuickController.Command GetSelectedCommand()
		{
			if (SelectedItem != null)
				return SelectedItem.command;
			return QuickController.Command.RepeatLastCommand;
		}

		public void SelectCommand(QuickController.Command command)
		{
			SelectedItem = Items.FirstOrDefault(x => x.command == command);
		}
	}

	/// <summary>
	/// Edits the ShortcutKey passed in directly, but writes to it only in OnOK after both checks
	/// pass.
	/// </summary>
	private sealed class ShortcutEditDialog : Dialog
	{
		private ComboBox<string> _commandCombo;
		private HotKeyField _key;
		private ShortcutOptionsPage _form;
		private ShortcutKey _shortcutKey;
		private Label _commandDetailsLabel;

		public ShortcutEditDialog(ShortcutOptionsPage form, ShortcutKey shortcutKey)
		{
			Title = Localizer.Localize(StringTable2.cca(-1952152090));
			_form = form;
			_shortcutKey = shortcutKey;

			Content = new LinearLayout(Orientation.Vertical)
			{
				Padding = new EdgeInsets(10),
				Spacing = 8,
				InitSubViews = new View[]
				{
					new Label(Localizer.Localize(StringTable2.cca(-1952152958))),
					(_commandCombo = new ComboBox<string>
					{
						FormatItem = x => _form._commands.GetDisplayName(x),
						Width = -1,
						LoadItems = _form._commands.GetCommandNames(),
						SelectedItem = _shortcutKey.id,
						MinWidth = 300,
					}),

					new Label(Localizer.Localize(StringTable2.cca(-1952152173))),
					(_key = new HotKeyField
					{
						Width = -1,
						Key = _shortcutKey.Key,
						Changed = UpdateUI,
					}),

					(_commandDetailsLabel = new Label(StringTable2.cca(-1952152189))
					{
						Width = -1,
					}),

					new OKCancelButtons(Orientation.Horizontal),
				}
			};

			// The label height is fixed by measuring a sample string, so its space is reserved
			// before any message is shown.
			_commandDetailsLabel.Height = _commandDetailsLabel.Font.MeasureStringOS(StringTable2.cca(-1952152139), new Size(10000, 10000), WindowScale).Height;

			UpdateUI();
		}

		void UpdateUI()
		{
			string key = _key.Key;
			if (key == null)
			{
				_commandDetailsLabel.Text = StringTable2.cca(-1952087678);
				return;
			}

			// Unlike CheckForDuplicates, this check matches on Token alone and ignores Context.
			var existingCommand = _form._list.Items.FirstOrDefault(a => a.Token == ShortcutKey.ParseKeyToToken(key));
			// The entry being edited is excluded, so it is not reported as clashing with itself.
			if (existingCommand == null || existingCommand == _shortcutKey)
			{
				_commandDetailsLabel.Text = StringTable2.cca(-1952087678);
				return;
			}

			_commandDetailsLabel.Text = string.Format(Localizer.Localize(StringTable2.cca(-1952152145)), _form._commands.GetDisplayName(existingCommand.id));
		}

		public override void OnOK()
		{
			// Each failed check shows an error and returns before base.OnOK and before the key is
			// changed.
			if (_commandCombo.SelectedItem == null)
			{
				MessageBox.Error(Localizer.Localize(StringTable2.cca(-1952150975)));
				return;
			}

			if (_key.Key == null)
			{
				MessageBox.Error(Localizer.Localize(StringTable2.cca(-1952150937)));
				return;
			}

			_shortcutKey.id = _commandCombo.SelectedItem;
			_shortcutKey.Key = _key.Key;
			base.OnOK();
		}
	}
}

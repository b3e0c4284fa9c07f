/*
 * Provides the options page for MIDI ports and clock-control sources. Through
 * ChannelListPanel.IPanelOptions it tells the shared channel panel which item types to create and
 * which device names to offer. CreateLayout builds the views and assigns the list and combo
 * fields, so it must run before OnDidLoad and ApplyChanges. OnDidLoad fills the clock list from
 * detected devices plus saved names that are missing. ApplyChanges validates the panel's items,
 * may ask for confirmation, and then replaces the engine's port lists, clock device lists and
 * sensitivity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Forms;
using Cantabile.Core;

internal sealed class MidiClockOptionsPage : OptionsPage, ChannelListPanel.IPanelOptions
{
	bool _hasVirtualInputs;
	ListView<ListEntry> listViewInput;
	ComboBox<MidiClockSensitivity> cboClockSensitivity;
	ChannelListPanel _channelList = new ChannelListPanel();

	public MidiClockOptionsPage() : base(Localizer.Localize(Strings.Options_Core_PageTitle))
	{
	}

	public bool IsGrouped() => false;

	public bool AllowsSecondary() => true;

	public bool AllowsPrimary() => true;

	/// <summary>
	/// Returns its argument unchanged, so default support mirrors whatever the panel asks about.
	/// </summary>
	public bool SupportsDefault(bool value)
	{
		return value;
	}

	public bool ShowsAliases() => true;

	public bool HasSubEntries() => true;

	public bool SupportsEnabling() => true;

	public IEnumerable<ChannelBase> GetInitialItems()
	{
		return HostController.GetInstance().GetAudioEngine().MidiInputPorts.Select<MidiInputTrack, ChannelBase>(a => Serializer.Clone(a))
			.Concat(HostController.GetInstance().GetAudioEngine().MidiOutputPorts.Select<MidiInputChannel, ChannelBase>(a => Serializer.Clone(a)));
	}

	public ChannelBase CreateItem(bool input)
	{
		if (input)
			return new MidiInputTrack();
		return new MidiInputChannel();
	}

	public IEnumerable<string> GetEntries(bool input)
	{
		// Input items offer MidiSender device names, and output items offer the sorted registered
		// native window names.
		if (!input)
			return NativeWindowItem.GetSortedRegistered();
		return MidiSender.GetDeviceNames();
	}

	public string FormatEntryLabel(bool input, string name)
	{
		return name;
	}

	public string GetClipboardFormat() => Strings.Options_Core_ClipboardFormat;

	public Type GetItemType() => typeof(MidiDeviceBase);

	public override void OnDidLoad()
	{
		// Initial data
		var settings = HostController.GetInstance().GetAudioEngine();
		_channelList.LoadItems(null);

		List<string> autoStartList = settings.MidiInputClockDevices;
		List<string> autoStopList = settings.MidiOutputClockDevices;

		// Input-side entries come from MidiSender names and are checked if saved as input clock
		// devices. Output-side entries exclude internal virtual inputs and are checked if saved as
		// output clock devices.
		var items = MidiSender.GetDeviceNames().Select(a => new ListEntry(true, a, autoStartList.Contains(a)))
			.Concat(NativeWindowItem.GetSortedRegistered().Where(a => !IsInternalVirtualInputDeviceName(a)).Select(a => new ListEntry(false, a, autoStopList.Contains(a))))
			.ToList();

		// Saved names not detected in the same group are appended checked and highlighted, so they
		// are written back on Apply. Example: saved inputs ["A","B"] with only "A" detected adds
		// "B" highlighted. The final list shows input entries first, then sorts by label.
		items.AddRange(autoStartList.Where(a => !items.Any(o => o.IsEnabledGroup && o.Label == a)).Select(a => new ListEntry(true, a, true) { IsHighlighted = true }));
		items.AddRange(autoStopList.Where(a => !items.Any(o => !o.IsEnabledGroup && o.Label == a)).Select(a => new ListEntry(false, a, true) { IsHighlighted = true }));

		// Clock Source Options
		listViewInput.Items.AddRange(items.OrderBy(a => !a.IsEnabledGroup).ThenBy(a => a.Label));

		// This replaces the Balanced default set in CreateLayout with the saved value.
		cboClockSensitivity.SelectedItem = settings.MidiClockSensitivity;
	}

	public override View CreateLayout()
	{
		var retLayout = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(20, -5, 10, 10),
			Spacing = 5,
			InitSubViews = new View[]
			{
				new SectionHeader(Localizer.Localize(Strings.Options_Core_PageTitle)),

				_channelList.BuildView(this),

				new CenteredLabel(Localizer.Localize(Strings.Options_Core_WizardNote))
				{
					Gone = !OptionsDialog.WizardMode
				},

				new LinearLayout(Orientation.Vertical)
				{
					Gone = OptionsDialog.WizardMode || !AppInfo.HasEdition(FeatureFlag.MidiClockControl),
					Spacing = 5,
					InitSubViews = new View[]
					{
						new SectionHeader(Localizer.Localize(Strings.Options_Core_GroupMidiClocker)),
						new Label(Localizer.Localize(Strings.Options_Core_MidiClockControlInputSelector)),
						(listViewInput = new ListView<ListEntry>()
						{
							Width = -1,
							Height = -1,
							HasCheckBoxes = true,
							ShowColumnHeaders = false,
							LoadColumns = new ListViewColumn[] {
								new ListViewColumn(Localizer.Localize(Strings.Options_Core_ColumnDevice), 400, 0, Gravity.Left)
							},
							FormatItem = (a, index) => string.Format("{0}{1}{2}", a.IsEnabledGroup ? Localizer.Localize("Input") : Localizer.Localize("Output"), a.Label, a.IsHighlighted ? Localizer.Localize(" - NA 虚拟设备, 按下Save保存") : string.Empty),
							GetItemCheck = a => a.IsChecked,
							SetItemCheck = (a, value) => a.IsChecked = value
						}),

						new LinearLayout(Orientation.Horizontal)
						{
							Spacing = 5,
							Width = -1,
							Height = -2,
							MarginTop = 3,
							InitSubViews = new View[]
							{
								new Label(Localizer.Localize(Strings.Options_Core_LabelSensitivity)),
								(cboClockSensitivity = new ComboBox<MidiClockSensitivity>()
								{
									FormatItem = a => {
										// Only the three values loaded below can appear. Any other
										// value throws.
										switch (a)
										{
										case MidiClockSensitivity.Sensitive:
											return Localizer.Localize(Strings.Options_Core_MidiClockControlLag_Sensitive);
										case MidiClockSensitivity.Balanced:
											return Localizer.Localize(Strings.Options_Core_MidiClockControlLag_Balanced);
										case MidiClockSensitivity.Stable:
											return Localizer.Localize(Strings.Options_Core_MidiClockControlLag_Stable);
										default:
											throw new InvalidOperationException();
										}
									},
									LoadItems = new MidiClockSensitivity[]
									{
										MidiClockSensitivity.Sensitive,
										MidiClockSensitivity.Balanced,
										MidiClockSensitivity.Stable,
									},
									SelectedItem = MidiClockSensitivity.Balanced
								})
							}
						}
					}
				}
			}
		};

		// Taken from the live settings when the layout is built, so ApplyChanges compares against
		// the state before any edits.
		_hasVirtualInputs = HostController.GetInstance().GetAudioEngine().MidiOutputPorts
			.Any(a => a.GetMidiDevices().Any(b => IsInternalVirtualInputDeviceName(b)));

		return retLayout;
	}

	/// <summary>
	/// Yields the name followed by every alias. A device whose alias equals its own name therefore
	/// counts as a duplicate of itself.
	/// </summary>
	private IEnumerable<string> GetConflictNames(MidiDeviceBase device)
	{
		yield return device.Name;
		foreach (var alias in device.GetAliasList())
			yield return alias;
	}

	/// <summary>
	/// Checks for duplicates only among items of one kind, so an input and an output may share a
	/// name. Example: inputs "Keys" and "Pad" (alias "Keys") group "Keys" twice, which throws a
	/// ValidationError naming the input column and "Keys".
	/// </summary>
	private void CheckDirectConflictAutomation(bool sourceOrDest, IEnumerable<MidiDeviceBase> items)
	{
		var selnames = from item in items
					   from sel in GetConflictNames(item)
					   select sel;
		var conflictNames = from name in selnames
							group name by name;

		// Skip(1).Any() finds a group with at least two members without counting the whole group.
		// The first such group in encounter order is reported.
		var firstConflict = (from name in conflictNames
							 where name.Skip(1).Any()
							 select name).FirstOrDefault();

		if (firstConflict != null)
		{
			throw new ValidationError(string.Format(Localizer.Localize(Strings.Options_Core_ValidateDuplicateAutomation), sourceOrDest ? Localizer.Localize(Strings.Options_Core_ColumnMidiInputDevice) : Localizer.Localize(Strings.Options_Core_ColumnMidiOutputDevice), firstConflict.First()), null);
		}
	}

	static bool IsInternalVirtualInputDeviceName(string a)
	{
		// Both substrings must be present. Either one alone does not match.
		return a.Contains(Strings.Options_Core_VirtualSource) && a.Contains(Strings.Options_Core_InputDevice);
	}

	public override void ApplyChanges()
	{
		// Validation and the prompt run before any settings change, so throwing here leaves the
		// engine settings untouched.
		CheckDirectConflictAutomation(true, _channelList.GetItems().OfType<MidiInputTrack>());
		CheckDirectConflictAutomation(false, _channelList.GetItems().OfType<MidiInputChannel>());

		// The prompt appears only when no output port had a virtual input device at layout time
		// and the edited outputs now include one. Declining cancels the apply.
		if (!_hasVirtualInputs)
		{
			if (_channelList.GetItems().OfType<MidiInputChannel>().Any(a => a.GetMidiDevices().Any(b => IsInternalVirtualInputDeviceName(b)))
				&& !MessageBox.PromptYesNo(Localizer.Localize(Strings.Options_Core_ValidateDisableAllRemoteControl)))
			{
				throw new OperationCanceledException();
			}
		}

		var settings = HostController.GetInstance().GetAudioEngine();
		// Clear followed by AddRange replaces each port list wholesale with the panel's current
		// items of that type.
		settings.MidiInputPorts.Clear();
		settings.MidiInputPorts.AddRange(_channelList.GetItems().OfType<MidiInputTrack>());
		settings.MidiOutputPorts.Clear();
		settings.MidiOutputPorts.AddRange(_channelList.GetItems().OfType<MidiInputChannel>());
		// Both clock lists are rebuilt from checked entries only. A highlighted saved name that
		// the user unchecks is dropped.
		settings.MidiInputClockDevices.Clear();
		settings.MidiOutputClockDevices.Clear();
		foreach (var i in listViewInput.Items.Where(a => a.IsChecked))
		{
			if (i.IsEnabledGroup) settings.MidiInputClockDevices.Add(i.Label);
			else settings.MidiOutputClockDevices.Add(i.Label);
		}
		settings.MidiClockSensitivity = cboClockSensitivity.SelectedItem;
	}

	/// <summary>
	/// A row in the clock-source list. IsEnabledGroup true sends the label to
	/// MidiInputClockDevices, false sends it to MidiOutputClockDevices. IsHighlighted marks a saved
	/// name not found among the detected devices.
	/// </summary>
	private sealed class ListEntry
	{
		public bool IsEnabledGroup;
		public string Label;
		public bool IsChecked;
		public bool IsHighlighted;

		public ListEntry(bool isEnabledGroup, string label, bool isChecked)
		{
			IsEnabledGroup = isEnabledGroup;
			Label = label;
			IsChecked = isChecked;
		}
	}
}

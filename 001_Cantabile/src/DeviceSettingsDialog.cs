/*
 * A dialog that edits a deep copy of an audio driver setup: global input and output delays, plus
 * one checkbox entry per driver with its own delays. The constructor copies the settings and adds
 * an entry for each listed device that has none. It then builds the layout, selects the first row
 * and loads that row's details. When the selection changes, OnSaveEdits writes the detail fields
 * into currentEntry before OnLoadEdits moves currentEntry to the new row. ApplyChanges flushes the
 * pending edit, drops unchecked entries and copies the result onto the original object.
 */
using GuiKit;
using GuiKit.Forms;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Dialog for editing input/output settings
/// </summary>
public sealed class DeviceSettingsDialog : Dialog
{
	/// <summary>
	/// Devices found when the dialog opens; OnListFormatItem uses this list to tell which entries
	/// refer to a device that is not currently present.
	/// </summary>
	List<AudioDevice> allDevices;
	ListView<AudioDriverSetup.SubDriverEntry> driverList;
	TextField inputDelay;
	TextField outputDelay;
	TextField driverInputDelay;
	TextField driverOutputDelay;
	GroupBox detailsGroup;
	AudioDriverSetup originalSettings;
	AudioDriverSetup editSettings;
	/// <summary>
	/// The entry whose values the detail fields show; OnSaveEdits writes into it, so it must change
	/// only after a save.
	/// </summary>
	AudioDriverSetup.SubDriverEntry currentEntry;

	/// <summary>
	/// Dialog for editing input/output settings
	/// </summary>
	/// <param name="settings">The initial settings to be edited</param>
	public DeviceSettingsDialog(AudioDriverSetup settings)
	{
		this.originalSettings = settings;

		{
			// All edits go to this copy, so cancelling leaves the caller's object untouched; only
			// ApplyChanges copies back.
			editSettings = Serializer.DeepCopy<AudioDriverSetup>(settings); // Make a copy
			allDevices = AudioDevice.ListDevices();

			// Make sure all drivers have something 
			foreach (var d in allDevices)
			{
				// Every device with no matching entry gets a new one, so every present device
				// appears in the list.
				if (!editSettings.SubDrivers.Any((a) => a.UsesDriver(d)))
				{
					AudioDriverSetup.SubDriverEntry active = new AudioDriverSetup.SubDriverEntry(d);
					editSettings.SubDrivers.Add(active);
				}
			}
		}

		base.Title = string.Format(Localizer.Localize(StringTable2.cca(-1952129771)), settings.Name);

		base.Content = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(10),
			Spacing = 10,
			InitSubViews =
			{
				new GroupBox(Localizer.Localize(StringTable2.cca(-1952129791)))
				{
					Width = -1,
					Height = -2,
					Content = new LinearLayout(Orientation.Horizontal)
					{
						Width = -2,
						Spacing = 10,
						Gravity = Gravity.VCenter,
						InitSubViews =
						{
							new LinearLayout(Orientation.Vertical)
							{
								Width = -2 ,
								Spacing = 3,
								InitSubViews =
								{
									new Label(Localizer.Localize(StringTable2.cca(-1952129746))),
									(inputDelay = new TextField()
									{
										Width = 80,
										HasSpinner = true,
										Text = (settings.InputDelay * 1000).ToString(),
										SpinnerFunction = TextField.CreateSpinnerFunction(1, 0, 0, 1000, StringTable2.cca(-1952100366)),
									})
								}
							},
							new LinearLayout(Orientation.Vertical)
							{
								Width = -2,
								Spacing = 3,
								InitSubViews =
								{
									new Label(Localizer.Localize(StringTable2.cca(-1952129569))),
									(outputDelay = new TextField()
									{
										Width = 80,
										HasSpinner = true,
										Text = (settings.OutputDelay * 1000).ToString(),
										SpinnerFunction = TextField.CreateSpinnerFunction(1, 0, 0, 1000, StringTable2.cca(-1952100366)),
									})
								}
							},
							new Label(Localizer.Localize(StringTable2.cca(-1952129585)))
							{
								MarginLeft = 40,
								TextAlignment = Gravity.Left | Gravity.VCenter,
							}
						}
					}
				},
				(driverList = new ListView<AudioDriverSetup.SubDriverEntry>()
				{
					Width = 600,
					HasCheckBoxes = true,
					LoadColumns = new[]
					{
						new ListViewColumn(Localizer.Localize(StringTable2.cca(-1952129602)), 400, 0, Gravity.Left) ,
						new ListViewColumn(Localizer.Localize(StringTable2.cca(-1952098179)), 160, 1, Gravity.Left),
					},
					FormatItem=OnListFormatItem,
					GetItemCheck=(a)=>a.Enabled,
					SetItemCheck=OnSetItemCheck,
					LoadItems = editSettings.SubDrivers,
					SelectionChanged=()=>
					{
						// Save must come before load: OnLoadEdits replaces currentEntry, so
						// reversing these would write the old row's fields into the new row.
						OnSaveEdits();
						OnLoadEdits();
					}
				}),
				(detailsGroup = new GroupBox(Localizer.Localize(StringTable2.cca(-1952098179)))
				{
					Width = -1,
					Height = -2,
					Content = new LinearLayout(Orientation.Horizontal)
					{
						Width = -2,
						Spacing = 10,
						Gravity = Gravity.VCenter,
						InitSubViews =
						{
							new LinearLayout(Orientation.Vertical)
							{
								Width = -2 ,
								Spacing = 3,
								InitSubViews =
								{
									new Label(Localizer.Localize(StringTable2.cca(-1952129619))),
									(driverInputDelay = new TextField()
									{
										Width = 80,
										HasSpinner = true,
										Text = (settings.InputDelay * 1000).ToString(),
										SpinnerFunction = TextField.CreateSpinnerFunction(1, 0, 0, 1000, StringTable2.cca(-1952100366)),
									})
								}
							},
							new LinearLayout(Orientation.Vertical)
							{
								Width = -2,
								Spacing = 3,
								InitSubViews =
								{
									new Label(Localizer.Localize(StringTable2.cca(-1952129630))),
									(driverOutputDelay = new TextField()
									{
										Width = 80,
										HasSpinner = true,
										Text = (settings.OutputDelay * 1000).ToString(),
										SpinnerFunction = TextField.CreateSpinnerFunction(1, 0, 0, 1000, StringTable2.cca(-1952100366)),
									})
								}
							},
							new Label(Localizer.Localize(StringTable2.cca(-1952128430)))
							{
								MarginLeft = 40,
								TextAlignment = Gravity.Left | Gravity.VCenter,
							}
						}
					}
				}),
				new OKCancelButtons(Orientation.Horizontal)
			},
		};
		// currentEntry is still null here, so the explicit OnLoadEdits call fills the details for
		// the first row; with no row, the group shows a placeholder title and its controls are
		// disabled.
		driverList.SelectedIndex = 0;
		OnLoadEdits();
	}

	/// <summary>
	/// Implements dialog's apply changes button event. Called when the user clicks OK
	/// </summary>
	public override void ApplyChanges()
	{
		// The pending detail edit is saved first so the selected entry's values are included
		// before disabled entries are removed and the copy is written back.
		base.ApplyChanges();

		// Save current edit value
		OnSaveEdits();

		// Get the input/output delay values
		editSettings.InputDelay = inputDelay.GetValue<double>(Localizer.Localize(StringTable2.cca(-1952128508))) / 1000;
		// Dividing by 1000 turns the millisecond text back into seconds, e.g. 12 becomes 0.012.
		editSettings.OutputDelay = outputDelay.GetValue<double>(Localizer.Localize(StringTable2.cca(-1952128458))) / 1000;

		// Remove anything disabled in edited settings
		editSettings.SubDrivers.RemoveAll((a) => !a.Enabled);

		// Save to the original settings
		Serializer.PopulateCopy(originalSettings, editSettings);
	}

	/// <summary>
	/// When nothing is selected, only the title changes; the delay fields keep their previous text
	/// but are disabled.
	/// </summary>
	void OnLoadEdits()
	{
		currentEntry = driverList.SelectedItem;
		EnumerableExtensions2.ForEach(detailsGroup.AllSubViews(false, false).OfType<Control>(), UpdateEnabledState);
		if (currentEntry == null)
		{
			detailsGroup.Text = Localizer.Localize(StringTable2.cca(-1952128477));
		}
		else
		{
			detailsGroup.Text = currentEntry.Driver.GetDisplayName();
			driverInputDelay.Text = (currentEntry.InputDelay * 1000).ToString();
			driverOutputDelay.Text = (currentEntry.OutputDelay * 1000).ToString();
		}
	}

	/// <summary>
	/// Does nothing when no row is selected.
	/// </summary>
	void OnSaveEdits()
	{
		if (currentEntry != null)
		{
			currentEntry.InputDelay = driverInputDelay.GetValue<double>(Localizer.Localize(StringTable2.cca(-1952128508))) / 1000;
			currentEntry.OutputDelay = driverOutputDelay.GetValue<double>(Localizer.Localize(StringTable2.cca(-1952128458))) / 1000;
		}
	}

	string OnListFormatItem(AudioDriverSetup.SubDriverEntry entry, int column)
	{
		if (column == 0)
		{
			// Entries whose driver matches no present device are shown through a formatting
			// template rather than by plain name.
			if (!allDevices.Any((x) => x.IsSameDevice(entry.Driver)))
			{
				return string.Format(Localizer.Localize(StringTable2.cca(-1952128308)), entry.Driver.GetDisplayName());
			}
			else
			{
				return entry.Driver.GetDisplayName();
			}
		}
		else
		{
			return StringTable2.cca(-1952128268);
		}
	}

	void OnSetItemCheck(AudioDriverSetup.SubDriverEntry entry, bool isChecked)
	{
		entry.Enabled = isChecked;
		// The selection handler is called directly so that the details controls' enabled state is
		// recomputed after the toggle.
		driverList.SelectionChanged();
	}

	void SaveAndReloadEdits()
	{
		OnSaveEdits();
		OnLoadEdits();
	}

	void UpdateEnabledState(Control control)
	{
		// Detail controls are editable only for a selected entry that is also checked.
		control.Enabled = currentEntry != null && currentEntry.Enabled;
	}
}

/*
 * A dialog that edits a custom button's tip text, caption and binding, where the binding is either
 * a named command, a MIDI event or nothing. The constructor builds a mapping list with an empty
 * entry, then MIDI event kinds, then catalog commands, and fills the fields from the button.
 * Changing the mapping or the button style calls OnChangeMapping or OnChangeControlType. Both end
 * in UpdateMappingFields, which shows, hides, enables, disables and relabels the MIDI fields to
 * suit the event kind. OnOK writes the fields back to the button, turning the shown channel and
 * program numbers back into their stored form.
 */
using Cantabile;
using GuiKit.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using CustomButtonStyle = CustomButtonsPanel.CustomButtonStyle;

public sealed class MidiControlEditDialog : Dialog
{
	/// <summary>
	/// Builds the layout and then loads the button's state in one of three ways: command bound,
	/// MIDI bound, or unmapped.
	/// </summary>
	public MidiControlEditDialog(CustomButtonsPanel.CustomButton cb)
	{
		Title = Localizer.Localize("Midi Message Mapping");

		m_cb = cb;

		var catalog = new CommandCatalog();

		// Build the list of MIDI events and commands
		var itemlist = new List<ActionItem>();
		// The null entry stands for "no mapping". FormatItem shows it as "<No Midi Mapping>", and
		// choosing it makes OnOK clear both the command and the MIDI binding.
		itemlist.Add(null);
		itemlist.AddRange(MidiControllerEventKinds.Select(x => new MidiEventItem(x)));
		// Commands follow the MIDI kinds in the list and show the catalog's display names rather
		// than raw command names.
		itemlist.AddRange(catalog.GetCommandNames().Select(x => new CommandItem(x, catalog.GetDisplayName(x))));

		// Create the edit fields
		this.Content = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(10),
			Spacing = 8,

			InitSubViews = new View[]
			{
				new GridLayout()
				{
					// Sub-views fill the grid as label/field pairs. The bank selector sits right
					// after the controller field, and UpdateMappingFields keeps only one of the
					// two visible at a time.
					Columns = GridMetrics.Repeat(2, -2),
					ColumnSpacing = 5,
					RowSpacing = 5,
					Height = -2,

					InitSubViews = new View[]
					{
						new Label(Localizer.Localize("Tip Text:")),
						m_editTip = new TextField() {Text = cb.TipText, Width = 260},

						new Label(Localizer.Localize("Button Text:")),
						m_editCaption = new TextField() {Text = cb.CaptionText, Width = 260},

						new Label(Localizer.Localize("Command:")),
						m_comboMapping = new ComboBox<ActionItem>()
						{
							Width = 260,
							FormatItem = (x) => x == null ? Localizer.Localize("<No Midi Mapping>") : x.DisplayText(),
							LoadItems = itemlist,
							SelectionChanged = OnChangeMapping,
						},

						new Label(Localizer.Localize("Button Style:")),
						m_comboControlType = new ComboBox<CustomButtonStyle>()
						{
							FormatItem = (x) => FormatInteractionStyle(x),
							Width = 260,
							LoadItems = new CustomButtonStyle[] { CustomButtonStyle.Button, CustomButtonStyle.MomentaryButton, CustomButtonStyle.ToggleButton, CustomButtonStyle.Slider },
							SelectionChanged = OnChangeControlType,
						},

						m_labelChannel=new Label(Localizer.Localize("Midi Channel:")),
						m_editChannel=new IntegerField()
						{
							Value = 1,
							MinValue = 1,
							MaxValue = 16,
							HideValueWhenDisabled = true,
						},

						m_labelController = new Label(Localizer.Localize("Controller:"))
						{
							MinWidth = 160,
						},
						m_editController=new IntegerField()
						{
							HideValueWhenDisabled=true,
						},

						m_comboSecondaryBank = new BankSelectControl()
						{
							Gone = true,
							Width = m_editController.Width,
							SelectedBankNumber = 0,
						},

						m_labelValueMin=new Label(Localizer.Localize("Minimum Value:"))
						{
							MinWidth=160,
						},
						m_editValueMin=new IntegerField()
						{
							HideValueWhenDisabled=true,
						},

						m_labelValueMax = new Label(Localizer.Localize("Maximum Value:"))
						{
							MinWidth=160,
						},
						m_editValueMax=new IntegerField()
						{
							HideValueWhenDisabled=true,
						},
					}
				},
				new OKCancelButtons(Orientation.Horizontal),
			}
		};

		// Fill with values
		if (m_cb.Command!=null)
		{
			// Configured using a command
			m_comboMapping.SelectedItem = m_comboMapping.Items.FirstOrDefault(x => x != null && x.Command() == m_cb.Command);
			// A command binding has no MIDI parameters, so the style is fixed to a regular button
			// and the MIDI fields are disabled.
			m_comboControlType.SelectedItem = CustomButtonStyle.Button;
			EnableMidiMappingFields(false);
		}
		else
		{
			if (cb.MidiEventKind != Cantabile.Core.MidiControllerEventKind.None)
			{
				// Configured using a MIDI binding
				m_comboMapping.SelectedItem = m_comboMapping.Items.OfType<MidiEventItem>().FirstOrDefault(x => m_cb.MidiEventKind == x.GetEventKind());
				// UpdateMappingFields runs before the values are loaded, so that bank selector
				// visibility, labels and enabled states already match the stored event kind.
				m_comboControlType.SelectedItem = m_cb.InteractionStyle;
				UpdateMappingFields();
				// The channel is stored as 0-15 and shown as 1-16. For example, stored 9 appears
				// as 10, and OnOK subtracts the 1 again.
				m_editChannel.Value = m_cb.MidiChannel+1;
				if (m_cb.MidiEventKind == Cantabile.Core.MidiControllerEventKind.BankedProgramChange)
				{
					// For banked program changes the MidiController value holds a bank number, so
					// it goes into the bank selector instead of the controller field.
					m_comboSecondaryBank.SelectedBankNumber = m_cb.MidiController;
				}
				else if (m_cb.MidiEventKind==Cantabile.Core.MidiControllerEventKind.ProgramChange || m_cb.MidiEventKind==Cantabile.Core.MidiControllerEventKind.SongSelect)
				{
					// Program and song numbers are stored without
					// ProgramNumberConverter.ProgramNumberOffset and shown with it added. OnOK
					// removes the offset again when saving.
					m_editController.Value = m_cb.MidiController + ProgramNumberConverter.ProgramNumberOffset;
				}
				else
				{
					m_editController.Value = m_cb.MidiController;
				}
				m_editValueMax.Value = m_cb.MidiValueMax;
				m_editValueMin.Value = m_cb.MidiValueMin;
			}
			else
			{
				//Not configured
				m_comboMapping.SelectedItem = null;
				m_comboControlType.SelectedItem = CustomButtonStyle.Button;
				EnableMidiMappingFields(false);
			}
		}
	}

	Label m_labelChannel;
	IntegerField m_editChannel;
	Label m_labelController;
	IntegerField m_editController;
	BankSelectControl m_comboSecondaryBank;
	Label m_labelValueMax;
	IntegerField m_editValueMax;
	Label m_labelValueMin;
	IntegerField m_editValueMin;
	TextField m_editTip;
	TextField m_editCaption;
	ComboBox<ActionItem> m_comboMapping;
	ComboBox<CustomButtonStyle> m_comboControlType;
	/// <summary>
	/// The button being edited. Its properties change only in OnOK, so cancelling leaves it
	/// untouched.
	/// </summary>
	CustomButtonsPanel.CustomButton m_cb;

	// Which MIDI event types
	static Cantabile.Core.MidiControllerEventKind[] MidiControllerEventKinds = new Cantabile.Core.MidiControllerEventKind[]
	{
		Cantabile.Core.MidiControllerEventKind.Note,
		Cantabile.Core.MidiControllerEventKind.Controller,
		Cantabile.Core.MidiControllerEventKind.FineController,
		Cantabile.Core.MidiControllerEventKind.ProgramChange,
		Cantabile.Core.MidiControllerEventKind.BankedProgramChange,
		Cantabile.Core.MidiControllerEventKind.PitchBend,
		Cantabile.Core.MidiControllerEventKind.ChannelPressure,
		Cantabile.Core.MidiControllerEventKind.RpnCoarse,
		Cantabile.Core.MidiControllerEventKind.RpnFine,
		Cantabile.Core.MidiControllerEventKind.NRpnCoarse,
		Cantabile.Core.MidiControllerEventKind.NRpnFine,
		Cantabile.Core.MidiControllerEventKind.MasterVolume,
		Cantabile.Core.MidiControllerEventKind.MasterBalance,
		Cantabile.Core.MidiControllerEventKind.MmcStop,
		Cantabile.Core.MidiControllerEventKind.MmcPlay,
		Cantabile.Core.MidiControllerEventKind.MmcDeferredPlay,
		Cantabile.Core.MidiControllerEventKind.MmcFastForward,
		Cantabile.Core.MidiControllerEventKind.MmcRewind,
		Cantabile.Core.MidiControllerEventKind.MmcRecordPunchIn,
		Cantabile.Core.MidiControllerEventKind.MmcRecordPunchOut,
		Cantabile.Core.MidiControllerEventKind.MmcRecordReady,
		Cantabile.Core.MidiControllerEventKind.MmcPause,
		Cantabile.Core.MidiControllerEventKind.MmcEject,
		Cantabile.Core.MidiControllerEventKind.MmcChase,
		Cantabile.Core.MidiControllerEventKind.MmcReset,
		Cantabile.Core.MidiControllerEventKind.SongSelect,
		Cantabile.Core.MidiControllerEventKind.ClockStart,
		Cantabile.Core.MidiControllerEventKind.ClockContinue,
		Cantabile.Core.MidiControllerEventKind.ClockStop,
	};

	/// <summary>
	/// Sets the enabled state of the channel, controller, value range and style fields together,
	/// but not of the bank selector. UpdateMappingFields calls this first and then disables single
	/// fields.
	/// </summary>
	void EnableMidiMappingFields(bool flag)
	{
		m_labelChannel.Enabled = flag;
		m_editChannel.Enabled = flag;
		m_labelController.Enabled = flag;
		m_editController.Enabled = flag;
		m_labelValueMin.Enabled = flag;
		m_editValueMin.Enabled = flag;
		m_labelValueMax.Enabled = flag;
		m_editValueMax.Enabled = flag;
		m_comboControlType.Enabled = flag;
	}

	/// <summary>
	/// Runs when the mapping selection changes and resets the fields to defaults for the new MIDI
	/// kind. Any values already typed in are replaced.
	/// </summary>
	void OnChangeMapping()
	{
		// Setup the appropriate edit fields for different event types
		var item = m_comboMapping.SelectedItem;

		if (item is MidiEventItem)
		{
			var midiItem = item as MidiEventItem;

			// Style
			if (midiItem.GetEventKind()==Cantabile.Core.MidiControllerEventKind.Note)
			{
				// Notes default to a momentary button and every other MIDI kind to a regular
				// button.
				m_comboControlType.SelectedItem = CustomButtonStyle.MomentaryButton;
			}
			else
			{
				m_comboControlType.SelectedItem = CustomButtonStyle.Button;
			}
			// The style is chosen before the refresh, so UpdateMappingFields sees it when picking
			// labels and deciding whether the minimum field is enabled.
			OnChangeControlType();

			// Values
			int maxValue = MidiControllerEventInfo.GetResolution(midiItem.GetEventKind(), -1);
			m_editValueMax.MinValue = 0;
			m_editValueMax.MaxValue = maxValue - 1;
			m_editValueMax.Value = maxValue - 1;
			m_editValueMin.MinValue = 0;
			m_editValueMin.MaxValue = maxValue - 1;
			m_editValueMin.Value = 0;
			// A resolution of 0 means the event carries no value. The limits become 0..-1, so the
			// text is cleared instead of showing a meaningless number.
			if (maxValue == 0)
			{
				m_editValueMax.Text = String.Empty;
				m_editValueMin.Text = String.Empty;
			}

			// Controller #
			if (midiItem.GetEventKind()==Cantabile.Core.MidiControllerEventKind.ProgramChange || midiItem.GetEventKind()==Cantabile.Core.MidiControllerEventKind.SongSelect)
			{
				// Program change and song select use the shown numbering: 0..127 plus the offset,
				// to match how the constructor shows stored numbers.
				m_editController.MinValue = ProgramNumberConverter.ProgramNumberOffset;
				m_editController.MaxValue = 127 + ProgramNumberConverter.ProgramNumberOffset;
			}
			else
			{
				// Other kinds take their controller range from the kind's value count. A count of
				// 0 leaves an empty field with limits 0..-1.
				int maxController = MidiControllerEventInfo.GetValueCount(midiItem.GetEventKind());
				m_editController.MinValue = 0;
				m_editController.MaxValue = maxController - 1;
				if (maxController == 0)
					m_editController.Text = String.Empty;
			}
			m_editController.Value = m_editController.Value;
		}
		else
		{
			// A command or the null entry has no MIDI fields to set up, so the refresh only
			// disables them.
			UpdateMappingFields();
		}
	}

	/// <summary>
	/// Gives localized names for the four styles offered in the style combo. The default branch
	/// only matters for values outside that list.
	/// </summary>
	static string FormatInteractionStyle(CustomButtonStyle x)
	{
		switch (x)
		{
			case CustomButtonStyle.Button:
				return Localizer.Localize("Regular Button");
			case CustomButtonStyle.MomentaryButton:
				return Localizer.Localize("Momentary Button");
			case CustomButtonStyle.ToggleButton:
				return Localizer.Localize("Toggle Button");
			case CustomButtonStyle.Slider:
				return Localizer.Localize("Slider");
			default:
				return "<Internal Error>";
		}
	}

	void OnChangeControlType()
	{
		UpdateMappingFields();
	}

	void UpdateMappingFields()
	{
		var item = m_comboMapping.SelectedItem;
		var midiItem = item as MidiEventItem;

		// Is midi controller?
		EnableMidiMappingFields(midiItem!=null);
		if (midiItem==null)
			return;

		// Show the bank selector in place of the controller field
		m_comboSecondaryBank.Gone = midiItem.GetEventKind()!=Cantabile.Core.MidiControllerEventKind.BankedProgramChange;
		// The controller field and the bank selector swap places: only banked program changes show
		// the bank selector.
		m_editController.Gone = !m_comboSecondaryBank.Gone;


		// Change label depending on slider v note
		if (midiItem.GetEventKind() == Cantabile.Core.MidiControllerEventKind.Note)
		{
			m_labelValueMax.Text = Localizer.Localize("Note Number:");
			m_labelValueMin.Text = Localizer.Localize("Minimum Note Number");
		}
		else if (m_comboControlType.SelectedItem==CustomButtonStyle.Slider && MidiControllerEventInfo.IsContinuous(midiItem.GetEventKind()))
		{
			m_labelValueMin.Text = Localizer.Localize("Minimum Value:");
			m_labelValueMax.Text = Localizer.Localize("Maximum Value");
		}
		else
		{
			m_labelValueMax.Text = Localizer.Localize("Maximum Value:");
			m_labelValueMin.Text = Localizer.Localize("Minimum Value:");
		}

		// Disable the value fields for non-ranged events and the minimum value for regular buttons
		var maxValue = MidiControllerEventInfo.GetResolution(midiItem.GetEventKind(), -1);

		// Kinds with no value resolution disable both range fields whatever the style is.
		if (maxValue==0)
		{
			m_editValueMax.Enabled = false;
			m_labelValueMax.Enabled = false;
			m_editValueMin.Enabled = false;
			m_labelValueMin.Enabled = false;
		}
		// A regular button only uses the maximum value, so the minimum field is disabled even when
		// the event has a range.
		if (m_comboControlType.SelectedItem==CustomButtonStyle.Button)
		{
			m_editValueMin.Enabled = false;
			m_labelValueMin.Enabled = false;
		}

		// Label the controller field by the event's group
		string bankname = MidiControllerEventInfo.GetGroupName(midiItem.GetEventKind());
		// Kinds without a group name get a generic label and a disabled controller field.
		// Otherwise the label reads "{0} Bank:" with the group name filled in.
		if (bankname == null)
		{
			m_labelController.Text = Localizer.Localize("Controller:");
		}
		else
		{
			m_labelController.Text = String.Format(Localizer.Localize("{0} Bank:"), bankname);
		}
		m_labelController.Enabled = m_editController.Enabled = bankname!=null;
		// The style choice is only offered for continuous events and notes. Other kinds keep the
		// style that OnChangeMapping or the constructor set.
		m_comboControlType.Enabled = MidiControllerEventInfo.IsContinuous(midiItem.GetEventKind()) || midiItem.GetEventKind()==Cantabile.Core.MidiControllerEventKind.Note;
		// The channel is only editable for channel messages and stays disabled for the rest.
		m_labelChannel.Enabled = m_editChannel.Enabled = MidiControllerEventInfo.IsChannelMessage(midiItem.GetEventKind());
	}

	/// <summary>
	/// Copies the dialog state into the button after the base handling. For MIDI items Command()
	/// returns null, so a MIDI binding always clears any command. A command or null selection
	/// resets every MIDI field and returns early.
	/// </summary>
	public override void OnOK()
	{
		base.OnOK();
		m_cb.TipText = m_editTip.Text;
		m_cb.CaptionText = m_editCaption.Text;

		var item = m_comboMapping.SelectedItem;
		var midiItem = item as MidiEventItem;

		m_cb.Command = item == null ? null : item.Command();
		if (midiItem==null)
		{
			m_cb.MidiEventKind = Cantabile.Core.MidiControllerEventKind.None;
			m_cb.MidiChannel = 0;
			m_cb.MidiController = 0;
			m_cb.MidiValueMin = 0;
			m_cb.MidiValueMax = 0;
			m_cb.InteractionStyle = CustomButtonStyle.Button;
			return;
		}

		m_cb.MidiEventKind = midiItem.GetEventKind();
		m_cb.MidiChannel = m_editChannel.Value - 1;
		// When the bank selector is visible, the stored controller is the bank number instead of
		// the hidden controller field's value.
		m_cb.MidiController = m_comboSecondaryBank.Gone ? m_editController.Value : m_comboSecondaryBank.SelectedBankNumber;
		m_cb.MidiValueMin = m_editValueMin.Value;
		m_cb.MidiValueMax = m_editValueMax.Value;
		m_cb.InteractionStyle = m_comboControlType.SelectedItem;

		// Undoes the display offset. For example, with an offset of 1, a shown program 1 is stored
		// as 0.
		if (m_cb.MidiEventKind == Cantabile.Core.MidiControllerEventKind.ProgramChange || m_cb.MidiEventKind == Cantabile.Core.MidiControllerEventKind.SongSelect)
			m_cb.MidiController -= ProgramNumberConverter.ProgramNumberOffset;
	}

	/// <summary>
	/// One entry in the mapping combo. Command() returning null is what marks an entry as not being
	/// a command.
	/// </summary>
	abstract class ActionItem
	{
		public abstract string DisplayText();
		public abstract string Command();
	}

	/// <summary>
	/// A catalog command, holding the command name that gets stored and the display name that gets
	/// shown.
	/// </summary>
	sealed class CommandItem : ActionItem
	{
		string _command;
		string _name;
		public CommandItem(string c, string name)
		{
			_command = c;
			_name = name;
		}

		public override string DisplayText()
		{
			return _name;
		}

		public override string Command()
		{
			return _command;
		}
	}

	/// <summary>
	/// A MIDI event kind offered as a mapping. It carries no command, so selecting it clears any
	/// command on save.
	/// </summary>
	sealed class MidiEventItem : ActionItem
	{
		Cantabile.Core.MidiControllerEventKind _kind;
		public MidiEventItem(Cantabile.Core.MidiControllerEventKind kind)
		{
			_kind = kind;
		}

		public Cantabile.Core.MidiControllerEventKind GetEventKind()
		{
			return _kind;
		}

		/// <summary>
		/// Names that start with the localized "(" are shown as they are. All other names get "Midi
		/// " put in front.
		/// </summary>
		public override string DisplayText()
		{
			var text = MidiControllerEventInfo.GetKindName(_kind);
			if (text.StartsWith(Localizer.Localize("(")))
				return text;
			return Localizer.Localize("Midi ") + text;
		}

		public override string Command()
		{
			return null;
		}
	}

	/// <summary>
	/// True when a non-null item's command string equals the button's command.
	/// </summary>
	bool IsMatch(ActionItem item)
	{
		return item != null && item.Command()==m_cb.Command;
	}

	/// <summary>
	/// This overload is picked for items typed as MidiEventItem and matches on event kind rather
	/// than command. A null item never matches.
	/// </summary>
	bool IsMatch(MidiEventItem item)
	{
		if (item == null)
			return false;

		return item.GetEventKind() == m_cb.MidiEventKind;
	}
}

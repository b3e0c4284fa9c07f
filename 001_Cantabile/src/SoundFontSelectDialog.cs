/*
 * Lets the user choose which track of a FileDevice feeds a MIDI route and which rack MIDI port it
 * goes to. Both combo boxes are filled from the device and the rack at construction and
 * preselected from the settings; ApplyChanges writes the two selections back into that same
 * settings object. A button placed among the OK and Cancel buttons opens a MIDI filter dialog on
 * the settings' filter and is hidden without the CasBridge edition feature.
 */
using System;
using System.Linq;
using GuiKit;
using GuiKit.Forms;
using PetaJson;

public sealed class SoundFontSelectDialog : Dialog
{
    private MidiRouteSettings settings;
    private MediaPlayerRack rack;
    private FileDevice device;
    /// <summary>
    /// Its items are track indexes into device.GetTracks(), not the track objects.
    /// </summary>
    private GuiKit.Forms.ComboBox<int> deviceCombo;
    private GuiKit.Forms.ComboBox<string> portCombo;

    public SoundFontSelectDialog(MediaPlayerRack rack, FileDevice device, MidiRouteSettings settings)
    {
        this.settings = settings;
        this.rack = rack;
        this.device = device;
        this.Title = Localizer.Localize(StringTable2.cca(-1952096440));
        OKCancelButtons buttons;
        this.Content = new LinearLayout(Orientation.Vertical)
        {
            Spacing = 8,
            Padding = new EdgeInsets(10),
            InitSubViews = new View[]
            {
                new GridLayout()
                {
                    Columns = new GridMetrics[]
                    {
                        new GridMetrics{size=-2},
                        new GridMetrics{size=-1}
                    },
                    ColumnSpacing = 10,
                    RowSpacing = 10,
                    Height = -2,
                    InitSubViews = new View[]
                    {
                        new Label(Localizer.Localize(StringTable2.cca(-1952096394))),

                        this.deviceCombo = new ComboBox<int>
                        {
                            Width = -1,
                            MinWidth = 200,
                            FormatItem = index => 
                            {
                                // For example, index 0 with the name Piano shows "Audio Device 1 -
                                // Piano", and an empty name shows "Audio Device 1".
                                var mapping = this.device.GetTracks()[index];
                                var name = mapping.GetName();
                                if (string.IsNullOrEmpty(name))
                                    return string.Format("Audio Device {0}", index + 1);
                                else
                                    return string.Format("Audio Device {0} - {1}", index + 1, name);
                            },
                            LoadItems = Enumerable.Range(0, this.device.GetTracks().Count),
                            SelectedItem=settings.SourceTrack,
                        },

                        new Label(Localizer.Localize(StringTable2.cca(-1952097555))),
                        this.portCombo = new ComboBox<string>
                        {
                            Width=-1,
                            FormatItem = s =>  s ?? Localizer.Localize("Use Default"),
                            LoadItems = new string[]{ null }.Concat(this.rack.GetMidiPorts().Select(x => x.Name)),
                            SelectedItem=settings.PortName,
                        },
                    },
                },

                buttons = new OKCancelButtons
                { 
                    MarginTop = 10, 
                },
            }
        };

        // Inserted at index 0, ahead of the buttons already in OKCancelButtons; Gone hides it when
        // the edition lacks FeatureFlag.CasBridge.
        buttons.SubViews.Insert(0, new Button(StringTable2.cca(-1952096414)) 
        {
            MarginRight=100,
            Gone = !AppInfo.HasEdition(FeatureFlag.CasBridge),
            Click = ()=>
            {
                var dlg = new MidiFilterDialog(this.settings.GetMidiFilter());
                // The DoModal result is not used here.
                dlg.DoModal();
            }
        });

        // Fixup default
        if (settings.SourceTrack >= 0 && settings.SourceTrack < device.GetTracks().Count)
        {
            // The range check above guards this index, since a stored SourceTrack may point past
            // the current track list.
            var mapping = device.GetTracks()[settings.SourceTrack];
            // The default is changed only when the track has events, no port was chosen yet, and
            // at least one real port exists.
            if (mapping.HasEvents() && settings.PortName == null && this.portCombo.Items.Count > 1)
            {
                // Item 0 is the null "Use Default" entry, which is always present, so this selects
                // the first real port at item 1.
                this.portCombo.SelectedIndex = 1;
            }
        }
    }

    public override void ApplyChanges()
    {
        // Base handling runs first, then both selections are stored into the settings object
        // passed to the constructor.
        base.ApplyChanges();

        settings.SourceTrack = deviceCombo.SelectedItem;
        // A null selection stores the "Use Default" choice as a null PortName.
        settings.PortName = portCombo.SelectedItem;
    }
}

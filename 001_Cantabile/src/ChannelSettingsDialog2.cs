/*
 * Edits one channel route in a dialog: a grid of pickers for source channel, output port, output
 * channel, mix level, and pan and fade placement, each filled from the route's current values.
 * Source channels come from the audio host's channel count and ports from the rack's audio ports.
 * The output channel list depends on the chosen port, so UpdatePortChannel rebuilds it at
 * construction and again on each port change. The route is not touched until ApplyChanges, which
 * copies every selection back and turns the mix-level percentage into a fraction.
 */
using System;
using System.Linq;
using GuiKit;
using GuiKit.Forms;
using Cantabile;

/// <summary>
/// Dialog for editing the settings of a channel route
/// </summary>
public sealed class ChannelSettingsDialog2 : Dialog
{
    /// <summary>
    /// The route being edited; it is read in the constructor and written only in ApplyChanges.
    /// </summary>
    ChannelRoute itemList;
    MediaPlayerRack rack;
    AudioStreamHost audioHost;
    ComboBox<int> sourceChannel;
    ComboBox<string> portName;
    ComboBox<string> portChannel;
    TextField mixLevel;
    ComboBox<PanPlacement> panPlacement;
    ComboBox<FadePlacement> fadePlacement;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="rack">Rack providing the available output ports</param>
    /// <param name="audioHost">Audio host providing the channel count</param>
    /// <param name="itemList">The channel route to edit</param>
    public ChannelSettingsDialog2(MediaPlayerRack rack, AudioStreamHost audioHost, ChannelRoute itemList)
    {
        this.itemList = itemList;
        this.rack = rack;
        this.audioHost = audioHost;
        Title = Localizer.Localize("new_item_list_props_title");
        // Source channels are zero-based indices shown one-based, so index 0 reads "Channel 1".
        // The mix level shows the stored fraction as a whole percentage, so 0.75 appears as "75".
        Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[]
            {
                new GridLayout()
                {
                    // Seven columns: each label takes the first column, and most controls span the
                    // other six.
                    Columns = new GridMetrics[]
                    {
                        new GridMetrics() { size = GridMetrics.Auto },
                        new GridMetrics() { size = GridMetrics.Auto },
                        new GridMetrics() { size = GridMetrics.Auto },
                        new GridMetrics() { size = GridMetrics.Auto },
                        new GridMetrics() { size = GridMetrics.Auto },
                        new GridMetrics() { size = GridMetrics.Auto },
                        new GridMetrics() { size = GridMetrics.Stretch },
                    },
                    ColumnSpacing = 10,
                    RowSpacing = 10,
                    Height = GridMetrics.Auto,
                    InitSubViews = new View[]
                    {
                        new Label(Localizer.Localize("prop_source_channel")),
                        sourceChannel = new ComboBox<int>()
                        {
                            ColumnSpan = 6,
                            Width = GridMetrics.Stretch,
                            FormatItem = (a) => string.Format("Channel {0}", a+1),
                            LoadItems=Enumerable.Range(0, audioHost.ChannelCount()),
                            SelectedItem = itemList.SourceChannel
                        },

                        new Label(Localizer.Localize("prop_output_port")),
                        portName = new ComboBox<string>()
                        {
                            ColumnSpan = 6,
                            Width = GridMetrics.Stretch,
                            FormatItem = (x) => x,
                            LoadItems=rack.GetAudioPorts().Select(z=>z.Name),
                            SelectedItem = itemList.PortName,
                            SelectionChanged = OnPortNameChanged
                        },

                        new Label(Localizer.Localize("prop_output_channel")),
                        portChannel = new ComboBox<string>()
                        {
                            ColumnSpan = 6,
                            Width = GridMetrics.Stretch,
                            FormatItem = (add) => add,
                        },

                        new Label(Localizer.Localize("prop_mix_level")),
                        mixLevel = new TextField()
                        {
                            HasSpinner = true,
                            ColumnSpan = 6,
                            Width = 80,
                            SpinnerFunction = TextField.CreateSpinnerFunction(1, 100, 0, null),
                            Text = (itemList.MixLevel * 100).ToString("f0")
                        },

                        new Label(Localizer.Localize("prop_pan_placement")),
                        panPlacement = new ComboBox<PanPlacement>()
                        {
                            Width = 120,
                            FormatItem = PanFadeHelpers.PanPlacementLabel,
                            LoadItems = new PanPlacement[] {
                                PanPlacement.None,
                                PanPlacement.LeftBalance,
                                PanPlacement.RightBalance,
                                PanPlacement.LeftPan,
                                PanPlacement.RightPan,
                            },
                            SelectedItem = itemList.PanPlacement

                        },
                        new Label(Localizer.Localize("prop_fade_placement")),
                        fadePlacement = new ComboBox<FadePlacement>()
                        {
                            Width = 120,
                            FormatItem = (item) => PanFadeHelpers.FadePlacementLabel(item),
                            LoadItems = new FadePlacement[] {
                                FadePlacement.None,
                                FadePlacement.FrontBalance, 
                                FadePlacement.RearBalance, 
                                FadePlacement.FrontPan, 
                                FadePlacement.RearPan, 
                            },
                            SelectedItem = itemList.FadePlacement
                        },
                    }
                },
                new OKCancelButtons(Orientation.Horizontal),
            }
        };

        // Update channel list
        UpdatePortChannel(itemList.PortChannel);

        // Select default port/channel
        if (this.itemList.PortName == null && portName.Items.Count > 0)
        {
            // When the route has no port yet, the first available port becomes the default. If the
            // route also has no channel, the first channel of that port is selected too.
            portName.SelectedIndex = 0;
            UpdatePortChannel(portName.SelectedItem);

            if (this.itemList.PortChannel == null && portChannel.Items.Count>0)
            {
                portChannel.SelectedIndex = 0;
            }
        }
    }

    void UpdatePortChannel(string selectedChannel)
    {
        // The port is looked up by the name currently selected in the combo, not by the route's
        // stored name, so the list follows the user's choice; the first port with that name is
        // used.
        var device = rack.GetAudioPorts().FirstOrDefault(x => x.Name == portName.SelectedItem);
        if (device == null)
        {
            // With no matching port there are no channels to offer, so the list is left empty.
            portChannel.Items.Clear();
        }
        else
        {
            portChannel.Items.Clear();
            portChannel.Items.AddRange(device.GetChannels().Select(r=>r.Name));
            // Reselects the requested channel name in the refreshed list.
            portChannel.SelectedItem = selectedChannel;
        }
    }

    public override void ApplyChanges()
    {
        base.ApplyChanges();

        // Get mix level
        float levelPercent;
        // Text that is not a number falls back to 100 percent, which gives the route a mix level
        // of 1.
        if (!float.TryParse(mixLevel.Text, out levelPercent))
            levelPercent = 100;

        // Update props
        itemList.SourceChannel = sourceChannel.SelectedItem;
        itemList.PortName = portName.SelectedItem;
        itemList.PortChannel = portChannel.SelectedItem;
        // Converts the percentage to a fraction: "75" becomes 0.75, which matches how the
        // constructor displayed it.
        itemList.MixLevel = levelPercent / 100;
        itemList.PanPlacement = panPlacement.SelectedItem;
        itemList.FadePlacement = fadePlacement.SelectedItem;
    }

    void OnPortNameChanged()
    {
        // The current channel name is read as the argument before UpdatePortChannel clears the
        // list. A channel with the same name on the new port is then selected again.
        UpdatePortChannel(portChannel.SelectedItem);
    }
}

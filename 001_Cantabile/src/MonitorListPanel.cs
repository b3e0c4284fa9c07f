/*
 * Builds a vertical panel with one multi-select list of the enabled ports marked for monitoring,
 * and the panel acts as the list's own data provider. The list is rebuilt whenever the session or
 * the audio engine's ports change. Audio ports become item rows, each with a gain scrubber bound
 * to its channel. MIDI ports are grouped by name into header rows that show input and output
 * lights. Rows are reused by the list view, so each row rebinds to a new entry, and item rows
 * unhook their channel change handler when retired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;

public sealed class MonitorListPanel : LinearLayout, IListProvider
{
    public MonitorListPanel() : base(Orientation.Vertical)
    {
        this.AutomationGroup = true;
        this.AutomationId = "Monitor";
        this.Width = -1;
        this.Height = -1;

        SubViews.Add(
            this.__list = new ListView
            {
                Background = GuiTheme.ButtonFaceColor,
                Width = -1,
                Height = -1,
                VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar,
                HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar,
                MultiSelect = true,
            });

        // The provider is assigned before the first rebuild, so the ReloadData call at its end
        // already queries this panel.
        this.__list.Provider = this;

        HostController.GetInstance().AddSessionChangedHandler(OnProjectCollectionChanged);
        HostController.GetInstance().GetAudioEngine().AddPortsChangedHandler(OnProjectCollectionChanged);
        // Called once directly so the list is filled at construction instead of staying empty
        // until the first change notification.
        OnProjectCollectionChanged();
    }

    /// <summary>
    /// Throws away all entries and rebuilds them from the engine's current ports, then reloads the
    /// list view.
    /// </summary>
    void OnProjectCollectionChanged()
    {
        __listItems.Clear();

        // Each monitored audio port gets its own entry; unlike MIDI ports, audio ports with the
        // same name are not merged.
        foreach (var pw in from pw in HostController.GetInstance().GetAudioEngine().EnumerateAudioPorts() where pw.Enabled && pw.ShowInMonitor select pw)
        {
            var node = new ListEntry();
            node.DisplayName = pw.Name;
            // This counts enabled ports of that name whether or not they are monitored; for
            // example, an input and an output both named Main each get a direction-specific
            // localized suffix.
            var others = from ipw in HostController.GetInstance().GetAudioEngine().EnumerateAudioPorts() where ipw.Enabled && ipw.Name == pw.Name select ipw;
            if (others.Count() > 1)
                node.DisplayName += pw.IsInput() ? Localizer.Localize(StringTable2.cca(-1952138059)) : Localizer.Localize(StringTable2.cca(-1952138106));

            // Inputs go in PrimaryItem and outputs in SecondaryItem, so an audio entry has exactly
            // one of the two set.
            if (pw.IsInput())
                node.PrimaryItem = pw;
            else
                node.SecondaryItem = pw;

            __listItems.Add(node);
        }

        // One header entry per distinct MIDI port name; if a group holds two inputs or two
        // outputs, the later port overwrites the earlier one in its slot.
        foreach (var vp in from vp in HostController.GetInstance().GetAudioEngine().EnumerateMidiPorts() where vp.Enabled && vp.ShowInMonitor group (vp) by (vp.Name) into g select g)
        {
            var node = new ListEntry();
            node.IsHeader = true;
            node.DisplayName = vp.Key;
            foreach (var pw in vp)
            {
                if (pw.IsInput())
                    node.PrimaryItem = pw;
                else
                    node.SecondaryItem = pw;
            }

            __listItems.Add(node);
        }

        // Entries of the same kind compare by name ignoring case; otherwise the header sorts
        // after, so all audio rows come before all MIDI header rows.
        __listItems.Sort((a, b) => (a.IsHeader == b.IsHeader) ? string.Compare(a.DisplayName, b.DisplayName, true) : (a.IsHeader ? 1 : -1));
        __list.ReloadData();
    }

    #region Presentation

    /// <summary>
    /// One list entry; at least one of PrimaryItem or SecondaryItem is non-null, because every
    /// entry is created from at least one port.
    /// </summary>
    sealed class ListEntry
    {
        public string DisplayName;
        public bool IsHeader;
        public MonitorItemBase PrimaryItem;
        public MonitorItemBase SecondaryItem;
    }

    /// <summary>
    /// Row for a grouped MIDI entry: a name label followed by one light for the input and one for
    /// the output.
    /// </summary>
    sealed class HeaderRow : ListViewRow
    {
        public HeaderRow()
        {
            this.Background = new SelectDrawable(null, null, GuiTheme.SelectedRowGradient, null, null,
                GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient);
            SubViews.Add(new LinearLayout(Orientation.Horizontal)
            {
                Gravity = Gravity.Left | Gravity.CenterVertical,
                Padding = new EdgeInsets(0, 0, 5, 0),

                InitSubViews = new View[]
                {
                    __label = new Label
                    {
                        Text = string.Empty,
                        Font = GuiTheme.DefaultFont,
                        Width = -1,
                        Height = -2,
                        Multiline = false,
                        TextColor = GuiTheme.SuccessColor,
                        MarginLeft = 5
                    },

                    __inLight = new AnimatedIconView(),
                    __outLight = new AnimatedIconView()
                },
            });
        }

        /// <summary>
        /// The casts assume header entries hold MIDI devices, which holds because only the MIDI
        /// loop sets IsHeader; a light is hidden when its port is absent.
        /// </summary>
        public void Bind(ListEntry item)
        {
            __label.Text = item.DisplayName + ":";

            if (item.PrimaryItem != null)
            {
                __inLight.SetIsActive(((MidiDeviceBase)item.PrimaryItem).IsAvailable);
                __inLight.Visible = true;
            }
            else
            {
                __inLight.Visible = false;
            }

            if (item.SecondaryItem != null)
            {
                __outLight.SetIsActive(((MidiDeviceBase)item.SecondaryItem).IsAvailable);
                __outLight.Visible = true;
            }
            else
            {
                __outLight.Visible = false;
            }
        }

        Label __label;
        AnimatedIconView __inLight;
        AnimatedIconView __outLight;
    }

    /// <summary>
    /// Row for an audio entry: a name label and a scrubber that both shows and sets the channel's
    /// gain.
    /// </summary>
    sealed class ItemRow : ListViewRow
    {
        public ItemRow()
        {
            this.Background = new SelectDrawable(null, null, GuiTheme.SelectedRowGradient, null, null,
                GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient);
            SubViews.Add(new LinearLayout(Orientation.Horizontal)
            {
                Gravity = Gravity.Left | Gravity.CenterVertical,

                InitSubViews = new View[]
                {
                    __label = new Label
                    {
                        Text = string.Empty,
                        Font = GuiTheme.DefaultFont,
                        Width = -1,
                        Height = -2,
                        Multiline = false,
                        TextColor = new SelectColor(GuiTheme.SuccessColor, null, GuiTheme.BackdropColor, null, null),
                        MarginLeft = 5
                    },

                    __scrubber = new ScrubberView()
                    {
                        MarginRight = 5,
                        MarginLeft = 5,
                        Width = -1,
                        MaxWidth = 150
                    }
                },
            });

            __scrubber.SetTrackIndex(10000);
            // Moves of the scrubber by the user are written back to the bound channel's gain.
            __scrubber.ValueChanged = OnScrubberValueChanged;
            __scrubber.GetProgressSlider().SetLabel(Localizer.Localize(StringTable2.cca(-1952138001)));
        }


        public void Bind(ListEntry item)
        {
            __label.Text = item.DisplayName + ":";

            // Whichever slot is set is the channel, because audio entries fill exactly one slot.
            __activeChannel = (MixerChannelBase)(item.PrimaryItem ?? item.SecondaryItem);

            __scrubber.SetSelection(__activeChannel.CreateState());

            // Six units per channel minus one, plus four, plus insets; a stereo channel gives
            // 2*6-1+4 = 15 plus the insets, the same per-channel formula GetItemHeight uses.
            __scrubber.Height = __activeChannel.GetChannels().Count * 6 - 1 + 4 + ScrubberView.ContentInsets.TotalHeight;
            __scrubber.SetPosition(__activeChannel.GetGain());

            // Keeps the scrubber in step with gain changes made elsewhere; this handler is removed
            // in OnViewRetired.
            __activeChannel.AddChangeHandler(OnChannelChanged);
        }

        /// <summary>
        /// Detaches from the channel so a retired row no longer receives change notifications, and
        /// clears the reference so scrubber moves are ignored.
        /// </summary>
        protected override void OnViewRetired()
        {
            if (__activeChannel != null)
            {
                __activeChannel.RemoveChangeHandler(OnChannelChanged);
                __activeChannel = null;
            }

            base.OnViewRetired();
        }

        void OnChannelChanged(MixerChannelBase channel)
        {
            // Reads the gain from the bound channel, not from the argument.
            __scrubber.SetPosition(__activeChannel.GetGain());
        }

        void OnScrubberValueChanged(double value)
        {
            // The null check covers a row that has already been retired.
            if (__activeChannel != null)
                __activeChannel.SetGain((float)value);
        }

        Label __label;
        ScrubberView __scrubber;
        MixerChannelBase __activeChannel;
    }

    #endregion


    #region IListProvider

    void IListProvider.SetList(ListView view)
    {
    }

    int IListProvider.GetItemCount()
    {
        return __listItems.Count;
    }

    /// <summary>
    /// Always false: MIDI headers are ordinary items drawn as HeaderRow, not list-view section
    /// headers.
    /// </summary>
    bool IListProvider.IsHeaderItem(int i)
    {
        return false;
    }

    /// <summary>
    /// The row type follows IsHeader; a reusable row of that type is taken when available,
    /// otherwise a new one is built, and it is bound to the entry either way.
    /// </summary>
    View IListProvider.GetItemView(int i)
    {
        var item = __listItems[i];
        if (!item.IsHeader)
        {
            var vh = __list.GetReusableView<ItemRow>() ?? new ItemRow();
            vh.Bind(item);
            return vh;
        }
        else
        {
            var vh = __list.GetReusableView<HeaderRow>() ?? new HeaderRow();
            vh.Bind(item);
            return vh;
        }
    }

    /// <summary>
    /// For an audio input with 2 channels, h1 = 15 + insets and h2 = insets alone, because the
    /// insets are added even when a slot is empty; if both are positive, 3 more is added.
    /// </summary>
    double IListProvider.GetItemHeight(int i)
    {
        var item = __listItems[i];
        if (!item.IsHeader)
        {
            // Also serves as the minimum row height: an item row is returned only if it is taller
            // than this.
            const double LightWidth = 22;

            double h1 = 0;
            var activeChannel = item.PrimaryItem as MixerChannelBase;
            if (activeChannel != null)
            {
                h1 = activeChannel.GetChannels().Count * 6 - 1 + 4;
            }
            h1 += ScrubberView.ContentInsets.TotalHeight;


            double h2 = 0;
            activeChannel = item.SecondaryItem as MixerChannelBase;
            if (activeChannel != null)
            {
                h2 = activeChannel.GetChannels().Count * 6 - 1 + 4;
            }
            h2 += ScrubberView.ContentInsets.TotalHeight;

            double height = h1 + h2;

            // Add padding
            if (h1 > 0 && h2 > 0)
                height += 3;

            if (height > LightWidth)
                return height;
        }

        // Header rows, and item rows no taller than 22, get this fixed height.
        return 22;
    }

    void IListProvider.OnItemClicked(int i, PointerKind btn)
    {
    }

    #endregion


    ListView __list;
    /// <summary>
    /// Rebuilt by OnProjectCollectionChanged and indexed directly by the provider methods, so
    /// indices are only valid until the next rebuild.
    /// </summary>
    List<ListEntry> __listItems = new List<ListEntry>();
}

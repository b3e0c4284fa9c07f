/*
 * A resizable dialog that edits a rack's MIDI port list through a ChannelListPanel, with the
 * dialog itself supplying the panel's options. The panel takes its starting items from
 * GetInitialItems and makes new ones with CreateItem. On apply, the panel's items are cast to
 * MidiEndpoint and committed back to the rack.
 */
using GuiKit;
using GuiKit.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class ControllerSettingsDialog : Dialog, ChannelListPanel.IPanelOptions
{
    public ControllerSettingsDialog(MediaPlayerRack rack)
    {
        this.m_rack = rack;
        // The panel exists before BuildView is called with this dialog as its options, and
        // LoadItems runs only after the layout is built.
        m_panel = new ChannelListPanel();
        Resizeable = true;
        // The localized title is a format string that is filled with the rack's name.
        Title = string.Format(Localizer.Localize("MuteSoloMapDialog_Title"), rack.ReadName());
        MinimumSize = new Size(540, 300);

        var layout = new LinearLayout(Orientation.Vertical);
        layout.Padding = new EdgeInsets(10);
        layout.Spacing = 10;
        layout.InitSubViews = new View[]
        {
            m_panel.BuildView(this),
            new OKCancelButtons()
        };

        Content = layout;
        m_panel.LoadItems(null);
    }


    public override void ApplyChanges()
    {
        base.ApplyChanges();
        // Cast throws if any panel item is not a MidiEndpoint; items made by CreateItem always
        // are.
        m_rack.CommitMidiPorts(m_panel.GetItems().Cast<MidiEndpoint>().ToList());
    }

    public bool IsGrouped()
    {
        return true;
    }

    public bool AllowsSecondary()
    {
        return true;
    }

    /// <summary>
    /// The options allow secondary items but not primary ones, with no defaults, aliases, sub
    /// entries, enabling or extra entries.
    /// </summary>
    public bool AllowsPrimary()
    {
        return false;
    }

    public bool SupportsDefault(bool bMapIn)
    {
        return false;
    }

    public bool ShowsAliases()
    {
        return false;
    }

    public bool HasSubEntries()
    {
        return false;
    }

    public bool SupportsEnabling()
    {
        return false;
    }

    public IEnumerable<ChannelBase> GetInitialItems()
    {
        return m_rack.BuildMidiPortsForFiles();
    }

    public ChannelBase CreateItem(bool bMapIn)
    {
        return new MidiEndpoint();
    }

    public IEnumerable<string> GetEntries(bool bMapIn)
    {
        return Enumerable.Empty<string>();
    }

    public string FormatEntryLabel(bool bMapIn, string label)
    {
        return label;
    }

    public string GetClipboardFormat()
    {
        return "MuteSoloMapDialog";
    }

    public Type GetItemType()
    {
        return typeof(MidiEndpoint);
    }

    private ChannelListPanel m_panel;
    private MediaPlayerRack m_rack;
}

/*
 * Dialog that edits a Rack's audio port list through a RoutingPanel. The panel reads the existing
 * ports through GetGroups, makes new ones through CreateGroup, and ApplyChanges writes the panel's
 * groups back to the rack. The IRoutingHost answers limit the panel to editing ports: routing and
 * auto-assign are off, and no channels are offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Forms;
using System.IO;

public sealed class FileItemsDialog : Dialog, RoutingPanel.IRoutingHost
{
    private Rack m_data;
    RoutingPanel m_mappingsList;

    // Constructor
    public FileItemsDialog(Rack data)
    {
        m_data = data;
        m_mappingsList = new RoutingPanel();

        Resizeable = true;
        // The title embeds the rack file's name without its extension.
        Title = string.Format(Localizer.Localize(StringTable2.cca(-1952096501)), Path.GetFileNameWithoutExtension(data.GetFilePath()));
        MinimumSize = new Size(540, 300);

        // Create pane content
        var mainStackPane = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 10,
            InitSubViews = new View[] 
            { 
                m_mappingsList.BuildView(this),
                new OKCancelButtons(Orientation.Horizontal)
            }
        };

        Content = mainStackPane;

        // Init data model view
        m_mappingsList.Bind(null);
    }


    public override void ApplyChanges()
    {
        base.ApplyChanges();
        // Each group is cast to AudioPort2, and the cast throws for any other type; CreateGroup
        // always produces AudioPort2.
        m_data.SetAudioPorts(m_mappingsList.EnumerateGroups().Cast<AudioPort2>().ToList());
    }

    #region IRoutingHost

    public bool IsPrimaryAllowed()
    {
        return true;
    }

    public bool IsSecondaryAllowed()
    {
        return true;
    }

    public bool IsRoutingEnabled()
    {
        return false;
    }

    public IEnumerable<IChannelCollection> GetGroups()
    {
        // A new list is returned, so groups added or removed in the panel leave the rack's own
        // list alone until ApplyChanges.
        return m_data.GetAudioPorts().ToList();
    }

    public IChannelCollection CreateGroup(bool input)
    {
        return new AudioPort2()
        {
            IsInput = input,
        };
    }

    public IEnumerable<KeyValuePair2> GetChannels(bool input)
    {
        // Empty sequence for both directions, so the panel has no channels to offer.
        yield break;
    }

    public bool ShouldResetCache()
    {
        return true;
    }

    public bool IsAutoAssignEnabled()
    {
        return false;
    }

    public string ClipboardFormat()
    {
        return StringTable2.cca(-1952092862);
    }

    public Type GetGroupType() => typeof(AudioPort2);
    public Type GetChannelType() => typeof(PortSourceStub);

    #endregion
}

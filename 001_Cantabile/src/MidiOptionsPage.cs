/*
 * Options page that hosts a RoutingPanel and also acts as its host, supplying groups, channels and
 * settings. Groups come from the audio engine's input and output port lists, passed through
 * Serializer.Clone, and go back to the engine only in ApplyChanges. Channel names and the preset
 * key come from the dialog's single AudioSettingsPage, so the panel's hint text and bound preset
 * follow that page's selected driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

internal sealed class MidiOptionsPage : OptionsPage, RoutingPanel.IRoutingHost
{
    private RoutingPanel _presetHost;

    // Constructor
    public MidiOptionsPage()
        : base(Localizer.Localize(Strings.BasicColors_Title))
    {
        _presetHost = new RoutingPanel();
    }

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
        return true;
    }

    public IEnumerable<IChannelCollection> GetGroups()
    {
        // Input ports are passed on as MidiRouterNode items and output ports as MidiRoutingPlugin
        // items, both typed as MixerChannelBase; ApplyChanges later sorts them back by these same
        // two types.
        return HostController.GetInstance().GetAudioEngine().AudioInputPorts.Select<MidiRouterNode, MixerChannelBase>(x => Serializer.Clone<MidiRouterNode>(x)).Concat(HostController.GetInstance().GetAudioEngine().AudioOutputPorts.Select<MidiRoutingPlugin, MixerChannelBase>(x => Serializer.Clone<MidiRoutingPlugin>(x)));
    }

    public IChannelCollection CreateGroup(bool existing)
    {
        // true gives a MidiRouterNode, which ApplyChanges puts in the input list; false gives a
        // MidiRoutingPlugin, which goes to the output list.
        if (existing)
            return new MidiRouterNode();
        else
            return new MidiRoutingPlugin();
    }

    public IEnumerable<KeyValuePair2> GetChannels(bool primary)
    {
        var session = Me.GetSession();
        if (session == null)
            yield break;

        AudioSession.PageSection[] sections;
        if (primary)
            sections = session.GetInputChannels();
        else
            sections = session.GetOutputChannels();

        for (int i = 0; i < sections.Length; i++)
        {
            // Keys are URL followed by the section index (URL0, URL1, and so on), each paired with
            // that section's name; primary lists the input sections and secondary the output
            // sections, and with no session nothing is listed.
            yield return new KeyValuePair2(string.Format("URL{0}", i), sections[i].GetName());
        }
    }

    public bool ShouldResetCache()
    {
        return false;
    }

    public bool IsAutoAssignEnabled()
    {
        return true;
    }

    public string ClipboardFormat()
    {
        return ColourPresetFile.ColourPresetFile_Extension;
    }

    public Type GetGroupType()
    {
        return typeof(MixerChannelBase);
    }

    public Type GetChannelType()
    {
        return typeof(AssignmentMap);
    }

    public override void OnDidLoad()
    {
        base.OnDidLoad();
        // Binds to the selected driver's key, or to null when no driver is selected.
        _presetHost.Bind(GetPresetUrl());
        _presetHost.GetHintLabel().Gone = false;
        SetPresetLabel();
    }

    public void RefreshItems()
    {
        _presetHost.Refresh(GetPresetUrl());
        SetPresetLabel();
    }

    AudioSettingsPage Me
    {
        // Single() throws unless the dialog holds exactly one AudioSettingsPage.
        get { return OptionsDialog.Pages.OfType<AudioSettingsPage>().Single(); }
    }

    public void EnsureLoaded()
    {
        OptionsDialog.EnsurePageLoaded(this);
        _presetHost.Reload();
    }

    void SetPresetLabel()
    {
        if (_presetHost.GetHintLabel() != null)
        {
            AudioDevice device = Me.GetSelectedDriver();
            if (device != null)
            {
                _presetHost.GetHintLabel().Text = string.Format(Localizer.Localize(Strings.BasicColors_PresetDescriptionFmt), device.GetDisplayName());
            }
            else
            {
                _presetHost.GetHintLabel().Text = Localizer.Localize(Strings.BasicColors_NoPreset);
            }
        }
    }

    string GetPresetUrl()
    {
        var device = Me.GetSelectedDriver();
        if (device != null)
            return device.FormatKey();

        return null;
    }

    public override View CreateLayout()
    {
        return new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(20, -5, 10, 10),
            Spacing = 5,
            InitSubViews = new View[]
            {
                new SectionHeader(Localizer.Localize(Strings.BasicColors_Title)),
                _presetHost.BuildView(this),
                new CenteredLabel(Localizer.Localize(Strings.MidiColors_PresetNotification))
                {
                    Gone = !OptionsDialog.WizardMode,
                },
            }
        };
    }

    public override void ApplyChanges()
    {
        IEnumerable<IChannelCollection> items = _presetHost.EnumerateGroups();

        // Both engine lists are cleared and refilled from the panel's current groups; a group of
        // any other type is not kept.
        HostController.GetInstance().GetAudioEngine().AudioInputPorts.Clear();
        HostController.GetInstance().GetAudioEngine().AudioInputPorts.AddRange(items.OfType<MidiRouterNode>());

        HostController.GetInstance().GetAudioEngine().AudioOutputPorts.Clear();
        HostController.GetInstance().GetAudioEngine().AudioOutputPorts.AddRange(items.OfType<MidiRoutingPlugin>());
    }
}

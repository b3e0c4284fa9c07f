/*
 * A plain bag of main-window layout values: panel visibility, sizes, active tabs, keyboard and
 * timeline state, bar visibility and set-list grid settings. The constructor fills it with one of
 * two default sets. LoadFrom copies the host's current layout into the properties, and SaveTo
 * pushes them back onto the host, so a load followed by a save reproduces the layout. Each
 * property is tagged with a Configurable key, and one hidden write-only key lets stored values
 * land in a renamed property.
 */
using Cantabile;

public sealed class WindowLayoutSettings
{
    /// <summary>
    /// isDefaultV2 chooses between two default layouts. Neither branch sets SetListGridPinned, so
    /// it starts false.
    /// </summary>
    public WindowLayoutSettings(bool isDefaultV2)
    {
        // Compared with the other set, this one opens the side panel on Monitor instead of SetList
        // and the song panel on tab 0 instead of 1. It shows the controller and ticker bars, hides
        // the state-behavior panel and hides hidden show notes.
        if (isDefaultV2)
        {
            // A null placement means no saved window position is carried in the defaults.
            WindowPlacement = null;
            SidePanelVisible = true;
            SidePanelSize = 220;
            RacksPanelActiveTab = 0;
            SongPanelActiveTab = 0;
            RacksPanelSize = 150;
            RacksPanelZoomed = false;
            SidePanelActiveTab = SidePanelTab.Monitor;
            StateBehaviorPanelSize = 220;
            StateBehaviorPanelVisible = false;
            SongStatesPanelSize = 220;
            SongStatesPanelVisible = false;
            KeyboardVisible = false;
            KeyboardNormalSize = 70;
            KeyboardCompactSize = 30;
            KeyboardCompactMode = false;
            TimelineVisible = false;
            TimelineSize = 100;
            ToolbarVisible = true;
            ControllerBarVisible = true;
            TickerBarVisible = true;
            MetronomeVisible = false;
            ShowHiddenShowNotes = false;
            ControllerBarSize = 72;
            TickerBarSongStates = true;
            SetListGridVisible = false;
            // Both branches start the set-list grid from the same shared default layout settings.
            SetListGridLayoutSettings = ItemBrowserPanel.ListLayoutSettings.Defaults;
        }
        else
        {
            WindowPlacement = null;
            SidePanelVisible = true;
            SidePanelSize = 220;
            SongPanelActiveTab = 1;
            RacksPanelActiveTab = 0;
            RacksPanelSize = 150;
            RacksPanelZoomed = false;
            // In this branch SongStatesPanelSize and SongStatesPanelVisible are never assigned, so
            // they keep 0 and false.
            SidePanelActiveTab = SidePanelTab.SetList;
            StateBehaviorPanelSize = 220;
            StateBehaviorPanelVisible = true;
            KeyboardVisible = false;
            KeyboardNormalSize = 70;
            KeyboardCompactSize = 30;
            KeyboardCompactMode = false;
            TimelineVisible = false;
            TimelineSize = 100;
            ToolbarVisible = true;
            ControllerBarVisible = false;
            TickerBarVisible = false;
            MetronomeVisible = false;
            ShowHiddenShowNotes = true;
            ControllerBarSize = 72;
            TickerBarSongStates = true;
            SetListGridVisible = false;
            SetListGridLayoutSettings = ItemBrowserPanel.ListLayoutSettings.Defaults;
        }
    }

    /// <summary>
    /// Snapshots the live layout from the host. Most values come from host getters, but the grid's
    /// pinned state and layout come from the set-list grid object itself.
    /// </summary>
    public void LoadFrom(AppHost host)
    {
        WindowPlacement = host.GetWindowPlacement();
        SidePanelVisible = host.GetSidePanelVisible();
        SidePanelSize = host.GetSidePanelSize();
        SongPanelActiveTab = host.GetSongPanelActiveTab();
        RacksPanelActiveTab = host.GetRacksPanelActiveTab();
        RacksPanelZoomed = host.GetRacksPanelZoomed();
        RacksPanelSize = host.GetRacksPanelSize();
        SidePanelActiveTab = host.GetSidePanelActiveTab();
        StateBehaviorPanelSize = host.GetStateBehaviorPanelSize();
        StateBehaviorPanelVisible = host.GetStateBehaviorPanelVisible();
        SongStatesPanelSize = host.GetSongStatesPanelSize();
        SongStatesPanelVisible = host.GetSongStatesPanelVisible();
        KeyboardVisible = host.GetKeyboardVisible();
        KeyboardNormalSize = host.GetKeyboardNormalSize();
        KeyboardCompactSize = host.GetKeyboardCompactSize();
        KeyboardCompactMode = host.GetKeyboardCompactMode();
        TimelineVisible = host.GetTimelineVisible();
        TimelineSize = host.GetTimelineSize();
        ToolbarVisible = host.GetToolbarVisible();
        ControllerBarVisible = host.GetControllerBarVisible();
        TickerBarVisible = host.GetTickerBarVisible();
        MetronomeVisible = host.GetMetronomeVisible();
        ShowHiddenShowNotes = host.GetShowHiddenShowNotes();
        ControllerBarSize = host.GetControllerBarSize();
        TickerBarSongStates = host.GetTickerBarSongStates();
        SetListGridVisible = host.GetSetListGridVisible();
        // "Pinned" is stored as the grid's expanded state, and SaveTo writes it back through
        // SetExpanded.
        SetListGridPinned = host.GetSetListGrid().IsExpanded();
        SetListGridLayoutSettings = host.GetSetListGrid().GetLayoutSettings();
    }

    /// <summary>
    /// Applies every property to the host, mirroring LoadFrom. Grid visibility is set through the
    /// host first, then the grid's expanded state and layout settings are set on the grid object.
    /// </summary>
    public void SaveTo(AppHost host)
    {
        host.SetWindowPlacement(WindowPlacement);
        host.SetSidePanelVisible(SidePanelVisible);
        host.SetSidePanelSize(SidePanelSize);
        host.SetSongPanelActiveTab(SongPanelActiveTab);
        host.SetRacksPanelActiveTab(RacksPanelActiveTab);
        host.SetRacksPanelZoomed(RacksPanelZoomed);
        host.SetRacksPanelSize(RacksPanelSize);
        host.SetSidePanelActiveTab(SidePanelActiveTab);
        // SidePanelSize is applied a second time here with the same value as above.
        host.SetSidePanelSize(SidePanelSize);
        host.SetStateBehaviorPanelSize(StateBehaviorPanelSize);
        host.SetStateBehaviorPanelVisible(StateBehaviorPanelVisible);
        host.SetSongStatesPanelSize(SongStatesPanelSize);
        host.SetSongStatesPanelVisible(SongStatesPanelVisible);
        host.SetKeyboardVisible(KeyboardVisible);
        host.SetKeyboardNormalSize(KeyboardNormalSize);
        host.SetKeyboardCompactSize(KeyboardCompactSize);
        host.SetKeyboardCompactMode(KeyboardCompactMode);
        host.SetTimelineVisible(TimelineVisible);
        host.SetTimelineSize(TimelineSize);
        host.SetToolbarVisible(ToolbarVisible);
        host.SetControllerBarVisible(ControllerBarVisible);
        host.SetTickerBarVisible(TickerBarVisible);
        host.SetTickerBarSongStates(TickerBarSongStates);
        host.SetMetronomeVisible(MetronomeVisible);
        host.SetShowHiddenShowNotes(ShowHiddenShowNotes);
        host.SetControllerBarSize(ControllerBarSize);
        host.SetSetListGridVisible(SetListGridVisible);
        host.GetSetListGrid().SetExpanded(SetListGridPinned);
        host.GetSetListGrid().SetLayoutSettings(SetListGridLayoutSettings);
    }


    [Configurable("placement")]
    public string WindowPlacement { get; set; }

    [Configurable("sidePanelVisible")]
    public bool SidePanelVisible { get; set; }

    [Configurable("sidePanelSize")]
    public double SidePanelSize { get; set; }

    /// <summary>
    /// Write-only and hidden: any value assigned under the "rackPanelActiveTab" key goes straight
    /// into SongPanelActiveTab, and nothing is read back under this key.
    /// </summary>
    [Configurable("rackPanelActiveTab", IsHidden = true)]
    int _rackPanelActiveTab { set { SongPanelActiveTab = value; } }

    /// <summary>
    /// Holds the value from both the "songPanelActiveTab" key and the hidden "rackPanelActiveTab"
    /// key. Whichever is assigned last wins.
    /// </summary>
    [Configurable("songPanelActiveTab")]
    public int SongPanelActiveTab { get; set; }

    [Configurable("racksPanelActiveTab")]
    public int RacksPanelActiveTab { get; set; }

    [Configurable("racksPanelSize")]
    public double RacksPanelSize { get; set; }

    [Configurable("racksPanelZoomed")]
    public bool RacksPanelZoomed { get; set; }

    [Configurable("sidePanelActiveTab")]
    public SidePanelTab SidePanelActiveTab { get; set; }

    [Configurable("stateBehaviorPanelSize")]
    public double StateBehaviorPanelSize { get; set; }

    [Configurable("stateBehaviorPanelVisible")]
    public bool StateBehaviorPanelVisible { get; set; }

    [Configurable("songStatesPanelSize")]
    public double SongStatesPanelSize { get; set; }

    [Configurable("songStatesPanelVisible")]
    public bool SongStatesPanelVisible { get; set; }


    [Configurable("keyboardVisible")]
    public bool KeyboardVisible { get; set; }

    /// <summary>
    /// The key "keyboardSize" differs from the property name KeyboardNormalSize, so renaming either
    /// one changes which stored value maps here.
    /// </summary>
    [Configurable("keyboardSize")]
    public double KeyboardNormalSize { get; set; }

    [Configurable("keyboardCompactSize")]
    public double KeyboardCompactSize { get; set; }

    [Configurable("keyboardCompactMode")]
    public bool KeyboardCompactMode { get; set; }


    [Configurable("timelineVisible")]
    public bool TimelineVisible { get; set; }

    [Configurable("timelineSize")]
    public double TimelineSize { get; set; }

    [Configurable("toolbarVisible")]
    public bool ToolbarVisible { get; set; }

    [Configurable("tickerBarSongStates")]
    public bool TickerBarSongStates { get; set; }

    [Configurable("controllerBarVisible")]
    public bool ControllerBarVisible { get; set; }

    [Configurable("tickerBarVisible")]
    public bool TickerBarVisible { get; set; }

    [Configurable("metronomeVisible")]
    public bool MetronomeVisible { get; set; }

    [Configurable("showHiddenShowNotes")]
    public bool ShowHiddenShowNotes { get; set; }

    [Configurable("controllerBarSize")]
    public double ControllerBarSize { get; set; }

    [Configurable("setListGridVisible")]
    public bool SetListGridVisible { get; set; }

    /// <summary>
    /// Not set by the constructor, so it is false until LoadFrom or a configured value assigns it.
    /// </summary>
    [Configurable("setListGridPinned")]
    public bool SetListGridPinned { get; set; }

    /// <summary>
    /// Holds a whole layout-settings object, taken from
    /// ItemBrowserPanel.ListLayoutSettings.Defaults in both default sets.
    /// </summary>
    [Configurable("setListGridLayoutSettings")]
    public ItemBrowserPanel.ListLayoutSettings SetListGridLayoutSettings { get; set; }
}

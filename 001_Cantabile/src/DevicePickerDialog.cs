/*
 * Dialog that lists browser entries (songs and titled settings) for multi-selection. It has a
 * select-all button and two checkboxes whose states outlive the dialog through static fields. The
 * constructor builds the layout, fills the list through OnApplyFilters and then selects
 * everything. After OK, callers read the chosen entries from GetSelectedItems and the second
 * checkbox from GetIncludeChecked.
 */
using GuiKit;
using GuiKit.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class DevicePickerDialog : Dialog
{
    public DevicePickerDialog(SetListModel browser)
    {
        Title = Localizer.Localize(Strings.AddBrowserItemDialog_WindowTitle);
        _browser = browser;

        // Layout
        OKCancelButtons buttons;
        Content = new LinearLayout(Orientation.Vertical)
        {
            Spacing = 2,
            Padding = new EdgeInsets(10),
            InitSubViews = new View[]
            {
                _actionList = new ListView<ColoredItemBase>()
                {
                    MinWidth = 400,
                    MinHeight = 300,
                    ShowColumnHeaders = false,
                    MultiSelect = true,
                    LoadColumns = new ListViewColumn[]
                    {
                        new ListViewColumn(Localizer.Localize(Strings.AddBrowserItemDialog_NameColumnTitle), 400, 0, Gravity.Left),
                    },
                    FormatItem = (item, index) =>
                    {
                        // SongEntry is tried first, then TitledSetting. An item of any other type
                        // shows as empty text.
                        var song = item as SongEntry;
                        if (song!=null)
                        {
                            return string.Format(Strings.General_BrowserPluginColumnLayout,
                                ProgramNumberConverter.FormatProgramNumber(song.GetBankedProgramNumber()),
                                song.GetSongName());
                        }

                        var setting = item as TitledSetting;
                        if (setting!=null)
                        {
                            return string.Format(Strings.General_BrowserMidiEndPointName, setting.Title);
                        }
                        return string.Empty;
                    }
                },

                _showPlugins=new CheckBox (Localizer.Localize(Strings.AddBrowserItemDialog_ShowPluginsLabel)) { Checked = show_plugins, Click = OnApplyFilters },
                _showNotConnectedEndPoints=new CheckBox(Localizer.Localize(Strings.AddBrowserItemDialog_ShowAcknowledgedMidiDevicesLabel)) { Checked = show_not_connected_end_points },
                buttons = new OKCancelButtons(Orientation.Horizontal) { MarginTop = 9 },
            }
        };

        // Inserted at index 0 so Select All sits ahead of the buttons OKCancelButtons already
        // holds.
        buttons.SubViews.Insert(0, new Button(Localizer.Localize(Strings.AddBrowserItemDialog_SelectAllButtonLabel)){Click=OnSelectAll});

        // Load data
        OnApplyFilters();
        // Everything starts selected, so pressing OK straight away returns every listed entry.
        _actionList.SelectAll();
        _actionList.TakeFocus();
    }

    SetListModel _browser;
    ListView<ColoredItemBase> _actionList;
    CheckBox _showPlugins;
    CheckBox _showNotConnectedEndPoints;

    /// <summary>
    /// Static, so the next dialog opened in the same process starts with the states saved by the
    /// last OK. Only the first checkbox re-runs the filter when clicked.
    /// </summary>
    static bool show_plugins = true;
    static bool show_not_connected_end_points = true;

    void OnApplyFilters()
    {
        // The list is cleared first so that repeated toggling doesn't add the entries twice.
        _actionList.Items.Clear();

        // When checked, songs whose song file is already in the current set list's playlist are
        // left out, while titled settings are always kept. Example: a playlist holding "a.song"
        // hides the browser entry for "a.song". The cast requires every entry that isn't a
        // TitledSetting to be a SongEntry.
        if (_showPlugins.Checked)
        {
            var songFiles = new HashSet<string>(HostController.GetInstance().GetCurrentSetList().GetPlaylistItems().Select(x => x.GetSongFile()));
            _actionList.Items.AddRange(_browser.GetSongs().Where(x => (x is TitledSetting) || !songFiles.Contains(((SongEntry)x).GetSongFile())));
        }
        else
        {
            _actionList.Items.AddRange(_browser.GetSongs());
        }
    }

    public override void OnOK()
    {
        // Saved only on OK, so cancelling keeps the states from earlier dialogs.
        show_plugins = _showPlugins.Checked;
        show_not_connected_end_points = _showNotConnectedEndPoints.Checked;

        base.OnOK();
    }

    public IEnumerable<ColoredItemBase> GetSelectedItems()
    {
        return _actionList.SelectedItems;
    }

    public bool GetIncludeChecked()
    {
        return _showNotConnectedEndPoints.Checked;
    }

    void OnSelectAll()
    {
        _actionList.SelectAll();
        _actionList.TakeFocus();
    }
}

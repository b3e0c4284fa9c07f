/*
 * Edits a deep copy of the rack's media file list, so the rack only changes when ApplyChanges
 * passes validation and calls SetFiles. The list view holds the working items. Buttons, keys and
 * double-click all add, edit, remove or reorder through its items and selection. Window placement
 * and column widths are read from the shell settings when the dialog is built and written back
 * when it disappears. ApplyChanges rejects the list if two items share a track name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

internal sealed class MediaPlaylistDialog : Dialog
{
    private ListView<SongSettings> _listView;
    private MediaPlayerRack _rack;

    public MediaPlaylistDialog(MediaPlayerRack rack)
    {
        _rack = rack;

        // The deep copy means edits and label changes touch only the dialog's items, and each
        // label is set to the track name before display.
        List<SongSettings> items = Serializer.DeepCopy<List<SongSettings>>(rack.GetFiles());
        items.ForEach(item => item.label = item.GetTrackName());

        Title = Localizer.Localize(StringTable2.cca(-1952096301));
        Resizeable = true;

        var layout = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize(StringTable2.cca(-1952096258))),
                _listView = new ListView<SongSettings>
                {
                    Width = -1,
                    Height = -1,
                    MinHeight = 200,
                    ShowColumnHeaders = true,
                    MultiSelect = true,
                    LoadColumns = new ListViewColumn[]
                    {
                        new ListViewColumn(Localizer.Localize(StringTable2.cca(-1952057801)), 200, 0, Gravity.Left),
                        new ListViewColumn(Localizer.Localize(StringTable2.cca(-1952079213)), 280, 1, Gravity.Left),
                    },
                    FormatItem = (item, column) =>
                    {
                        switch (column)
                        {
                            case 0:
                                return item.GetTrackName();
                            case 1:
                                // Column 1 drops the directory, so only the file name shows.
                                return System.IO.Path.GetFileName(item.GetFilePath());
                            default:
                                return string.Empty;
                        }
                    },
                    LoadItems = items,
                    KeyDown = key =>
                    {
                        // The modifiers must equal Control exactly for key codes 38 and 40 to move
                        // the selection by -1 and +1, and keys that were acted on return false
                        // while all others return true.
                        if (Keyboard.CurrentModifiers == KeyModifier.Control)
                        {
                            switch (key)
                            {
                                case 38:
                                    MoveSelected(-1);
                                    return false;
                                case 40:
                                    MoveSelected(1);
                                    return false;
                            }
                        }
                        // Key 46 removes the selection only when no modifier is held.
                        if (key == 46 && Keyboard.CurrentModifiers == KeyModifier.None)
                        {
                            RemoveSelected();
                            return false;
                        }
                        return true;
                    },
                    DoubleClick = EditSelected,
                    SelectedIndex = rack.GetSelectedIndex(),
                },
                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 8,
                    Width = -1,
                    Height = -2,
                    Gravity = Gravity.Right,
                    InitSubViews = new View[]
                    {
                        new Button(Localizer.Localize(StringTable2.cca(-1952098294))) { Click = AddFiles },
                        new Button(Localizer.Localize(StringTable2.cca(-1952098248))) { Click = EditSelected },
                        new Button(Localizer.Localize(StringTable2.cca(-1952100591))) { Click = RemoveSelected },
                        new Button(Localizer.Localize(StringTable2.cca(-1952096280))) { SpecialButton = SpecialButton.MoveUp, Click = () => MoveSelected(-1) },
                        new Button(Localizer.Localize(StringTable2.cca(-1952096359))) { SpecialButton = SpecialButton.MoveDown, Click = () => MoveSelected(1) },
                        new Button(Localizer.Localize(StringTable2.cca(-1952100490))) { IsDefault = true },
                        new Button(Localizer.Localize(StringTable2.cca(-1952100503))) { IsCancel = true },
                    },
                },
            },
        };

        Content = layout;

        // Scrolls the rack's selected item into view, then applies the stored placement and column
        // widths.
        _listView.EnsureVisible(_listView.SelectedIndex);
        Placement = AppHost.Shell.MediaPlayerDialogPlacement;
        _listView.ColumnWidths = AppHost.Shell.MediaPlayerColumnLayout;
    }

    private void AddFiles()
    {
        var dialog = new FileDialog
        {
            Directory = HostController.GetInstance().MediaFilesFolder,
            LoadFileTypes = new string[]
            {
                Localizer.Localize(StringTable2.cca(-1952098068)),
                string.Join(StringTable2.cca(-1952098150), MediaPlayerRack.AllMediaExtensions.Select(ext => StringTable2.cca(-1952101681) + ext)),
                Localizer.Localize(StringTable2.cca(-1952098158)),
                string.Join(StringTable2.cca(-1952098150), MediaPlayerRack.AudioFileExtensions.Select(ext => StringTable2.cca(-1952101681) + ext)),
                Localizer.Localize(StringTable2.cca(-1952098116)),
                string.Join(StringTable2.cca(-1952098150), MediaPlayerRack.MidiFileExtensions.Select(ext => StringTable2.cca(-1952101681) + ext)),
                Localizer.Localize(StringTable2.cca(-1952098129)),
                StringTable2.cca(-1952097953),
            },
            MultiSelect = true,
        };

        if (!dialog.PromptOpen())
            return;

        // Records where the appended files begin so that only the new items get selected, e.g. 5
        // existing items plus 3 returned by EnumerateFiles selects indices 5 to 7.
        int firstNew = _listView.Items.Count;
        _listView.Items.AddRange(MediaPlayerRack.EnumerateFiles(_rack, _listView.Items, dialog.FileNames));
        int count = _listView.Items.Count;
        _listView.SelectedIndices = Enumerable.Range(firstNew, count - firstNew).ToArray();
        _listView.EnsureVisible(_listView.Items.Count - 1);
    }

    private void EditSelected()
    {
        // Works on SelectedIndex only, and with no selection (-1) it does nothing; the row is
        // redrawn only if the settings dialog is confirmed.
        int index = _listView.SelectedIndex;
        if (index < 0)
            return;

        SongSettings item = _listView.Items[index];
        var dialog = new RecorderSettingsDialog(_rack, item);
        if (dialog.DoModal())
            _listView.UpdateAtIndex(index);
    }

    private void RemoveSelected()
    {
        int[] selected = _listView.SelectedIndices;
        // With indices in ascending order, removing from the last one keeps the remaining indices
        // valid; e.g. for 2 and 5, deleting 2 first would shift the item at 5 down to 4.
        for (int i = selected.Length - 1; i >= 0; i--)
        {
            _listView.Items.RemoveAt(selected[i]);
        }
        // Selects the position where the first removed item was.
        if (selected.Length != 0)
            _listView.SelectedIndex = selected[0];
    }

    private void MoveSelected(int delta)
    {
        // All selected indices are passed together, so a multi-row selection shifts as one block
        // by delta.
        _listView.Items.MoveBy(_listView.SelectedIndices, delta);
    }

    protected override void OnWillDisappear()
    {
        // Stores the layout so the next dialog opens with the same placement and column widths.
        AppHost.Shell.MediaPlayerDialogPlacement = Placement;
        AppHost.Shell.MediaPlayerColumnLayout = _listView.ColumnWidths;
        base.OnWillDisappear();
    }

    public override void ApplyChanges()
    {
        // Groups the items by track name and takes the first group with more than one member, e.g.
        // two files both named Intro fail validation, with that name in the message.
        var duplicate = _listView.Items
            .GroupBy(item => item.GetTrackName())
            .Where(group => group.Count() > 1)
            .FirstOrDefault();

        if (duplicate != null)
            throw new ValidationError(string.Format(Localizer.Localize(StringTable2.cca(-1952096376)), duplicate.Key), null);

        // This is reached only when no names clash, and the rack receives a fresh list of the
        // edited copies.
        _rack.SetFiles(_listView.Items.ToList());
    }
}

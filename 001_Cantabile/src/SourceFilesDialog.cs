/*
 * Single-instance dialog listing files from a songs folder so the user can add them to the current
 * set list or run related set-list commands. OpenInstance creates or reuses the static instance
 * and restores its saved placement, and OnClose stores the placement and clears the instance.
 * LoadFiles rebuilds the list from the chosen folder, hiding files already in the set list unless
 * the show-all box is checked, and RefreshInstance lets outside code ask for a reload. The
 * suppressRefresh flag stops the dialog from reloading while its own actions change the set list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

public sealed class SourceFilesDialog : Dialog
{
    /// <summary>
    /// Set while this dialog itself runs a set-list change, so a refresh triggered by that change
    /// does not rebuild the list mid-operation.
    /// </summary>
    private bool suppressRefresh;

    private string folder;

    private Label folderLabel;

    private Button addButton;

    private Button targetCommandButton;

    private MultiSelectListBox<string> fileList;

    private CheckBox showAllCheckBox;

    /// <summary>
    /// Window placement kept across instances so a reopened dialog appears where the last one
    /// closed.
    /// </summary>
    public static string savedPlacement;

    public static SourceFilesDialog instance;

    public SourceFilesDialog()
    {
        HasCloseButton = true;
        // Starts at the host's songs folder; the folder menu can reset to it or pick another.
        folder = HostController.GetInstance().GetSongsFolder();
        EscapeKeyCloses = true;
        Title = Localizer.Localize(StringTable2.cca(-1952116780));
        Resizeable = true;

        folderLabel = new Label(string.Format(StringTable2.cca(-1952099202), new object[0]));
        folderLabel.Width = -1.0;

        fileList = new MultiSelectListBox<string>();
        fileList.Width = -1.0;
        fileList.Height = -1.0;
        fileList.MinHeight = 220.0;
        // Rows show file names without folder or extension, while items keep full paths for adding
        // and for set-list comparison.
        fileList.FormatItem = a => Path.GetFileNameWithoutExtension(a);
        // Double-clicking a row adds the selection just like the Add button.
        fileList.DoubleClick = new Action(AddSelected);
        fileList.SelectionChanged = new Action(UpdateAddButton);

        showAllCheckBox = new CheckBox(StringTable2.cca(-1952183324));
        showAllCheckBox.Click = new Action(OnShowAllClicked);

        LinearLayout listColumn = new LinearLayout(Orientation.OrientationVertical);
        listColumn.Spacing = 5.0;
        listColumn.InitSubViews = new View[] { fileList, showAllCheckBox };

        addButton = new Button(Localizer.Localize(StringTable2.cca(-1952100580)));
        addButton.Width = -1.0;
        addButton.Click = new Action(AddSelected);
        addButton.IsDefault = true;

        Button firstCommandButton = new Button(Localizer.Localize(StringTable2.cca(-1952183422)))
        {
            Click = new Action(ExecuteFirstShellCommand)
        };

        Button secondCommandButton = new Button(Localizer.Localize(StringTable2.cca(-1952090282)));
        secondCommandButton.Width = -1.0;
        secondCommandButton.Click = new Action(ExecuteSecondShellCommand);

        targetCommandButton = new Button(Localizer.Localize(StringTable2.cca(-1952129834)));
        targetCommandButton.Width = -1.0;
        targetCommandButton.MarginTop = 10.0;
        targetCommandButton.Click = new Action(ExecuteTargetCommand);

        Button otherCommandButton = new Button(Localizer.Localize(StringTable2.cca(-1952097528)));
        otherCommandButton.Width = -1.0;
        otherCommandButton.MarginTop = 10.0;
        otherCommandButton.Click = new Action(ExecuteOtherTargetCommand);

        Button folderButton = new Button(Localizer.Localize(StringTable2.cca(-1952183378)));
        folderButton.Width = -1.0;
        folderButton.HasDropArrow = true;
        Menu menu = new Menu(null);
        menu.InitItems = new MenuItem[]
        {
            new MenuItem(Localizer.Localize(StringTable2.cca(-1952184228)), null)
            {
                Clicked = new Action<MenuItem>(OnResetFolderClicked)
            },
            new MenuItem(Localizer.Localize(StringTable2.cca(-1952184251)), null)
            {
                Clicked = new Action<MenuItem>(OnChooseFolderClicked)
            }
        };
        folderButton.PopupMenu = menu;

        LinearLayout buttonColumn = new LinearLayout(Orientation.OrientationVertical);
        buttonColumn.Width = -2.0;
        buttonColumn.Spacing = 5.0;
        buttonColumn.InitSubViews = new View[]
        {
            addButton,
            firstCommandButton,
            secondCommandButton,
            targetCommandButton,
            otherCommandButton,
            folderButton
        };

        LinearLayout row = new LinearLayout(Orientation.OrientationHorizontal);
        row.Spacing = 5.0;
        row.InitSubViews = new View[] { listColumn, buttonColumn };

        LinearLayout linearLayout = new LinearLayout(Orientation.OrientationVertical);
        linearLayout.MinWidth = 480.0;
        linearLayout.Padding = new EdgeInsets(10.0);
        linearLayout.Spacing = 5.0;
        linearLayout.InitSubViews = new View[] { folderLabel, row };
        Content = linearLayout;

        // Loading comes after the layout is built because LoadFiles writes the label and reads the
        // show-all checkbox.
        LoadFiles();
        UpdateTargetCommandButton();
        UpdateAddButton();
    }

    public override void OnClose()
    {
        // Clearing the instance makes the next OpenInstance build a fresh dialog.
        instance = null;
        savedPlacement = Placement;
        base.OnClose();
    }

    private void LoadFiles()
    {
        // The label and the cleared list update first, so a folder that cannot be enumerated
        // leaves an empty list under the new path.
        folderLabel.Text = string.Format(StringTable2.cca(-1952184206), folder);
        fileList.Items.Clear();
        IEnumerable<string> enumerable = null;
        try
        {
            enumerable = Directory.EnumerateFiles(folder, StringTable2.cca(-1952089633));
        }
        catch
        {
            return;
        }
        // Sorted by file name without extension, matching what the rows display.
        enumerable = Enumerable.OrderBy<string, string>(enumerable, a => Path.GetFileNameWithoutExtension(a));
        if (!showAllCheckBox.Checked)
        {
            SetListModel setList = HostController.GetInstance().GetCurrentSetList();
            if (setList != null)
            {
                // Exclusion compares full paths exactly, with the default case-sensitive string
                // comparer, against each song entry's file.
                HashSet<string> excluded = new HashSet<string>();
                excluded.UnionWith(Enumerable.Select<SongEntry, string>(Enumerable.OfType<SongEntry>(setList.GetSongs()), a => a.GetSongFile()));
                enumerable = Enumerable.Where<string>(enumerable, a => !excluded.Contains(a));
            }
        }
        fileList.LoadItems = enumerable;
        UpdateAddButton();
    }

    private void Refresh()
    {
        // Reloading applies only while set-list songs are hidden; with show-all checked the list
        // does not depend on the set list. The target command button is rechecked either way.
        if (!suppressRefresh && !showAllCheckBox.Checked)
        {
            LoadFiles();
        }
        UpdateTargetCommandButton();
    }

    private void AddSelected()
    {
        // Reloading is suppressed during the add because the added rows are removed directly below
        // instead.
        suppressRefresh = true;
        AppHost.Shell.GetSidePanel().GetSetListPanel().GetCommands().AddSongFiles(fileList.SelectedItems);
        suppressRefresh = false;
        if (!showAllCheckBox.Checked)
        {
            fileList.StartUpdate();
            int num = -1;
            // Indices are removed highest first so each removal leaves lower indices valid; the
            // last removed, the lowest, becomes the new selection. Example: selected 2 and 5
            // removes 5, then 2, and selects index 2, now the row that followed the old one. With
            // nothing selected the index stays -1.
            IEnumerable<int> enumerable = Enumerable.OrderByDescending<int, int>(fileList.SelectedIndices, a => a);
            foreach (int index in enumerable)
            {
                fileList.Items.RemoveAt(index);
                num = index;
            }
            fileList.SelectedIndex = num;
            fileList.EndUpdate();
            UpdateAddButton();
        }
    }

    private void ExecuteFirstShellCommand()
    {
        // Refresh is suppressed while this command runs, as during AddSelected.
        suppressRefresh = true;
        AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952082396), null);
        suppressRefresh = false;
    }

    private void ExecuteSecondShellCommand()
    {
        AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952082234), null);
    }

    private void ExecuteTargetCommand()
    {
        ICommandTarget commandTarget = AppHost.Shell.GetSidePanel().GetSetListPanel().GetCommandTarget(StringTable2.cca(-1952088283));
        // Runs only when the set-list panel reports the command as enabled.
        if (commandTarget.GetCommandState(StringTable2.cca(-1952088283)) == CommandState.Enabled)
        {
            commandTarget.ExecuteCommand(StringTable2.cca(-1952088283), null);
        }
    }

    private void ExecuteOtherTargetCommand()
    {
        ICommandTarget commandTarget = AppHost.Shell.GetSidePanel().GetSetListPanel().GetCommandTarget(StringTable2.cca(-1952082332));
        commandTarget.ExecuteCommand(StringTable2.cca(-1952082332), null);
    }

    private void ResetFolder()
    {
        folder = HostController.GetInstance().GetSongsFolder();
        LoadFiles();
    }

    private void ChooseFolder()
    {
        FolderDialog folderDialog = new FolderDialog();
        folderDialog.Title = Localizer.Localize(StringTable2.cca(-1952184289));
        folderDialog.Folder = folder;
        // Cancelling leaves both folder and list unchanged.
        if (!folderDialog.Prompt())
        {
            return;
        }
        folder = folderDialog.Folder;
        LoadFiles();
    }

    private void UpdateAddButton()
    {
        addButton.Enabled = (fileList.SelectedCount > 0);
    }

    private void UpdateTargetCommandButton()
    {
        ICommandTarget commandTarget = AppHost.Shell.GetSidePanel().GetSetListPanel().GetCommandTarget(StringTable2.cca(-1952088283));
        // Mirrors the command's enabled state; it is rechecked at construction and on each
        // Refresh.
        targetCommandButton.Enabled = (commandTarget.GetCommandState(StringTable2.cca(-1952088283)) == CommandState.Enabled);
    }

    public static void OpenInstance()
    {
        if (instance == null)
        {
            // A new dialog takes the placement saved when the previous one closed; an existing one
            // is reused and brought to the front.
            instance = new SourceFilesDialog();
            instance.Placement = savedPlacement;
        }
        instance.Owner = AppHost.Shell;
        instance.Show();
        instance.Activate();
    }

    public static void RefreshInstance()
    {
        if (instance != null)
        {
            instance.Refresh();
        }
    }

    private void OnShowAllClicked()
    {
        LoadFiles();
    }

    private void OnResetFolderClicked(MenuItem a)
    {
        ResetFolder();
    }

    private void OnChooseFolderClicked(MenuItem a)
    {
        ChooseFolder();
    }
}

/*
 * Builds text-insert menus whose entries put a name into a text control supplied by a delegate.
 * Each factory wraps the delegate in a new EditorMenus and fills its initial items from Build. It
 * then either leaves them as they are, puts a dialog-driven entry and a separator in front, or
 * appends a submenu. The dialog entries save the target's selection before the modal dialog opens
 * and restore it afterwards. They then replace that selection with the chosen path and give focus
 * back to the control. Each factory returns the helper as a Menu for its caller to attach.
 */
using System;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

/// <summary>
/// Helper methods for building the text insert menus
/// </summary>
public sealed class EditorMenus : TextInsertMenu
{
    /// <summary>
    /// The base keeps the delegate. The click handlers below call GetTextTarget at click time
    /// instead of holding one control, so they act on whatever control the delegate returns when
    /// the item is used.
    /// </summary>
    public EditorMenus(Func<TextBase> getTarget)
        : base(getTarget)
    {
    }

    /// <summary>
    /// A null title leaves whatever title the base set, while any other value, including an empty
    /// string, replaces it.
    /// </summary>
    public static Menu CreateMenu(Func<TextBase> getTarget, string title)
    {
        var helper = new EditorMenus(getTarget);
        // Build is called for every menu, so each menu gets its own item objects and changing one
        // menu's Items cannot affect another.
        helper.InitItems = Build();
        if (title != null)
            helper.Title = title;
        return helper;
    }

    /// <summary>
    /// When quoteImages is true, a path containing a space is wrapped in double quotes. For
    /// example, C:\My Pics\a.png becomes "C:\My Pics\a.png", while C:\Pics\a.png is inserted
    /// unchanged.
    /// </summary>
    public static Menu CreateFileMenu(bool quoteImages, Func<TextBase> getTarget)
    {
        var helper = new EditorMenus(getTarget);
        helper.InitItems = Build();

        helper.Items.Insert(0, new MenuItem(Localizer.Localize("Insert image"), null)
        {
            Clicked = x =>
            {
                // Save selection
                var sel = helper.GetTextTarget().Selection;

                // Show dialog
                var fd = new FileDialog();
                // If the dialog is cancelled, nothing is inserted and the target's text is left
                // alone. The selection saved just above is only put back on the accept path.
                if (fd.PromptOpen())
                {
                    // Quote file name
                    string filename = fd.FileName;
                    // Only the space character triggers quoting. The test reads fd.FileName, while
                    // the quoted result goes into the local copy that is inserted.
                    if (quoteImages && fd.FileName.Contains(' '))
                        filename = string.Format("\"{0}\"", filename);

                    // Insert file
                    helper.GetTextTarget().Selection = sel;
                    // Restoring the saved selection first makes the path land where the user was
                    // when the item was clicked, even if showing the dialog moved the selection.
                    helper.GetTextTarget().ReplaceSelection(filename);
                    // Focus goes back to the text control after the modal dialog, so the user can
                    // keep typing straight away.
                    helper.GetTextTarget().TakeFocus();
                }
            }
        });
        // The entry at index 0 and this separator at index 1 both sit ahead of whatever Items
        // already held.
        helper.Items.Insert(1, new MenuSeparator());

        return helper;
    }

    /// <summary>
    /// Works like CreateFileMenu but uses a folder dialog. The chosen folder is inserted as
    /// returned, with no quoting step.
    /// </summary>
    public static Menu CreateFolderMenu(Func<TextField> getTarget)
    {
        var helper = new EditorMenus(getTarget);
        helper.InitItems = Build();

        helper.Items.Insert(0, new MenuItem(Localizer.Localize("Insert image"), null)
        {
            Clicked = x =>
            {
                // Save selection
                var sel = helper.GetTextTarget().Selection;

                // Show dialog
                var fd = new FolderDialog();
                // A cancelled folder prompt leaves the text untouched, in the same way as the file
                // entry.
                if (fd.Prompt())
                {
                    // Insert folder
                    helper.GetTextTarget().Selection = sel;
                    // The selection is restored before the replace, so the folder path overwrites
                    // the range selected when the entry was clicked.
                    helper.GetTextTarget().ReplaceSelection(fd.Folder);
                    helper.GetTextTarget().TakeFocus();
                }
            }
        });
        helper.Items.Insert(1, new MenuSeparator());

        return helper;
    }

    /// <summary>
    /// No dialog entry is added here. Instead, a submenu of time entries is appended, and each
    /// entry passes a localized label next to its name.
    /// </summary>
    public static Menu CreateMenuBar(Func<TextField> getTarget)
    {
        var helper = new EditorMenus(getTarget);
        helper.InitItems = Build();
        // Add appends to the end, so this submenu follows every submenu that Build supplies.
        helper.Items.Add(new Menu(Localizer.Localize("Standard Variables")){InitItems=new MenuBase[]
        {
            new MenuEntry("CurrentTime", Localizer.Localize("Current Time")),
            new MenuEntry("CurrentTimeHours12", Localizer.Localize("Current Time Hours 12")),
            new MenuEntry("CurrentTimeHours24", Localizer.Localize("Current Time Hours 24")),
            new MenuEntry("CurrentTimeMinutes", Localizer.Localize("Current Time Minutes")),
            new MenuEntry("CurrentTimeSeconds", Localizer.Localize("Current Time Seconds")),
        }});
        return helper;
    }

    /// <summary>
    /// Returns a new array on every call, holding seven submenus whose order here is the order
    /// shown. MenuEntry is built three ways: with a name only, with a name and a bool, or with a
    /// name and a localized label. The names are passed exactly as written.
    /// </summary>
    static MenuBase[] Build()
    {
        // Separators only split each submenu into visual groups. Entries under Current Show mix
        // bare names with names already written in $(...) form, and each is handed to MenuEntry as
        // it stands.
        return new MenuBase[]
        {
            new Menu(Localizer.Localize("Folder Variables")) { InitItems = new MenuBase[]
            {
                new MenuEntry("ProgramFiles"),
                new MenuEntry("ProgramFilesX86"),
                new MenuEntry("UserProfile"),
                new MenuSeparator(),
                new MenuEntry("AppDataRoaming"),
                new MenuEntry("AppDataLocal"),
                new MenuEntry("AppDataRoaming"),
                new MenuSeparator(),
                new MenuEntry("AppDataLocalLow"),
                new MenuEntry("CommonAppData"),
                new MenuEntry("ProgramData"),
                new MenuSeparator(),
                new MenuEntry("Desktop"),
                new MenuEntry("CommonDesktop"),
                new MenuEntry("Documents"),
            },
            },

            new Menu(Localizer.Localize("Library")) { InitItems = new MenuBase[]
            {
                new MenuEntry("ApplicationFolder"),
                new MenuEntry("FactoryFolder"),
                new MenuEntry("ShowFolder"),
                new MenuEntry("ModelsFolder"),
                new MenuEntry("SettingsFolder"),
                new MenuEntry("PerformancesFolder"),
                new MenuEntry("SetListsFolder"),
                new MenuEntry("CommonDocuments"),
            },
            },

            new Menu(Localizer.Localize("Current Show")) { InitItems = new MenuBase[]
            {
                new MenuEntry("CurrentShowFile"),
                new MenuEntry("CurrentShowFolder"),
                new MenuEntry("CurrentModelsFolder"),
                new MenuEntry("CurrentSettingsFolder"),
                new MenuEntry("CurrentPerformancesFolder"),
                new MenuEntry("CurrentSetListsFolder"),
                new MenuEntry("$(PerformanceName)"),
                new MenuEntry("$(SongName)"),
                new MenuEntry("$(ShowName)"),
            },
            },

            new Menu(Localizer.Localize("Actions")) { InitItems = new MenuBase[]
            {
                new MenuEntry("CantabileApp.Actions.NoOperationActionViewModel.xml"),
                new MenuEntry("CantabileApp.Actions.PerformanceActionViewModel.xml"),
                new MenuEntry("CantabileApp.Actions.MetronomeActionViewModel.xml"),
                new MenuEntry("CantabileApp.Actions.TapTempoActionViewModel.xml"),
                new MenuEntry("CantabileApp.Actions.SongActionViewModel.xml"),
                new MenuEntry("CantabileApp.Actions.TransportActionViewModel.xml"),
                new MenuEntry("CantabileApp.Actions.PlayMidiNoteActionViewModel.xml"),
                new MenuEntry("CantabileApp.Actions.PlayMidiProgramActionViewModel.xml"),
                new MenuEntry("CantabileApp.Actions.PerformanceEditorActionViewModel.xml"),
                new MenuEntry("CantabileApp.Actions.LatencyCorrectionActionViewModel.xml"),
                new MenuEntry("GuiKit.Buttons.ButtonViewModel.xml"),
                new MenuEntry("GuiKit.Buttons.ToggleButtonViewModel.xml"),
                new MenuEntry("GuiKit.Buttons.CheckBoxViewModel.xml"),
                new MenuEntry("GuiKit.Buttons.RadioButtonViewModel.xml"),
            },
            },

            new Menu(Localizer.Localize("Gui")) { InitItems = new MenuBase[]
            {
                new MenuEntry("CantabileApp.Gui.LinearLayoutViewModel.xml", true),
                new MenuEntry("CantabileApp.Gui.GridLayoutViewModel.xml", true),
                new MenuEntry("CantabileApp.Gui.AbsoluteLayoutViewModel.xml", true),
                new MenuSeparator(),
                new MenuEntry("CantabileApp.Gui.SongTimelineViewModel.xml", Localizer.Localize("Song Timeline")),
                new MenuEntry("GuiKit.Forms.GroupBoxViewModel.xml", Localizer.Localize("Group Box")),
                new MenuSeparator(),
                new MenuEntry("GuiKit.Text.StaticCheckBoxViewModel.xml", Localizer.Localize("Static Check Box")),
                new MenuEntry("GuiKit.Text.StaticColorViewModel.xml", Localizer.Localize("Static Check Box")),
                new MenuEntry("CantabileApp.Gui.StaticColorBarViewModel.xml", Localizer.Localize("Static Color Bar")),
                new MenuEntry("CantabileApp.Gui.StaticColorFieldViewModel.xml", Localizer.Localize("Static Color Bar")),
                new MenuEntry("GuiKit.Text.StaticColourViewModel.xml", Localizer.Localize("Static Colour")),
                new MenuEntry("CantabileApp.Gui.StaticDateTimeViewModel.xml", Localizer.Localize("Static Date Time")),
                new MenuEntry("CantabileApp.Gui.StaticDiskInfoViewModel.xml", Localizer.Localize("Static Disk Info")),
                new MenuEntry("GuiKit.Text.StaticImageViewModel.xml", Localizer.Localize("Static Disk Info")),
                new MenuSeparator(),
                new MenuEntry("CantabileApp.Gui.StaticNumericViewModel.xml", Localizer.Localize("Static Numeric")),
                new MenuEntry("CantabileApp.Gui.StaticOutputLevelsViewModel.xml", Localizer.Localize("Static Numeric")),
                new MenuEntry("GuiKit.Text.StaticSpacerViewModel.xml", Localizer.Localize("Static Spacer")),
                new MenuEntry("GuiKit.Text.StaticToggleButtonViewModel.xml", Localizer.Localize("Static Spacer")),
            },
            },

            new Menu(Localizer.Localize("Toggle and Navigate")) { InitItems = new MenuBase[]
            {
                new MenuEntry("CantabileApp.Gui.TabContainerViewModel.xml", true),
                new MenuEntry("CantabileApp.Gui.TabPageViewModel.xml", true),
                new MenuSeparator(),
                new MenuEntry("CantabileApp.Gui.SongGridViewModel.xml", Localizer.Localize("Song Grid")),
                new MenuEntry("CantabileApp.Gui.PerformanceListViewModel.xml", Localizer.Localize("Song Grid")),
                new MenuEntry("CantabileApp.Gui.NavigationGridDefinitionActionBinding.xml", Localizer.Localize("Navigation Grid")),
                new MenuEntry("CantabileApp.Gui.LabeledPictureViewModel.xml", Localizer.Localize("Navigation Grid")),
                new MenuEntry("CantabileApp.Gui.PictureGalleryViewModel.xml", Localizer.Localize("Picture Gallery")),
                new MenuEntry("CantabileApp.Gui.MarkerListViewModel.xml", Localizer.Localize("Marker List")),
                new MenuEntry("GuiKit.Buttons.ReorderableListBoxViewModel.xml", Localizer.Localize("Reorderable List Box")),
            },
            },

            new Menu(Localizer.Localize("MIDI Filter Items")) { InitItems = new MenuBase[]
            {
                new MenuEntry("CantabileApp.Configuration.Dialogs.MidiFilterItems.AllowEventsMidiFilterItemViewModel.xml"),
                new MenuSeparator(),
                new MenuEntry("CantabileApp.Configuration.Dialogs.MidiFilterItems.SuppressEventsMidiFilterItemViewModel.xml"),
                new MenuEntry("CantabileApp.Configuration.Dialogs.MidiFilterItems.TransposeMidiFilterItemViewModel.xml"),
                new MenuEntry("CantabileApp.Configuration.Dialogs.MidiFilterItems.SelectChannelMidiFilterItemViewModel.xml"),
            },
            },
        };
    }
}

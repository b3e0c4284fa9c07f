/*
 * Shows a toolbar row with a Learn menu button that starts learn commands through the shell's
 * command dispatcher. A plain click runs LearnBinding directly, while the popup path builds a list
 * of learn commands from the edition's feature flags and the type of the current document.
 * HasLearnFeatures decides both the button's label and whether the popup opens at all. The context
 * menu supplied through MenuProvider is built once and shared by every instance through a static
 * field.
 */
using System.Collections.Generic;
using GuiKit;
using GuiKit.Composited;

internal sealed class LearnMenuView : NavigableListRow
{
    MenuButton SettingsButton;
    static Menu ContextMenu;

    public LearnMenuView() : base(ViewKind.Toolbar)
    {
        ContentView = new RootLayout()
        {
            InitSubViews = new View[]
            {
                new LinearLayout(Orientation.Horizontal)
                {
                    Gravity = Gravity.VCenter | Gravity.Left,
                    MarginLeft = 27,
                    InitSubViews = new View[]
                    {
                        new IconSpacerView(true),
                    }
                },

                SettingsButton = new MenuButton(HasLearnFeatures() ? Localizer.Localize("Learn") : Localizer.Localize("Cantabile Lite - Click to activate"))
                {
                    ID = 6,
                    TrackPopup = OnTrackPopup,
                    Click = OnClick,
                    MenuProvider = GetContextMenu,
                    TooltipInfo = new TooltipInfo(Localizer.Localize("Learn"), Localizer.Localize("Learn bindings and assignments")),
                },
            }
        };
        SubViews.Add(ContentView);
    }

    /// <summary>
    /// True when any one of the three learn-related features is available; when none is, the button
    /// reads as the Lite activation prompt.
    /// </summary>
    static bool HasLearnFeatures()
    {
        return AppInfo.HasEdition(FeatureFlag.SongStates) || AppInfo.HasEdition(FeatureFlag.Bindings) || AppInfo.HasEdition(FeatureFlag.Shortcuts);
    }

    void OnClick()
    {
        AppHost.Shell.GetCommandDispatcher().ExecuteCommand("LearnBinding", null);
    }

    bool OnTrackPopup()
    {
        // Returns false without showing a popup when no learn feature is available.
        if (!HasLearnFeatures())
            return false;

        // The current document comes from the enclosing RackEditorView; the song-level entries
        // appear only when it is a SongProject.
        RackDocument document = SuperviewOfType<RackEditorView>().GetCurrentDocument();

        // LearnBinding is always listed once any learn feature exists; every other entry depends
        // on its own feature flag.
        var items = new List<PopupItem>()
        {
            new PopupItem() { CommandName = "LearnBinding", Title = Localizer.Localize("Learn Binding...") },
        };

        if (AppInfo.HasEdition(FeatureFlag.Bindings))
        {
            items.Add(new PopupItem() { CommandName = "LearnControllerBinding", Title = Localizer.Localize("Learn Controller Binding...") });
            items.Add(new PopupItem() { CommandName = "LearnMidiAssignment", Title = Localizer.Localize("Learn MIDI Assignment...") });
        }

        if (AppInfo.HasEdition(FeatureFlag.SongStates) && document is SongProject)
        {
            items.Add(new PopupItem() { CommandName = "LearnSongBinding", Title = Localizer.Localize("Learn Song Binding...") });
            items.Add(new PopupItem() { CommandName = "LearnStateBinding", Title = Localizer.Localize("Learn State Binding...") });
        }

        if (AppInfo.HasEdition(FeatureFlag.Shortcuts))
        {
            items.Add(new PopupItem() { CommandName = "LearnShortcut", Title = Localizer.Localize("Learn Keyboard Shortcut...") });
        }

        var popup = new PopupListSelector<PopupItem>();
        popup.SetItemText((x) => x.Title);
        // Each entry runs its command by name with a null argument when chosen.
        popup.SetItemAction((x) => AppHost.Shell.GetCommandDispatcher().ExecuteCommand(x.CommandName, null));
        popup.AddItems(items);
        popup.SetFilterText(Localizer.Localize("Choose what to learn"));
        popup.ShowPopup(SettingsButton, Gravity.HCenter);
        return true;
    }

    static Menu GetContextMenu()
    {
        // Created on first request and reused afterwards.
        if (ContextMenu == null)
        {
            ContextMenu = new Menu((string)null)
            {
                InitItems = new MenuBase[]
                {
                    new MenuItem(Localizer.Localize("Customize..."), "CustomizeLearnMenu"),
                },
            };
        }
        return ContextMenu;
    }

    /// <summary>
    /// Pairs a dispatcher command name with the text shown in the popup.
    /// </summary>
    private sealed class PopupItem
    {
        public string CommandName;
        public string Title;
    }
}

/// <summary>
/// A footer row with an add button. Clicking the button opens a modal text prompt that does not
/// allow empty input. If the user confirms, a new PlaylistItem with the entered text is passed to
/// Insert with index -1 on the MIDI assignment list of the document from the TreeListController
/// found by SuperviewOfType. The button's drop-down menu is built on first request and kept in a
/// static field, so every panel shares one menu object. ShowAddDialog is public and static and
/// returns null when the dialog is cancelled.
/// </summary>
internal sealed class ActionsPanel : NavigableListRow
{
    private MenuButton _addButton;
    private static GuiKit.Menu _addMenu;

    public ActionsPanel() : base(ViewKind.Footer)
    {
        ContentView = new RootLayout()
        {
            InitSubViews = new GuiKit.Composited.View[]
            {
                new GuiKit.Composited.LinearLayout(GuiKit.Orientation.Horizontal)
                {
                    Gravity = GuiKit.Gravity.Left | GuiKit.Gravity.CenterVertical,
                    MarginLeft = 27,
                    InitSubViews = new GuiKit.Composited.View[]
                    {
                        new IconSpacerView(true),
                    },
                },
                (_addButton = new MenuButton(Localizer.Localize(StringTable2.cca(-1952066949)))
                {
                    ID = 6,
                    Click = OnAddClicked,
                    MenuProvider = GetAddMenu,
                    TooltipInfo = new GuiKit.TooltipInfo(Localizer.Localize(StringTable2.cca(-1952066949)), Localizer.Localize(StringTable2.cca(-1952066965))),
                }),
            },
        };
        SubViews.Add(ContentView);
    }

    private void OnAddClicked()
    {
        PlaylistItem item = ShowAddDialog();
        // A null result means the prompt was cancelled, so nothing is inserted.
        if (item == null)
            return;

        ItemList items = SuperviewOfType<TreeListController>().GetDocument().GetMidiAssignments();
        items.Insert(-1, item);
    }

    public static PlaylistItem ShowAddDialog()
    {
        // The dialog's callback does nothing; the text is read with GetEnteredText only after
        // DoModal returns true.
        var dialog = new TextPromptDialog(Localizer.Localize(StringTable2.cca(-1952067061)), string.Empty, text => { });
        dialog.SetAllowEmpty(false);
        if (!dialog.DoModal())
            return null;

        return new PlaylistItem(dialog.GetEnteredText());
    }

    private static GuiKit.Menu GetAddMenu()
    {
        // Built only once, so later calls from any panel return the same cached menu.
        if (_addMenu == null)
        {
            _addMenu = new GuiKit.Menu((string)null)
            {
                InitItems = new GuiKit.MenuBase[]
                {
                    new GuiKit.MenuItem(Localizer.Localize(StringTable2.cca(-1952066987)), StringTable2.cca(-1952067000)),
                },
            };
        }
        return _addMenu;
    }
}

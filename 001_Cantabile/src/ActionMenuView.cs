/*
 * A list row holding a menu button that attaches a binding to the playlist item given by
 * SetTarget. Pressing the button opens a filterable popup of a "no layout" entry followed by the
 * document's routes. Picking a route adds a ParameterBinding for the item to the item's owner,
 * first asking for index values when the route has index levels. Picking the "no layout" entry
 * opens LearnBindingDialog instead. The drop-down menu is built once and shared by every instance.
 */
using GuiKit;
using GuiKit.Composited;
using System;
using System.Linq;

public sealed class ActionMenuView : NavigableListRow, IRetirableView
{
    private Button m_Layouts;
    private PlaylistItem m_Model;
    /// <summary>
    /// Built on the first GetLayoutMenu call and then reused by every ActionMenuView.
    /// </summary>
    private static GuiKit.Menu s_LayoutsMenu;

    public ActionMenuView() : base(ViewKind.Center)
    {
        base.ContentView = new RootLayout { 
            InitSubViews = new View[] { new LinearLayout(Orientation.Horizontal) { 
                Gravity = Gravity.Left | Gravity.Bottom, 
                MarginLeft = 4.0, 
                InitSubViews = new View[] { new IconSpacerView(true) }
            }, this.m_Layouts = new MenuButton(Localizer.Localize("RehearsalMarksSetLayout")) { 
                ID = 5,
                TrackPopup = new Func<bool>(this.SetLayout),
                MenuProvider = new Func<GuiKit.Menu>(GetLayoutMenu),
                TooltipInfo = new TooltipInfo(Localizer.Localize("RehearsalMarksSetLayout"), Localizer.Localize("RehearsalMarksSetLayoutTip"))
            } }
        };
        base.SubViews.Add(base.ContentView);
    }

    protected override void OnViewRetired()
    {
        // The row drops its item when retired, so SetTarget must be called again before the button
        // is used, because SetLayout and OnSelectLayout both dereference m_Model.
        this.m_Model = null;
        base.OnViewRetired();
    }

    public void SetTarget(PlaylistItem item)
    {
        this.m_Model = item;
    }

    private void HandleInsertNewSongClick()
    {
        LearnBindingDialog.Open(this.m_Model.GetOwner().GetDocument(), this.m_Model, null, null);
    }

    private bool SetLayout()
    {
        PopupListSelector<IBindingSource> helper = new PopupListSelector<IBindingSource>();
        // The null entry at the head of the list has no source object, so it is shown with the
        // localized "no layout" text.
        helper.SetItemText(x => (x != null) ? x.GetBindingDisplayName() : Localizer.Localize("RehearsalMarksNoLayout"));
        helper.SetItemAction(new Action<IBindingSource>(this.OnSelectLayout));
        // The list is one null entry followed by the document's routes that pass the filter,
        // sorted by display name.
        helper.AddItems(Enumerable.Repeat<IBindingSource>(null, 1).Concat(this.m_Model.GetOwner().GetDocument().EnumerateRoutes(true)
            .Where(x => x.__n7b1c92a38126d36a3ff79155())
            .OrderBy(x => x.GetBindingDisplayName())));
        helper.SetFilterText(Localizer.Localize("RehearsalMarksFilter"));
        helper.ShowPopup(this.m_Layouts, Gravity.Right);
        return true;
    }

    private static GuiKit.Menu GetLayoutMenu()
    {
        if (s_LayoutsMenu == null)
        {
            s_LayoutsMenu = new GuiKit.Menu(null) { 
                InitItems = new MenuBase[] { new MenuItem(Localizer.Localize("RehearsalMarksInsertNewSong"), "art/16x16/addRune.png") }
            };
        }
        return s_LayoutsMenu;
    }

    private void OnSelectLayout(IBindingSource layout)
    {
        // A null value is the "no layout" entry: it opens the dialog for the item and adds no
        // binding here.
        if (layout == null)
        {
            this.HandleInsertNewSongClick();
        }
        else if (layout.GetIndexLevelCount() == 0)
        {
            // A source with no index levels is bound by its stored name alone, and -1 is passed to
            // AddBinding with the new binding.
            ParameterBinding binding = new ParameterBinding();
            this.m_Model.GetOwner().AddBinding(this.m_Model, -1, binding);
            binding.SetSourceObject(layout.GetStoredName());
        }
        else
        {
            // For an indexed source the user picks the index values first; if the dialog is
            // cancelled, no binding is added.
            ComboSelectDialog dlg = new ComboSelectDialog(layout, null);
            if (dlg.DoModal())
            {
                ParameterBinding binding = new ParameterBinding();
                this.m_Model.GetOwner().AddBinding(this.m_Model, -1, binding);
                binding.SetSourceIndices(dlg.SelectedValues);
                binding.SetSourceObject(layout.GetStoredName());
            }
        }
    }
}

/*
 * A vertical panel whose first subview is a TabBar and whose second is the content of the selected
 * tab. A selection change removes every subview after the tab bar and inserts the new tab's
 * content. Ctrl+Tab handling runs in both the preview pass and the normal key pass, and it skips
 * hidden tabs and wraps around at either end.
 */
using GuiKit;
using GuiKit.Composited;
using System;
using System.Linq;

public class ChannelPanel : LinearLayout
{
    public ChannelPanel()
        : base(Orientation.Vertical)
    {
        SubViews.Add(_tabBar = new TabBar());
        Spacing = 1;
        Background = GuiTheme.FocusBorderColor;
        _tabBar.SelectionChanged = OnSelectionChanged;
    }

    TabBar _tabBar;

    protected override void OnSuperVisibilityChanged()
    {
        // Ensures a tab is selected whenever visibility changes, so a content view exists at index
        // 1 for TakeFocus.
        if (GetChannels().IndexOfSelected() < 0)
            GetChannels().SelectIndex(0);

        base.OnSuperVisibilityChanged();
    }

    void OnSelectionChanged(TabBar.Tab tab, bool takeFocus)
    {
        // Index 0 is always the tab bar. Everything after it is old tab content and is removed
        // before the new content is added.
        while (SubViews.Count > 1)
            SubViews[1].RemoveFromSuperview();

        SubViews.Add(tab.GetContent());

        if (takeFocus)
            tab.GetContent().TakeFocus();

        OnLayoutChanged();
    }

    // Ctrl+Tab / Ctrl+Shift+Tab cycles through the visible tabs
    bool HandleKey(Key key)
    {
        if (key.EventKind == KeyEventKind.KeyDown && key.KeyCode == 9 && Keyboard.IsKeyPressed(17))
        {
            int direction = Keyboard.IsKeyPressed(16) ? -1 : 1;

            var tabs = GetChannels().SubViews.OfType<TabBar.Tab>().ToList();
            var visibleTabs = tabs.Where(x => x.Visible).ToList();

            // If the selected tab is hidden, IndexOf returns -1. Moving forward then gives 0, the
            // first visible tab. Moving backward gives -2, which the next check wraps to the last
            // visible tab.
            int index = visibleTabs.IndexOf(GetChannels().GetSelected()) + direction;
            if (index < 0)
                index = visibleTabs.Count - 1;
            if (index >= visibleTabs.Count)
                index = 0;

            GetChannels().SelectTab(visibleTabs[index]);
            TakeFocus();
            return true;
        }

        return false;
    }

    protected override void OnKeyEvent(Key key)
    {
        HandleKey(key);
    }

    /// <summary>
    /// Handling the key here lets the panel switch tabs even when a child view has focus. Returning
    /// true stops further routing of the key.
    /// </summary>
    protected override bool OnPreviewKeyEvent(View source, Key key)
    {
        if (HandleKey(key))
            return true;

        return base.OnPreviewKeyEvent(source, key);
    }

    public TabBar GetChannels()
    {
        return _tabBar;
    }

    public override bool TakeFocus()
    {
        // Delegates to the current tab content, which requires a tab to be selected so that
        // SubViews[1] exists.
        return SubViews[1].TakeFocus();
    }

    public void SetViews(View[] views)
    {
        _tabBar.InitSubViews = views;
    }
}

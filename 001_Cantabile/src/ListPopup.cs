/*
 * A popup that shows a list from an IListProvider, with an optional header label above it. The
 * list sits in a horizontal row so a trailer view can be placed beside it, and a further view can
 * be added to the outer vertical layout. When tracking starts, the list takes focus and moves to
 * the stored selected index. Inside the list, key codes 37 and 39 end the popup's tracking.
 */
using GuiKit;
using GuiKit.Composited;

class ListPopup : Popup
{
    /// <summary>
    /// Index the list jumps to when tracking starts; -1 leaves the list's current item as it is.
    /// Starts at 0.
    /// </summary>
    int _selectedItem;
    LinearLayout _popupLayout;
    View _headerView;
    View _footerView;
    ListView _itemList;

    public ListPopup(string header, IListProvider provider)
    {
        ContentView = new LinearLayout(Orientation.Vertical)
        {
            Width = LayoutSize.Content,
            Height = LayoutSize.Content,
            Background = GuiTheme.ProgressTrackColor,
            SuppressLongTapEvents = true,

            InitSubViews = new View[]
            {
                new Label()
                {
                    // With a null header the label is hidden rather than left out of the layout.
                    Text=header ?? string.Empty,
                    Gone=header==null,
                    Font = GuiTheme.BoldFont,
                    Background = GuiTheme.HeaderColor,
                    Padding = new EdgeInsets(5),
                    Width = LayoutSize.Fill,
                    TextColor = GuiTheme.NodeColor,
                },

                _popupLayout = new LinearLayout(Orientation.Horizontal)
                {
                    Width = LayoutSize.Content,
                    Height = LayoutSize.Content,
                    Background = GuiTheme.ProgressTrackColor,

                    InitSubViews = new View[]
                    {
                        _itemList = new PopupListView()
                        {
                            Provider = provider,
                        }
                    }
                },
            }
        };

        ((VerticalListLayout)(_itemList.ListLayout)).ContentWidth = ((VerticalListLayout)(_itemList.ListLayout)).CalculateWidth();

        BackgroundView.BorderColor = GuiTheme.ProgressColor;
        BackgroundView.FillColor = GuiTheme.ProgressTrackColor;
    }

    public int GetSelectedIndex()
    {
        return _selectedItem;
    }

    public void SetSelectedIndex(int index)
    {
        _selectedItem = index;
    }

    public int GetCurrentItem()
    {
        return _itemList.CurrentItem;
    }

    /// <summary>
    /// Focus is taken before the current item is set, and both happen before the base activation.
    /// </summary>
    public override void OnTrackingActivate()
    {
        _itemList.TakeFocus();
        if (GetSelectedIndex() != -1)
        {
            _itemList.CurrentItem = GetSelectedIndex();
        }

        base.OnTrackingActivate();
    }

    public View GetHeaderView()
    {
        return _headerView;
    }

    /// <summary>
    /// Any previous view is detached first, so at most one such view is present, and null just
    /// removes it. The view goes into the outer vertical layout, not the row.
    /// </summary>
    public void SetHeaderView(View view)
    {
        if (_headerView != null)
        {
            _headerView.RemoveFromSuperview();
        }

        _headerView = view;

        if (_headerView != null)
        {
            ContentView.SubViews.Add(_headerView);
        }
    }

    public View GetTrailerView()
    {
        return _footerView;
    }

    /// <summary>
    /// Follows the same replacement rule as SetHeaderView, but adds the view to the row beside the
    /// list.
    /// </summary>
    public void SetTrailerView(View view)
    {
        if (_footerView != null)
        {
            _footerView.RemoveFromSuperview();
        }

        _footerView = view;

        if (_footerView != null)
        {
            _popupLayout.SubViews.Add(_footerView);
        }
    }

    /// <summary>
    /// A list sized to its content, capped at 450 in height and at least 280 wide.
    /// </summary>
    class PopupListView : ListView
    {
        public PopupListView()
        {
            Width = LayoutSize.Content;
            Height = LayoutSize.Content;
            MaxHeight = 450;
            MinWidth = 280;

            VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar;
            HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar;
            Background = GuiTheme.ProgressTrackColor;

            ContentView.ContentInsets = new EdgeInsets(3);
        }

        /// <summary>
        /// On key down with code 37 or 39 the containing popup ends tracking with 0 and the key is
        /// not passed on; every other key goes to the base handler.
        /// </summary>
        protected override void OnKeyEvent(Key theKey)
        {
            if (theKey.EventKind == KeyEventKind.KeyDown)
            {
                if (theKey.KeyCode == 37 || theKey.KeyCode == 39)
                {
                    ((PopupWindow)((ContainingWindow as Popup))).EndTrack(0);
                    return;
                }
            }
            base.OnKeyEvent(theKey);
        }
    }
}

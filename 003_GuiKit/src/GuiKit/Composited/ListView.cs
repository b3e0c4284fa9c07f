namespace GuiKit.Composited
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Scrolling container that displays a list of items
    /// </summary>
    public partial class ListView : ScrollView, IListLayoutSite, IDragContainer
    {
        /// <summary>
        /// Create a list view
        /// </summary>
        public ListView()
        {
            Provider = new NullListProvider();
            ListLayout = new VerticalListLayout();
            Width = -1;
            Height = -1;
            ContentView = new ContentPanel(this);

            // Important to know when focused so we can highlight current item properly
            TakesFocus = true;
        }

        /// <summary>
        /// Get/set the provider for the list
        /// </summary>
        public IListProvider Provider
        {
            get
            {
                return _provider;
            }
            set
            {
                if (_provider != null)
                {
                    _provider.SetList(null);
                }
                if (value == null)
                {
                    value = new NullListProvider();
                }
                _provider = value;
                _provider.SetList(this);
                ReloadData();
            }
        }

        /// <summary>
        /// Get/set the list layout used by the view
        /// </summary>
        public IListLayout ListLayout
        {
            get
            {
                return _listLayout;
            }
            set
            {
                if (_listLayout != null)
                {
                    _listLayout.SetSite(null);
                }
                if (value == null)
                {
                    value = new VerticalListLayout();
                }
                _listLayout = value;
                _listLayout.SetSite(this);
                ReloadData();
            }
        }

        /// <summary>
        /// Get/set whether the list view supports multiple selections
        /// (default = false)
        /// </summary>
        public bool MultiSelect
        {
            get
            {
                return _multiSelect;
            }
            set
            {
                if (_multiSelect!=value)
                {
                    _multiSelect = value;
                    ReloadItems();
                }
            }
        }

        /// <summary>
        /// Get/set whether clicking on a selected item clears the selection
        /// </summary>
        public bool ClearSelectionOnTap
        {
            get
            {
                return _clearSelectionOnTap;
            }
            set
            {
                _clearSelectionOnTap = value;
            }
        }

        /// <summary>
        /// Get or set a view for the insert marker
        /// </summary>
        public View InsertMarkerView
        {
            get
            {
                return _insertMarkerView;
            }
            set
            {
                if (_insertMarkerView!=null)
                {
                    _insertMarkerView.RemoveFromSuperview();
                }
                _insertMarkerView = value;
                PositionInsertMarker();
            }
        }

        /// <summary>
        /// If set, indicates the position to draw the insert marker
        /// </summary>
        public int InsertMarkerItem => _insertPosition;

        /// <summary>
        /// Indicates if the insert marker should be above or below the insert location
        /// </summary>
        public Gravity InsertMarkerGravity => _insertGravity;

        /// <summary>
        /// Position the insert marker view
        /// </summary>
        void PositionInsertMarker()
        {
            if (_insertMarkerView==null)
            {
                return;
            }

            // A marker index outside the item range removes the marker view instead of placing it.
            if (_insertPosition<0 || _insertPosition>=_listLayout.CurrentItemCount)
            {
                _insertMarkerView.RemoveFromSuperview();
                return;
            }


            var r=_listLayout.GetItemRect(_insertPosition);

            switch (_insertGravity)
            {
                case Gravity.Top:
                    break;
                case Gravity.Bottom:
                    // Bottom gravity places the marker on the lower edge of the item.
                    r.Top = r.Bottom;
                    break;
                default:
                    // Only Top and Bottom gravity are supported here.
                    throw new NotImplementedException();
            }
            r.Height = _insertMarkerView.Height;
            // The marker is centred on the edge it marks, half above and half below.
            r.Top -= r.Height / 2;

            _insertMarkerView.Frame = r;

            if (_insertMarkerView.Superview==null)
            {
                ContentView.SubViews.Add(_insertMarkerView);
            }
        }

        /// <summary>
        /// Set or clear the position of an insert marker
        /// </summary>
        /// <param name="item">The item to insert above</param>
        /// <param name="scrollVisible">Make it visible</param>
        public void SetInsertMarker(int item, Gravity gravity, bool scrollVisible)
        {
            // The marker is moved only when it changes, so a drag does not redo the layout on
            // every pointer move.
            if (_insertPosition!=item || _insertGravity!=gravity)
            {
                _insertPosition = item;
                _insertGravity = gravity;
                PositionInsertMarker();
            }

            if (_insertMarkerView!=null && _insertMarkerView.Superview!=null && scrollVisible)
            {
                _insertMarkerView.EnsureVisible();
            }
        }

        /// <summary>
        /// Clear any existing insert marker
        /// </summary>
        public void ClearInsertMarker()
        {
            _insertPosition = -1;
            _insertGravity = Gravity.None;
            PositionInsertMarker();
        }


        /// <summary>
        /// Completely reinitialize the list
        /// </summary>
        public void ReloadData()
        {
            if (_listLayout == null)
            {
                return;
            }
            StartUpdates();

            // Selection is cleared before ReloadItems, so its remap finds nothing stale to keep.
            _selectedItems.Clear();
            _currentItem = InvalidItem;

            // Discard any active views
            for (int i = _activeViews.Count - 1; i >= 0; i--)
            {
                RetireActiveView(i);
            }

            ReloadItems();

            EndUpdates();

        }

        /// <summary>
        /// Update the item data without recreating the display
        /// </summary>
        public void ReloadItems()
        {
            StartUpdates();
            // Redisplay active views
            for (int i = _activeViews.Count - 1; i >= 0; i--)
            {
                RetireActiveView(i);
            }

            _listLayout.ReloadItems();

            // Only indices at or past the new provider count become invalid; the others stay as
            // they were, so the selection is kept across a reload.
            RemapIndices(
                (a, b) => a >= _provider.GetItemCount() ? InvalidItem : a
                );


            EndUpdates();
        }

        /// <summary>
        /// Reload a single item in the list
        /// </summary>
        /// <param name="index"></param>
        public void ReloadItem(int index)
        {
            StartUpdates();
            // Deleting then inserting inside one update block replaces the item's view without
            // moving any index, and SelectionChanged fires only once.
            DeleteItem(index);
            InsertItem(index);
            EndUpdates();
        }

        /// <summary>
        /// Recompute the measurement of a single item
        /// </summary>
        /// <param name="index">The item to remeasure</param>
        /// <remarks>
        /// Use this to efficiently update the list when one item
        /// changes its size.
        /// </remarks>
        public void RemeasureItem(int index)
        {
            StartUpdates();
            _listLayout.RemeasureItem(index);
            EndUpdates();
        }



        /// <summary>
        /// Get whether changes are in progress
        /// </summary>
        public bool IsInUpdate => _updateCount > 0 || _inUpdateEnd;

        /// <summary>
        /// Start making changes to the list
        /// </summary>
        public void StartUpdates()
        {
            // Only the outermost StartUpdates takes the selection snapshot and starts layout
            // updates; nested calls only count up.
            _updateCount++;
            if (_updateCount == 1)
            {
                _selectAfterUpdate = new List<int>();
                _selectionBeforeUpdate = _currentItem;
                _hasSelectAfterUpdate = false;
                _listLayout.StartUpdates();
            }
        }

        /// <summary>
        /// Update the list after making changes
        /// </summary>
        public void EndUpdates()
        {
            // Every StartUpdates needs a matching EndUpdates; the work below runs only when the
            // count drops back to zero.
            _updateCount--;
            if (_updateCount == 0)
            {
                // Finish list layout updates
                _inUpdateEnd = true;
                try
                {
                    _listLayout.EndUpdates();

                    // Check layout item count
                    int count = _provider.GetItemCount();
                    // The layout and the provider must agree on the item count after every update;
                    // a mismatch means an insert or delete was reported to one but not the other.
                    if (_listLayout.CurrentItemCount != count)
                    {
                        throw new System.InvalidOperationException($"List layout item count {_listLayout.CurrentItemCount} is different to list view item count {count}");
                    }

                    // Reposition active views
                    PositionActiveViews();

                    // Update content size
                    ReflowContent();

                    OnSelectionChanged();
                }
                finally
                {
                    _inUpdateEnd = false;
                }
            }
        }
        /// <summary>
        /// Updates the selection queued with SelectItemAfterUpdate and ensures it's displayed
        /// </summary>
        /// <remarks>
        /// If no selection has been queue via SelectItemAfterUpdate, a suitable
        /// selection is chosen automatically.
        /// </remarks>
        public void UpdateSelectionToLastUpdate()
        {
            if (_selectAfterUpdate!=null && _selectAfterUpdate.Count>0)
            {
                // select the items queued with SelectItemAfterUpdate
                for (int i=0; i<_selectAfterUpdate.Count; i++)
                {
                    // The current item always moves to the first queued item; more items are only
                    // selected in multi-select with more than one queued.
                    if (i==0)
                    {
                        MoveCurrentItem(_selectAfterUpdate[i], SelectMode.Move);
                    }

                    // Only select the first if not allowing multi select
                    if (!_multiSelect || _selectAfterUpdate.Count == 1)
                    {
                        break;
                    }
                    SetItemSelected(_selectAfterUpdate[i], true);
                }
            }
            else
            {
                // If no selection was queued after the update, attempt to
                // maintain something reasonable

                if (_currentItem == InvalidItem && _selectionBeforeUpdate != InvalidItem)
                {
                    // Try to keep the same index selected
                    if (_selectionBeforeUpdate >= 0 && _selectionBeforeUpdate < _listLayout.CurrentItemCount)
                    {
                        MoveCurrentItem(_selectionBeforeUpdate, SelectMode.Move);
                        return;
                    }
                    else if (_selectionBeforeUpdate >= 0 && _listLayout.CurrentItemCount > 0)
                    {
                        MoveCurrentItem(_selectionBeforeUpdate - 1, SelectMode.Move);
                        return;
                    }
                    else if (_listLayout.CurrentItemCount > 0)
                    {
                        MoveCurrentItem(0, SelectMode.Move);
                        return;
                    }
                }

                // Try to select an item if nothing already selected
                if (_currentItem == InvalidItem)
                {
                    var item = FindFirstEnabledItem();

                    if (item != InvalidItem)
                    {
                        MoveCurrentItem(item, SelectMode.Move);
                    }
                }

                // Scroll the selection into view
                if (_selectedItems.Count > 0)
                {
                    // Select the the last item first to ensure the selection start at the top
                    // if it will all fit on the screen.
                    EnsureItemVisible(_selectedItems.Max());
                    EnsureItemVisible(_selectedItems.Min());
                }
                else if (_currentItem > 0)
                {
                    // Scroll the current item into view
                    EnsureItemVisible(_currentItem);
                }
            }
        }

        /// <summary>
        /// Queues a seletion to after the next update
        /// </summary>
        /// <param name="index">The item to queue for selection</param>
        /// <remarks>
        /// Call this multiple times to queue multiple items for selection.
        /// 
        /// You must be inside a Start/EndUpdates block
        /// </remarks>
        public void SelectItemAfterUpdate(int index)
        {
            if (_updateCount==0)
            {
                throw new InvalidOperationException("Must call from within Start/EndUpdates block");
            }
            // The first explicit request replaces any entry queued for an insert, so explicit
            // choices win over the insert default.
            if (!_hasSelectAfterUpdate)
            {
                _selectAfterUpdate.Clear();
            }
            _selectAfterUpdate.Add(index);
            _hasSelectAfterUpdate = true;
        }


        /// <summary>
        /// Move an item programmatically
        /// </summary>
        /// <param name="indexFrom">The current item index</param>
        /// <param name="indexTo">Insert position (will be compensated depending on relative position)</param>
        public void MoveItem(int indexFrom, int indexTo)
        {
            if (indexFrom == indexTo)
            {
                return;
            }

            StartUpdates();

            // Move the item int the list layout
            _listLayout.DeleteItem(indexFrom);
            _listLayout.InsertItem(indexTo);
            
            // Map an index before the move to a position after the move
            Func<int, int> indexMapper = index =>
            {
                if (index == indexFrom)
                {
                    return indexTo;
                }

                if (indexFrom < indexTo)
                {
                    if (index > indexFrom && index <= indexTo)
                    {
                        return index - 1;
                    }
                }
                else
                {
                    if (index >= indexTo && index < indexFrom)
                    {
                        return index + 1;
                    }
                }

                return index;
            };

            // Map all active items
            for (int i=_activeViews.Count-1; i>=0; i--)
            {
                var vi = _activeViews[i];
                vi.Index = indexMapper(vi.Index);
            }

            // Map the selection
            RemapIndices((a, b) => indexMapper(a));

            EndUpdates();
        }

        /// <summary>
        /// Insert an item into the list
        /// </summary>
        /// <param name="index">The location to insert</param>
        /// <remarks>
        /// This method calls to the list layout, then repositions and
        /// changes active items. There's no need to call RepositionActiveViews
        /// after calling this method.
        /// </remarks>
        public void InsertItem(int index)
        {
            StartUpdates();

            _InsertItem(index);

            // An inserted item is queued for selection after the update unless
            // SelectItemAfterUpdate already chose something.
            if (!_hasSelectAfterUpdate)
            {
                _selectAfterUpdate.Add(index);
            }

            EndUpdates();
        }

        void _InsertItem(int index)
        {
            int indexToInsert = index;
            _listLayout.InsertItem(indexToInsert);

            // Up the index of any items after the insert position
            for (int i = _activeViews.Count-1; i>=0; i--)
            {
                var vi = _activeViews[i];
                if (vi.Index >= indexToInsert)
                {
                    vi.Index++;
                }
            }


            RemapIndices((a, b) => AdjustSelectionItemForItemInserted(a, indexToInsert));
        }

        int AdjustSelectionItemForItemInserted(int item, int indexInserted)
        {
            // An insert at or before an item pushes it down by one.
            if (indexInserted <= item)
            {
                return item + 1;
            }
            else
            {
                return item;
            }
        }

        int AdjustSelectionItemForItemDeleted(int item, int indexRemoved, bool nextBestItem)
        {
            // A delete above the item pulls it up by one; deleting the item itself gives
            // InvalidItem only when nextBestItem is set, otherwise the index stays and points at
            // the next item.
            if (indexRemoved < item)
            {
                return item - 1;
            }
            if (indexRemoved == item && nextBestItem)
            {
                return InvalidItem;
            }

            return item;
        }


        /// <summary>
        /// Delete an item from the list
        /// </summary>
        /// <param name="index">The item to delete</param>
        /// <remarks>
        /// This method calls the list layout then repositions the
        /// active views. There's no need to call RepositionActiveViews
        /// after calling this method.
        /// </remarks>
        public void DeleteItem(int index)
        {
            StartUpdates();
            _DeleteItem(index);
            EndUpdates();
        }

        void _DeleteItem(int index)
        {
            var indexToDelete = index;

            _listLayout.DeleteItem(indexToDelete);

            // Update indexes and remove active view corresponding
            // to the item being deleted.
            for (int i=_activeViews.Count-1; i>=0; i--)
            {
                var vi = _activeViews[i];
                if (vi.Index == indexToDelete)
                {
                    RetireActiveView(i);
                }
                else if (vi.Index > indexToDelete)
                {
                    vi.Index--;
                }
            }
            
            RemapIndices((a,b)=>AdjustSelectionItemForItemDeleted(a, indexToDelete, b));
        }

        int FindFirstEnabledItem()
        {
            if (_listLayout.CurrentItemCount == 0)
            {
                return InvalidItem;
            }
            return 0;
        }

        int FindLastEnabledItem()
        {
            if (_listLayout.CurrentItemCount == 0)
            {
                return InvalidItem;
            }
            return _listLayout.CurrentItemCount - 1;
        }


        /// <summary>
        /// Scroll a specific item into view
        /// </summary>
        /// <param name="item"></param>
        /// <param name="topBottomMargin"></param>
        public void EnsureItemVisible(int item, double topBottomMargin = 0)
        {
            if (item < 0)
            {
                return;
            }
            if (FocusedView != null)
            {
                var vi = FindActiveItem(item);
                if (vi!=null && FocusedView.IsSubviewOf(vi.View))
                {
                    FocusedView.EnsureVisible();
                    return;
                }
            }
            EnsureVisible(_listLayout.GetItemRect(item), topBottomMargin);
        }

        void PositionActiveViews()
        {
            if (_listLayout == null || _provider==null)
            {
                return;
            }

            try
            {
                _inPositionActiveViews++;

                // _newActiveViews must be empty on entry; it is swapped with _activeViews at the
                // end of each pass.
                if (_newActiveViews.Count != 0)
                {
                    throw new System.InvalidOperationException("Expected _newActiveViews to be empty");
                }


                foreach (var i in _listLayout.GetLayout(ContentView.ContentBounds))
                {
                    // See if we can reuse an existing view
                    var vi = FindAndRemoveActiveViewForIndex(i.item);
                    if (vi == null)
                    {
                        vi = FindAndRemoveActiveViewForView(i.item);

                        if (vi == null)
                        {
                            // Only views the provider returns are shown; a null view leaves that
                            // item without an active view.
                            var view = _provider.GetItemView(i.item);
                            if (view != null)
                            {
                                // Found an existing view
                                vi = new ViewInfo()
                                {
                                    Index = i.item,
                                    View = view,
                                };
                            }
                        }
                    }

                    // Display the requested view
                    if (vi != null)
                    {
                        if (vi.View.Superview==null)
                        {
                            ContentView.SubViews.Add(vi.View);
                        }

                        var isSelected = _selectedItems.Contains(vi.Index);

                        bool focus = FocusPresence != Presence.Absent;
                        // Only the three list-owned state bits are written, so the item's other
                        // control states are left alone.
                        vi.View.SetControlStateRecursive(ControlState.CurrentItem | ControlState.Selected | ControlState.ContainerFocused,
                            (focus ? ControlState.ContainerFocused : ControlState.Normal) | (isSelected ? ControlState.Selected : 0) | (_currentItem == vi.Index ? ControlState.CurrentItem : 0));
                        vi.View.Frame = i.position;
                        _newActiveViews.Add(vi);
                    }
                }

                // Discard any that weren't found (but don't discard those with the keyboard focus)
                for (int i=_activeViews.Count-1; i>=0; i--)
                {
                    // A view holding keyboard focus is kept alive even when off screen, since
                    // retiring it would lose the focus; it is parked above the content to stay out
                    // of hit testing and navigation.
                    if (_activeViews[i].View.ContainsFocus)
                    {
                        // Active view is retained, but move it out of view to prevent it interfering
                        // with navigation
                        var vi = _activeViews[i];
                        // Placed its own height plus 20 above the top, so no part of it shows.
                        vi.View.Frame = new Rectangle(new Vector(0, -vi.View.Frame.Height-20 ), vi.View.Frame.Size);
                        _newActiveViews.Add(vi);
                        _activeViews.RemoveAt(i);
                    }
                    else
                    {
                        RetireActiveView(i);
                    }
                }


                // Update records of active views
                {
                    // The lists are swapped, not reallocated, to reuse their storage on every
                    // layout pass.
                    var t = _activeViews;
                    _activeViews = _newActiveViews;
                    _newActiveViews = t;
                }

                // Reposition any active insert marker
                if (_insertMarkerView != null)
                {
                    // The marker is removed before repositioning so it is added back after the
                    // item views and is drawn on top of them.
                    _insertMarkerView.RemoveFromSuperview();
                    PositionInsertMarker();
                }

            }
            finally
            {
                _inPositionActiveViews--;
            }
        }

        void ReflowContent()
        {
            // Update container size
            ContentView.ContentSize = _listLayout.ContentSize;;
        }

        /// <summary>
        /// Get/set the maximum height allowed when measuring the view
        /// </summary>
        public double? MaxMeasuredHeight
        {
            get
            {
                return _maxMeasuredHeight;
            }
            set
            {
                _maxMeasuredHeight = value;
            }
        }

        /// <summary>
        /// Measure the ListView
        /// </summary>
        /// <param name="parentWidth"></param>
        /// <param name="parentHeight"></param>
        /// <returns></returns>
        protected override Size OnMeasure(double parentWidth, double parentHeight)
        {
            // Scroll view measure also measures the content view
            var sz=ContentView.Measure(parentHeight, parentHeight);

            if (_maxMeasuredHeight.HasValue && sz.Height > _maxMeasuredHeight)
            {
                sz.Height = _maxMeasuredHeight.Value;
            }
            return sz;
        }

        /// <summary>
        /// When ListView recycles list items it asks the provider for a new item,
        /// this virtual method allows to search for a suitable item from the pool of available
        /// to reuse.
        /// </summary>
        /// <typeparam name="T">The type of view to be recycled</typeparam>
        /// <returns>A view to be reused, if null then new View is created</returns>
        public T GetReusableView<T>() where T : View
        {
            for (int i=0; i<_retiredViews.Count; i++)
            {
                var v = _retiredViews[i];
                // Only an exact type match is reused; derived types are not handed out as T.
                if (v.GetType() == typeof(T))
                {
                    _retiredViews.RemoveAt(i);
                    return (T)v;
                }
            }

            // No recyclable views found
            return null;
        }

        /// <summary>
        /// Get the item index corresponding to a specific view, or -1 if the view doesn't
        /// belong to the list.
        /// </summary>
        /// <param name="view"></param>
        /// <returns></returns>
        /// <remarks>
        /// The item must be in the list and measured or displayed, otherwise this method will not
        /// be able to find it.  Items are removed from the list when `DeleteItem` is called, or
        /// when reloaded via `ReloadItems` unless the view has the current keybaord focus.
        /// </remarks>
        public int IndexOfView(View view)
        {
            // Find the subview of ContentView corresponding to the specified view
            while (view != null && view.Superview != ContentView)
            {
                view = view.Superview;
            }

            // Find the corresponding active view
            var vi = _activeViews.FirstOrDefault(x => x.View == view);
            if (vi == null)
            {
                return InvalidItem;
            }
            return vi.Index;
        }

        /// <summary>
        /// Retires an active view for potential reuse
        /// </summary>
        /// <param name="index"></param>
        void RetireActiveView(int index)
        {
            // The view is removed from its superview before retirement so a later reuse by
            // GetReusableView can add it again.
            _activeViews[index].View.RemoveFromSuperview();
            var retirable = _activeViews[index].View as IRetirableView;
            if (retirable != null)
            {
                retirable.OnViewRetired();
            }
            _retiredViews.Add(_activeViews[index].View);
            _activeViews.RemoveAt(index);
        }

        /// <summary>
        /// Find a view being displayed by the list view
        /// </summary>
        /// <param name="view"></param>
        /// <returns></returns>
        View FindSubViewInContentView(View view)
        {
            while (view != null && view.Superview != ContentView)
            {
                view = view.Superview;
            }
            return view;
        }

        /// <summary>
        /// Find an active view info by index
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        ViewInfo FindActiveItem(int v)
        {
            return _activeViews.FirstOrDefault(x => x.Index == v);
        }

        /// <summary>
        /// Find the view of an active item by index
        /// </summary>
        /// <typeparam name="TView">The expected type of the view</typeparam>
        /// <param name="li">The item index</param>
        /// <returns>The view, or null if not active or not of the requested type</returns>
        public TView FindActiveItem<TView>(int li) where TView : View
        {
            var vi = FindActiveItem(li);
            if (vi == null)
            {
                return null;
            }
            return vi.View as TView;
        }

        /// <summary>
        /// Find an active view by item index and remove it from the list
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        ViewInfo FindAndRemoveActiveViewForIndex(int v)
        {
            // Find a suitable view
            for (int i = 0; i < _activeViews.Count; i++)
            {
                var vi = _activeViews[i];
                if (vi.Index == v)
                {
                    _activeViews.RemoveAt(i);
                    return vi;
                }
            }
            return null;
        }

        /// <summary>
        /// Find an active view by item index and remove it from the list
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        ViewInfo FindAndRemoveActiveViewForView(int v)
        {
            // Find a suitable view
            for (int i = 0; i < _activeViews.Count; i++)
            {
                var vi = _activeViews[i];
                if (vi.Index == v)
                {
                    _activeViews.RemoveAt(i);
                    return vi;
                }
            }
            return null;
        }

        int HitTestToViewIndex(Vector pt)
        {
            int index;
            _listLayout.HitTest(pt, out index);
            // Hit points above the first item clamp to 0 and points past the last clamp to the
            // count, so a drop after the last item is valid.
            if (index<0)
            {
                index = 0;
            }
            if (index>=_listLayout.CurrentItemCount)
            {
                // Allow drops on the end of existing items otherwise hit test is inconsistent
                index = _listLayout.CurrentItemCount;
            }
            return index;
        }

        /// <summary>
        /// Handle the content view pointer events
        /// </summary>
        /// <param name="originalView"></param>
        /// <param name="e"></param>
        /// <param name="pointerId"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        protected override bool OnPreviewPointerEvent(View originalView, PointerEvent e, int pointerId, Vector pt)
        {
            // Look for right clicks (with mouse) or taps (touch) and move the selection
            // to the item clicked
            var ptContentView = originalView.ConvertCoordsTo(ContentView, pt);
            var item=HitTestToViewIndex(ptContentView);
            if (e==PointerEvent.AltDown)
            {
                // A right-click also takes focus so keyboard state follows the click.
                if (FocusPresence == Presence.Absent && CanTakeFocus)
                {
                    TakeFocus();
                }
                // A selected item keeps the selection so a context menu can act on all selected
                // items.
                if (item != InvalidItem && !IsItemSelected(item) && !_dragging)
                {
                    // If the item being clicked isn't selected, move the selection
                    // onto it immediately (you can maintain the existing selection
                    // displaying a context menu, which might then apply to multiple
                    // selected items for example)

                    MoveCurrentItem(item, SelectMode.Move);
                }
            }


            // Cancel pointer event after TapHold because further nested presses
            // might have poor interactions
            if (e == PointerEvent.TapHold && GetPointerKind(pointerId) == PointerKind.Touch)
            {
                // A touch long-press cancels tracking in the base view, so nested presses do not
                // also fire.
                base.OnPointerEvent(PointerEvent.Cancel, pointerId, pt);
            }


            return base.OnPreviewPointerEvent(originalView, e, pointerId, pt);
        }

        /// <summary>
        /// Handles the pointer presses on the content view
        /// </summary>
        /// <param name="subview"></param>
        /// <param name="e"></param>
        /// <param name="pointerId"></param>
        /// <param name="pt"></param>
        protected override void OnSubViewPointerEvent(View subview, PointerEvent e, int pointerId, Vector pt)
        {
            // Only interested in clicks on the content view
            if (!subview.IsSubviewOrSame(ContentView))
            {
                return;
            }
            pt=subview.ConvertCoordsTo(ContentView, pt);

            var item = HitTestToViewIndex(pt);

            // Is the clicked on view excluded because it takes focus itself
            switch (e)
            {
                case PointerEvent.PrimaryDown:
                case PointerEvent.AltDown:
                case PointerEvent.PrimaryDouble:
                case PointerEvent.AltDouble:
                    {
                        var info = FindActiveItem(item);
                        if (info != null)
                        {
                            // A click inside an item on a child that takes focus is left to that
                            // child, for example a text box in a row.
                            for (var v = subview; info.View.IsSuperviewOf(v); v = v.Superview)
                            {
                                if (v.TakesFocus)
                                {
                                    return;
                                }
                            }
                        }
                    }
                    break;
            }

            switch (e)
            {
                case PointerEvent.PrimaryDown:
                case PointerEvent.PrimaryDouble:
                    {
                        if (FocusPresence == Presence.Absent && CanTakeFocus)
                        {
                            TakeFocus();
                        }

                        // Mouse presses select at once; touch presses only start click tracking,
                        // since a touch might become a scroll.
                        if (GetPointerKind(pointerId) != PointerKind.Touch)
                        {
                            if (_dragTrackPointer == -1 && item != InvalidItem)
                            {
                                bool multiSel = Keyboard.IsKeyPressed(KeyCodes.shift) || Keyboard.IsKeyPressed(KeyCodes.control);

                                // Allow the item to be dragged to another position if it's
                                // already selected (and not doing a multi select)
                                _dragging = _selectedItems.Contains(item) && !multiSel;

                                if (!_dragging)
                                {
                                    // Otherwise move the current selection to the item immediately
                                    // for better responsveness.  This works well for mouse clicks
                                    // but on touch displays it might not be great because you can't
                                    // scroll the list without changing the selection so perhaps
                                    // don't special case that.
                                    MouseClickKeyboardFocus(item, _clearSelectionOnTap, SelectMode.Select);
                                    // Ctrl/shift clicks finish here and start no drag tracking.
                                    if (multiSel)
                                    {
                                        return;
                                    }
                                }

                                _dragStartPos = ContentView.ConvertCoordsTo(this, pt);

                                _dragTrackPointer = pointerId;
                                TrackPointer(pointerId);
                            }
                        }
                        else
                        {
                            _clickTrackPointer = pointerId;
                            TrackPointer(pointerId);
                        }
                    }
                    break;

            }

            base.OnSubViewPointerEvent(subview, e, pointerId, pt);
        }

        /// <summary>
        /// Allow IDragTarget attached to list items to initiate a drag
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="d"></param>
        void IDragContainer.StartDrag(View a, int b, Vector d)
        {
            // Cancel the pending pointer event
            base.OnPointerEvent(PointerEvent.Cancel, b, d);

            var pt = a.ConvertCoordsTo(ContentView, d);

            // Hit test the subview provided to determine
            // which item in the list is being clicked

            var item=HitTestToViewIndex(pt);
            if (item<0)
            {
                return;
            }

            MoveCurrentItem(item, SelectMode.Select);

            // Begin drag
            _dragTrackPointer = b;
            _dragging = true;
            _dragStartPos = d;
            _activeLongPress = -1;
            CapturePointer(b);
            InsertPositionForDrag(item, d);
        }

        void _OnSubViewPointerDrag(int item, PointerEvent e, int pointerId, Vector pt)
        {
            if (_dragTrackPointer != pointerId)
            {
                return;
            }

            if (!IsPointerCaptured(pointerId))
            {
                // Capture starts only once the pointer moves vertically beyond the system drag
                // distance; smaller moves stay a click.
                if (Math.Abs(pt.Y - _dragStartPos.Y) > SystemMetrics.DragArea)
                {
                    CapturePointer(pointerId);
                    _dragTrackPointer = pointerId;
                }
            }

            if (!IsPointerCaptured(pointerId))
            {
                return;
            }

            DoAutoScroll(this, pointerId, pt);

            // When dragging a selection the insert marker is moved; otherwise dragging moves, or
            // in multi-select extends, the selection, without scrolling.
            if (_dragging)
            {
                InsertPositionForDrag(item, pt);
            }
            else if (item != InvalidItem && item != _currentItem)
            {
                // Selected item was dragged, move the selection to the new item
                // (this allows selecting multiple items by just dragging)
                if (_multiSelect)
                {
                    MoveCurrentItem(item, SelectMode.Extend, false);
                }
                else
                {
                    MoveCurrentItem(item, SelectMode.Move, false);
                }
            }
        }

        /// <summary>
        /// Handle the `IDragTarget.DragRelease` event to complete the drag
        /// </summary>
        public void DragRelease(int item, PointerEvent e, int pointerId, Vector pt)
        {
            if (_dragTrackPointer == pointerId)
            {
                var wasCaptured = IsPointerCaptured(_dragTrackPointer);
                _dragTrackPointer = -1;
                FinishAutoScroll();

                if (_dragging)
                {
                    // A release before capture means the drag threshold was never passed, so it
                    // counts as a click.
                    if (wasCaptured)
                    {
                        DoItemDrop(item, pt);
                    }
                    else
                    {
                        // Drag released before drag threshold, consider it
                        // a simple button click
                        MouseClickKeyboardFocus(item, _clearSelectionOnTap, SelectMode.Move);
                    }
                }
                else if (_multiSelect || _currentItem == InvalidItem)
                {
                    // Completed a tap without drag (touch)
                }
                else
                {
                    _provider.OnItemClicked(_currentItem, View.GetPointerKind(pointerId));
                }
            }
        }

        protected override void OnScrollStart()
        {
            // A scroll starting means the touch was not a tap, so click tracking ends.
            _clickTrackPointer = -1;
            base.OnScrollStart();
        }

        /// <summary>
        /// Handle a pointer event, being sure to track mouse and touch
        /// clicks separately.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="pointerId"></param>
        /// <param name="pt"></param>
        protected override void OnPointerEvent(PointerEvent e, int pointerId, Vector pt)
        {
            var kind = GetPointerKind(pointerId);
            var item=HitTestToViewIndex(ConvertCoordsTo(ContentView, pt));

            // kind is Mouse or Touch
            if (kind == PointerKind.Touch)
            {
                // Handle touch events.  On touch since `OnSubViewPointerEvent` can't tell
                // if it's a tap or a scroll, it doesn't set the current index, instead,
                // we have to wait for pointer to be released after it definitely wasn't
                // a scroll.  Alternatively we could refuse to accept scrolls starting
                // on top of an item but that would mean no way to scroll with touch.


                switch (e)
                {
                    case PointerEvent.Drag:
                        _OnSubViewPointerDrag(item, e, pointerId, pt);
                        // Only after a long-press can touch drag an item, so plain touch drags
                        // keep scrolling the list.
                        if (_activeLongPress == pointerId && _dragTrackPointer == -1 && item != InvalidItem)
                        {
                            // Special case for touch driven drag of an existing item, we
                            // don't treat it as selection changing drag because that wouldn't
                            // nicely also allow scrolling.

                            _dragging = _selectedItems.Contains(item);
                            if (!_dragging)
                            {
                                MouseClickKeyboardFocus(item, _clearSelectionOnTap, SelectMode.Select);
                            }
                            _dragStartPos = pt;
                            _dragTrackPointer = pointerId;
                            CapturePointer(pointerId);
                        }
                        break;

                    case PointerEvent.PrimaryUp:
                        if (_dragTrackPointer == pointerId)
                        {
                            // Handle primary releases from drags
                            DragRelease(item, e, pointerId, pt);
                        }
                        else if (item != InvalidItem && _clickTrackPointer == pointerId)
                        {
                            // If the pointer didn't move far it's considered a tap and is 
                            // treated as a click
                            _clickTrackPointer = -1;
                            MouseClickKeyboardFocus(item, _clearSelectionOnTap, SelectMode.Select);
                            // Clicks are reported only in single-select mode; multi-select taps
                            // just toggle selection.
                            if (!_multiSelect && _currentItem != InvalidItem)
                            {
                                _provider.OnItemClicked(_currentItem, View.GetPointerKind(pointerId));
                            }
                        }

                        if (_activeLongPress == pointerId)
                        {
                            _activeLongPress = -1;
                        }
                        break;

                    case PointerEvent.Cancel:
                        if (_clickTrackPointer == pointerId)
                        {
                            _clickTrackPointer = -1;
                        }
                        if (_activeLongPress == pointerId)
                        {
                            _activeLongPress = -1;
                        }
                        if (_dragTrackPointer == pointerId)
                        {
                            _dragTrackPointer = -1;
                            ClearInsertMarker();
                        }
                        break;

                    case PointerEvent.TapHold:
                        _activeLongPress = pointerId;
                        break;
                }
            }
            else
            {
                //  Handle mouse events immediately
                switch (e)
                {
                    case PointerEvent.AltDown:
                        // Clicking with right mouse button aborts drag
                        if (_dragTrackPointer == pointerId && _dragging)
                        {
                            CancelPointer(_dragTrackPointer);
                        }
                        break;

                    case PointerEvent.Drag:
                        _OnSubViewPointerDrag(item, e, pointerId, pt);
                        break;

                    case PointerEvent.PrimaryUp:
                        // Handle primary releases from drags
                        if (_dragTrackPointer == pointerId)
                        {
                            DragRelease(item, e, pointerId, pt);
                        }
                        break;

                    case PointerEvent.Cancel:
                        if (_dragTrackPointer == pointerId)
                        {
                            _dragTrackPointer = -1;
                            ClearInsertMarker();
                        }
                        break;
                }
            }

            base.OnPointerEvent(e, pointerId, pt);
        }

        protected override void OnSubViewKeyEvent(View subview, Key key)
        {
            // Sub-view key events are handled as if on the list itself (null subview), so Enter
            // and Space act on the list.
            if (HandleKeyEvent(null, key))
            {
                return;
            }

            base.OnSubViewKeyEvent(subview, key);
        }

        protected override bool OnPreviewKeyEvent(View subview, Key key)
        {
            if (HandleKeyEvent(subview, key))
            {
                return true;
            }
            return base.OnPreviewKeyEvent(subview, key);
        }

        protected override void OnKeyEvent(Key key)
        {
            if (HandleKeyEvent(null, key))
            {
                return;
            }

            base.OnKeyEvent(key);
        }


        /// <summary>
        /// Central place for keyboard event handling
        /// </summary>
        /// <param name="subview"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool HandleKeyEvent(View subview, Key key)
        {
            if (key.EventKind == KeyEventKind.KeyDown)
            {
                switch (key.KeyCode)
                {
                    case KeyCodes.Return:
                    case KeyCodes.numPadEnter:
                    case KeyCodes.keyPadEnter:
                        // Let parent handle these
                        break;

                    // Escape aborts a live drag first; otherwise it collapses the selection to the
                    // current item.
                    case KeyCodes.escape:
                        if (_dragTrackPointer != -1 && _dragging)
                        {
                            // Abort drag
                            CancelPointer(_dragTrackPointer);
                            return true;
                        }
                        else
                        {
                            // Otherwise cancel the selection back to when focus was received
                            if (_selectedItems.Count > 0)
                            {
                                MoveCurrentItem(_currentItem, SelectMode.Move);
                            }
                        }
                        break;

                    case KeyCodes.upArrow:
                        // Ctrl with up/down moves the items instead of the highlight.
                        if (Keyboard.IsKeyPressed(KeyCodes.control))
                        {
                            // Ctrl+Up arrow move item up
                            NavigateMoveItem(-1);
                        }
                        else
                        {
                            // Move current highlight
                            MouseClickKeyboardFocus(_listLayout.NavigateStep(_currentItem, 0, -1), false, SelectMode.Move);
                        }
                        return true;

                    case KeyCodes.downArrow:
                        if (Keyboard.IsKeyPressed(KeyCodes.control))
                        {
                            // Ctrl+down arrow move item down
                            NavigateMoveItem(1);
                        }
                        else
                        {
                            // Move current highlight
                            MouseClickKeyboardFocus(_listLayout.NavigateStep(_currentItem, 0, 1), false, SelectMode.Move);
                        }
                        return true;

                    case KeyCodes.leftArrow:
                        // Move current highlight
                        MouseClickKeyboardFocus(_listLayout.NavigateStep(_currentItem, -1, 0), false, SelectMode.Move);
                        return true;

                    case KeyCodes.rightArrow:
                        // Move current highlight
                        MouseClickKeyboardFocus(_listLayout.NavigateStep(_currentItem, 1, 0), false, SelectMode.Move);
                        return true;

                    case KeyCodes.pageDown:
                        // Page down
                        MouseClickKeyboardFocus(_listLayout.NavigatePage(_currentItem, 1, ContentView.Bounds.Height), false, SelectMode.Move);
                        return true;

                    case KeyCodes.pageUp:
                        // Page up
                        MouseClickKeyboardFocus(_listLayout.NavigatePage(_currentItem, -1, ContentView.Bounds.Height), false, SelectMode.Move);
                        return true;

                    case KeyCodes.home:
                        MouseClickKeyboardFocus(FindFirstEnabledItem(), false, SelectMode.Move);
                        return true;

                    case KeyCodes.end:
                        MouseClickKeyboardFocus(FindLastEnabledItem(), false, SelectMode.Move);
                        return true;

                    case KeyCodes.enter:

                        // Don't handle enter if we're not handling the key ourselves
                        if (subview!=null)
                        {
                            break;
                        }

                        // We only fire clicks with Enter if a single item is selected
                        if (SelectedItems.Count()==1)
                        {
                            _provider.OnItemClicked(SelectedItems.First(), PointerKind.None);
                        }
                        break;

                    case KeyCodes.space:
                        // Only process space directly pressed on list view
                        if (subview != null)
                        {   
                            break;
                        }

                        // SPace key toggles selection
                        if (_multiSelect && _currentItem != InvalidItem)
                        {
                            MoveCurrentItem(_currentItem, SelectMode.Toggle);
                        }
                        // Space is taken even when nothing is toggled, so it does not scroll the
                        // list.
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Handle change in focus presence
        /// </summary>
        /// <remarks>
        /// Overriden to handle possible moving of focus into view of the
        /// list
        /// </remarks>
        public override void OnFocusPresenceChanged()
        {
            base.OnFocusPresenceChanged();

            // Acts only on a change between absent and present focus, not on moves within the
            // list.
            if ((_oldFocusPresence==Presence.Absent)!=(FocusPresence == Presence.Absent))
            {
                // Move the keyboard focus to the current item when the list itself receives focus
                if (FocusPresence == Presence.Present)
                {
                    // If our current item already has the focus, leave it be
                    // Otherwise if we can move the keyboard focus to the current
                    // item, then do it immediately
                    if (!_selectedItems.Contains(_currentItem))
                    {
                        var vi = FindActiveItem(_currentItem);
                        if (vi != null)
                        {
                            vi.View.TakeFocus();
                        }
                    }
                }

                // Update the control state on active views
                foreach (var child in ContentView.SubViews)
                {
                    child.SetControlStateRecursive(
                        ControlState.ContainerFocused,(FocusPresence != Presence.Absent ? ControlState.ContainerFocused : 0)
                        );
                }
            }
            _oldFocusPresence = FocusPresence;
        }

        /// <summary>
        /// Handles a request to take the keyboard focus
        /// </summary>
        /// <returns></returns>
        public override bool TakeFocus()
        {
            // if our currently selected page doesn't have the keyboard
            // focus, set it there now
            if (!_selectedItems.Contains(_currentItem))
            {
                var vi = FindActiveItem(_currentItem);
                if (vi != null && vi.View.TakeFocus())
                {
                    return true;
                }
            }
            return base.TakeFocus();
        }

        /// <summary>
        /// View what focus has moved to a new subview
        /// </summary>
        /// <param name="view"></param>
        public override void OnChildFocus(View view)
        {
            base.OnChildFocus(view);

            // Ignore unless user move the keyboard focus themself
            if (_inPositionActiveViews > 0)
            {
                return;
            }

            // Update selection to follow keyboard focus
            if (view != null)
            {
                // A focus change anywhere inside an item's view makes that item current.
                var item = _activeViews.FirstOrDefault(a => a.View == view || a.View.IsSuperviewOf(view));
                if (item!=null)
                {
                    MoveCurrentItem(item.Index, SelectMode.Move);
                }
            }
        }

        void RefreshFocusPresence()
        {
            // List items match the same logic as ControlState.Focused
            foreach (var info in _activeViews)
            {
                info.View.SetControlStateRecursive(ControlState.ItemFocused, info.View.FocusPresence == Presence.PresentInSubview ? ControlState.ItemFocused : 0);
            }
        }

        internal void RestoreFocus()
        {
            // Don't interfere with navigation when active views
            // are being repositioned.
            try
            {
                _inPositionActiveViews++;

                // Don't move focus down to the item views, instead try to leave
                // the focus where it was (user might be altering the list selection
                // with the keyboard in combo box state)

                // When there isn't a child with keyboard focus, we want the keyboard
                // focus to move to the list, except we need to do that to sync the
                // current and selected items.  The compromise (for now) is to set focus
                // on the selected item, if not, then the list itself.

                if (FocusPresence == Presence.Absent)
                {
                    return;
                }

                if (!_selectedItems.Contains(_currentItem))
                {
                    var vi = FindActiveItem(_currentItem);
                    if (vi != null)
                    {
                        if (vi.View.ContainsFocus)
                        {
                            return;
                        }
                        if (vi.View.TakeFocus())
                        {
                            return;
                        }
                    }
                }


                base.TakeFocus(); 
            }
            finally
            {
                _inPositionActiveViews--;
                // Refreshed after the counter is lowered so item focus states reflect the focus
                // that was just set.
                RefreshFocusPresence();
            }
        }

        /// <summary>
        /// Try to get an IListProviderWithMoveSupport, either from the
        /// provider directly or known wrapper 
        /// </summary>
        /// <returns></returns>
        IListProviderWithMoveSupport TryGetIListProviderWithMoveSupport()
        {
            var prov = _provider as IListProviderWithMoveSupport;
            if (prov != null)
            {
                return prov;
            }

            var prov2 = _provider as IListProviderWithSimpleMoveSupport;
            if (prov2 != null)
            {
                // Wrap IListProviderWithSimpleMoveSupport
                return new MoveSupportAdapter(this, prov2);
            }

            return null;
        }

        /// <summary>
        /// Snap the insert point to an edge of the selected run it falls inside, whichever edge is
        /// closer, so a contiguous selection is never split. Example: selection {3,4,5} with pos 4
        /// and Top gravity: the top walk stops at 3 and the bottom walk at 5, a tie, so pos becomes
        /// 3.
        /// </summary>
        int AdjustInsertPointForSelection(int pos, Gravity gravity)
        {
            // Bottom gravity is turned into a Top position below the item, so both gravities are
            // worked out the same way, and is turned back at the end.
            if (gravity == Gravity.Bottom)
            {
                pos++;
            }
            int moveTop = pos;
            while (_selectedItems.Contains(moveTop) && _selectedItems.Contains(moveTop - 1))
            {
                moveTop--;
            }

            int moveBottom = pos;
            while (_selectedItems.Contains(moveBottom) && _selectedItems.Contains(moveBottom + 1))
            {
                moveBottom++;
            }

            // On a tie the top edge wins.
            if (moveBottom - pos < pos - moveTop)
            {
                pos = moveBottom + 1;
            }
            else
            {
                pos = moveTop;
            }
            if (gravity == Gravity.Bottom)
            {
                pos--;
            }
            return pos;
        }


        /// <summary>
        /// Selected items in one contiguous run around the drop point are dropped from the move
        /// because they would land where they already are. Example: selection {2,3,7} with pos 4:
        /// walking up removes 3 and 2, leaving {7}.
        /// </summary>
        IEnumerable<int> SelectedItemsWithSelectionReordering(int pos)
        {
            HashSet<int> items = new HashSet<int>(SelectedItems);
            int baseItem = pos;

            // Go up
            while (items.Contains(baseItem - 1))
            {
                items.Remove(baseItem - 1);
                baseItem--;
            }

            // Go down
            while (items.Contains(baseItem))
            {
                items.Remove(baseItem);
                baseItem++;
            }


            return items;
        }


        void InsertPositionForDrag(int a, Vector pt)
        {
            // Get the move provider
            var listMoveProvider = TryGetIListProviderWithMoveSupport();
            if (listMoveProvider == null)
            {
                return;
            }

            if (_insertMarkerView == null)
            {
                return;
            }

            // Check the selection can be moved at all
            if (!listMoveProvider.CanMove(SelectedItems))
            {
                return;
            }

            // Get rectangle for hover item
            var r = _listLayout.GetItemRect(a);

            // Work out which half of the item we're under
            Gravity newGravity = pt.Y < r.Center.Y ? Gravity.Top : Gravity.Bottom;

            // Adjust position for selection (if multi-select, try to
            // move selected items as a block same if dragging a multi-selection) 
            a = AdjustInsertPointForSelection(a, newGravity);

            // Work out where the top of the dragged item will land
            // (what does the provider think of this position)
            int itemPosAsPositioned = _listLayout.ConvertInsertMarker(a,  newGravity);
            int itemPos = itemPosAsPositioned;

            // Get the provider to confirm the move
            if (!listMoveProvider.CanMove(SelectedItems, ref itemPos))
            {
                // Not a valid move
                ClearInsertMarker();
                return;
            }

            // Check if position was adjusted by the provider move test
            if (itemPos != itemPosAsPositioned)
            {
                // Provider want's to fiddle with the position (eg: centre graphics layout)
                // work out what insert point would map to the target position
                a = itemPos;
                newGravity = Gravity.Top;
            }
            SetInsertMarker(a, newGravity, false);
        }

        void DoItemDrop(int a, Vector pt)
        {
            ClearInsertMarker();

            // Get the move provider
            var listMoveProvider = TryGetIListProviderWithMoveSupport();
            if (listMoveProvider == null)
            {
                return;
            }

            if (_insertMarkerView == null)
            {
                return;
            }

            // Get rectangle for hover item
            var r = _listLayout.GetItemRect(a);

            // Work out which half of the item we're under
            Gravity newGravity = pt.Y < r.Center.Y ? Gravity.Top : Gravity.Bottom;

            a = AdjustInsertPointForSelection(a, newGravity);

            // Work out where the top of the dragged item will land
            // (what does the provider think of this position)
            int itemPosAsPositioned = _listLayout.ConvertInsertMarker(a, newGravity);
            int itemPos = itemPosAsPositioned;

            var selectedItems = SelectedItemsWithSelectionReordering(itemPosAsPositioned);

            // Nothing left to move when the whole selection is already at the drop point.
            if (!selectedItems.Any())
            {
                return;
            }

            // Get the provider to confirm the move
            if (!listMoveProvider.CanMove(selectedItems, ref itemPos))
            {
                // Not a valid move
                return;
            }

            // Fire an item move
            listMoveProvider.Move(selectedItems, itemPos);
        }

        /// <summary>
        /// Move selected items
        /// </summary>
        /// <param name="by">Offset</param>
        /// <returns>Returns true if the items were moved, false if not.</returns>
        bool NavigateMoveItem(int by)
        {
            var listMoveProvider = TryGetIListProviderWithMoveSupport();
            if (listMoveProvider == null)
            {
                return false;
            }

            IEnumerable<int> itemsToMove;
            int targetPos;
            if (_selectedItems.Count == 0)
            {
                if (_currentItem < 0)
                {
                    // Returns true with no current item so the arrow key is still taken and not
                    // passed on.
                    return true;
                }

                itemsToMove = Enumerable.Repeat(_currentItem, 1);
                // For a downward move the insert point is past the item, as it counts the item's
                // own slot before removal; for example 3 moving down by 1 targets 5, which means
                // land at 4.
                targetPos = _currentItem + by;
                if (by > 0)
                {
                    targetPos++;
                }
            }
            else if (_selectedItems.Count == 1)
            {
                itemsToMove = _selectedItems;
                targetPos = _selectedItems.First() + by;
                if (by > 0)
                {
                    targetPos++;
                }
            }
            else
            {
                int minSel = _selectedItems.Min();
                int maxSel = _selectedItems.Max();
                if (by < 0)
                {
                    // The move upwards
                    if (minSel == 0)
                    {
                        // Already at top
                        return true;
                    }

                    // With a multi-selection, the neighbour just above the block is moved to just
                    // below it, which shifts the whole block up by one without moving each
                    // selected item.
                    itemsToMove = Enumerable.Repeat(minSel - 1, 1);
                    targetPos = maxSel + 1;
                }
                else
                {
                    // Move downwards
                    if (maxSel + 1 >= _listLayout.CurrentItemCount)
                    {
                        // Already at bottom
                        return true;
                    }

                    // The neighbour just below the block is moved above the block's top, shifting
                    // the block down by one.
                    itemsToMove = Enumerable.Repeat(maxSel + 1, 1);
                    targetPos = minSel;
                }
            }


            // Targets outside 0..count are rejected; an insert point equal to the count places
            // the item at the end.
            if (targetPos < 0 || targetPos > _listLayout.CurrentItemCount)
            {
                // Can't move outside of the list
                return true;
            }

            if (listMoveProvider.CanMove(itemsToMove, ref targetPos))
            {
                listMoveProvider.Move(itemsToMove, targetPos);
                if (_currentItem >= 0)
                {
                    EnsureItemVisible(_currentItem);
                }
            }

            return true;
        }


        /// <summary>
        /// Clear the selection
        /// </summary>
        public void ClearSelectedItems()
        {
            try
            {
                // Don't respond to these events while doing a multi select
                _inPositionActiveViews++;

                // Clear the multiselection
                if (_multiSelect)
                {
                    // A copy is made because SetItemSelected changes the set being enumerated.
                    var foo = _selectedItems.ToArray();
                    foreach (var i in foo)
                    {
                        SetItemSelected(i, false);
                    }
                }
            }
            finally
            {
                _inPositionActiveViews--;
            }
        }

        /// <summary>
        /// Clear the selection and the current item highlight
        /// </summary>
        public void ClearSelection()
        {
            try
            {
                // Don't respond to these events while doing a multi select
                _inPositionActiveViews++;

                ClearSelectedItems();

                // Move focus onto list
                // (this will realize the current item if visible and lock
                // the current item incase it shouldn't move)
                RestoreFocus();

                OnSelectionChanged();

                // Clear the current item highlight
                var vi = FindActiveItem(_currentItem);
                if (vi != null)
                {
                    vi.View.SetControlStateRecursive(ControlState.CurrentItem, ControlState.Normal);
                }
                // Cleared last, after RestoreFocus and SelectionChanged, so focus handling still
                // sees the old current item.
                _currentItem = InvalidItem;
            }
            finally
            {
                _inPositionActiveViews--;
            }
        }

        void MouseClickKeyboardFocus(int index, bool clearSelection, SelectMode mode)
        {
            if (index < 0)
            {
                return;
            }
            // With multi select, ctrl toggles and shift extends the selection
            if (_multiSelect)
            {
                // Hold ctrl to toggle the item
                if (Keyboard.IsKeyPressed(KeyCodes.control))
                {
                    MoveCurrentItem(index, SelectMode.Toggle);
                    return;
                }

                // Hold shift for a range selection
                if (Keyboard.IsKeyPressed(KeyCodes.shift))
                {
                    MoveCurrentItem(index, SelectMode.Extend);
                    return;
                }
            }

            // Clicking again on the current item deselects it
            if (IsItemSelected(index) && clearSelection)
            {
                ClearSelection();
                return;
            }

            // Just set current item
            MoveCurrentItem(index, mode);
        }

        /// <summary>
        /// Move the current item to something else
        /// </summary>
        /// <param name="index">The item to move to</param>
        /// <param name="mode">Controls how the selection is updated</param>
        /// <param name="scrollVisible">If true, then the item is scrolled into view</param>
        public void MoveCurrentItem(int index, SelectMode mode, bool scrollVisible = true)
        {
            try
            {
                // Don't respond to these events while doing a multi select
                _inPositionActiveViews++;

                // Out-of-range indices, including -1 from navigation off an end, are ignored.
                if (index == InvalidItem || index >= _listLayout.CurrentItemCount)
                {
                    return;
                }

                // Single-select mode always moves the selection, since no other mode applies
                // there.
                if (!_multiSelect)
                {
                    mode = SelectMode.Move;
                }

                // If we're already on this item, just ensure it has keyboard focus
                if (_currentItem == index)
                {
                    switch (mode)
                    {
                        case SelectMode.Toggle:
                            break;

                        case SelectMode.Move:
                            if (_selectedItems.Contains(_currentItem))
                            {
                                break;
                            }
                            return;

                        case SelectMode.Select:
                            if (_selectedItems.Contains(_currentItem))
                            {
                                return;
                            }
                            break;

                        default:
                            if (_selectedItems.Count == 0)
                            {
                                break;
                            }
                            return;
                    }
                }

                // Update old item
                var vi = FindActiveItem(_currentItem);
                if (vi != null)
                {
                    vi.View.SetControlStateRecursive(ControlState.CurrentItem, ControlState.Normal);
                }

                _currentItem = index;

                // Update new item
                vi = FindActiveItem(_currentItem);
                if (vi != null)
                {
                    vi.View.SetControlStateRecursive(ControlState.CurrentItem, ControlState.CurrentItem);
                }

                // Apply selection change according the specified mode
                switch (mode)
                {
                    case SelectMode.Move:
                        // Move the selection
                        ClearSelectedItems();
                        _selectionAnchor = index;
                        break;

                    case SelectMode.Select:
                        // Select only the specified item
                        ClearSelectedItems();
                        SetItemSelected(index, true);
                        _selectionAnchor = index;
                        break;

                    case SelectMode.Extend:
                        // Extend the current range
                        SetRangeSelection(_selectionAnchor, index);

                        // Remove keyboard focus from child (since we only display list state)
                        if (LocalFocusContainer != null)
                        {
                            LocalFocusContainer.ClearLocalFocus();
                        }
                        break;

                    case SelectMode.Toggle:
                        // Toggle the state of the target item
                        SetItemSelected(index, !(_selectedItems.Contains(index)));
                        break;
                }

                // Don't show local focus if we're not only selecting again
                if (mode != SelectMode.Move && LocalFocusContainer != null)
                {
                    LocalFocusContainer.ClearLocalFocus();
                }

                // Ensure visible for potential keyboard based navigation
                if (scrollVisible)
                {
                    EnsureItemVisible(index);
                }


                // If we have an item with the keyboard focus, clear it, so the keyboard focus
                // will be repositioned when necessary.
                RestoreFocus();

                // Ensure visible for other cause of move
                if (scrollVisible)
                {
                    EnsureItemVisible(index);
                }


                // Notify change
                OnSelectionChanged();

            }

            finally
            {
                _inPositionActiveViews--;
            }
        }


        /// <summary>
        /// Override to handle changes in selection
        /// </summary>
        protected virtual void OnSelectionChanged()
        {
            if (SelectionChanged!=null)
            {
                SelectionChanged();
            }
        }

        /// <summary>
        /// Event to allow external code to react to changing selection
        /// </summary>
        public event Action SelectionChanged;

        /// <summary>
        /// Set a range selection
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <remarks>
        /// Range selection only works in multi-select mode, in single select
        /// mode this method will select nothing.
        /// </remarks>
        public void SetRangeSelection(int from, int to)
        {
            try
            {
                // Don't respond to these events while doing a multi select
                _inPositionActiveViews++;

                // Ignore unless multi select
                if (!_multiSelect)
                {
                    return;
                }

                // Treat -1 as the first or last item
                if (from == -1)
                {
                    from = FindFirstEnabledItem();
                }
                if (to == -1)
                {
                    to = FindLastEnabledItem();
                }

                // Order them
                if (from > to)
                {
                    var t = to;
                    to = from;
                    from = t;
                }

                // Deselect all items outside the range
                foreach (var i in _selectedItems.ToArray().Where(a => a < from || a > to))
                {
                    SetItemSelected(i, false);
                }

                // Select items within the range
                for (int i = from; i <= to && i != InvalidItem; i++)
                {
                    SetItemSelected(i, true);
                }

                // Move focus onto list
                // This will realize the current item if visible and lock
                // it so navigation doesn't move the current item unless 
                // movement hits a boundary (it has no effect on the
                // selection)
                RestoreFocus();
            }
            finally
            {
                _inPositionActiveViews--;
            }
        }

        /// <summary>
        /// Set the selected state for a specific item
        /// </summary>
        /// <param name="index">The item to change</param>
        /// <param name="selected">The new selection state</param>
        /// <remarks>
        /// Single select mode doesn't allow individual items to be selected,
        /// it only has a current item.
        /// </remarks>
        public void SetItemSelected(int index, bool selected)
        {
            try
            {
                // Don't respond to these events while doing a multi select
                _inPositionActiveViews++;

                // Single-select keeps no selected set; IsItemSelected and SelectedItems fall back
                // to the current item.
                if (!_multiSelect)
                {
                    return;
                }

                if (selected)
                {
                    _selectedItems.Add(index);
                }
                else
                {
                    _selectedItems.Remove(index);
                }

                // Update view
                var vi = FindActiveItem(index);
                if (vi != null)
                {
                    vi.View.SetControlStateRecursive(ControlState.Selected, selected ? ControlState.Selected : 0);
                }
            }
            finally
            {
                _inPositionActiveViews--;
            }
        }

        /// <summary>
        /// Get whether a specific item is selected ot not
        /// </summary>
        /// <param name="li"></param>
        /// <returns></returns>
        public bool IsItemSelected(int li)
        {
            if (_selectedItems.Contains(li))
            {
                return true;
            }
            return _currentItem == li;
        }

        /// <summary>
        /// Get enumeration of selected items of index, lowest first
        /// </summary>
        public IEnumerable<int> SelectedItems
        {
            get
            {
                if (_selectedItems.Count > 0)
                {
                    // A multi-selection is returned sorted, lowest index first; otherwise the
                    // current item alone, or nothing.
                    return _selectedItems.OrderBy(a=>a);
                }
                if (_currentItem >= 0)
                {
                    return Enumerable.Repeat(_currentItem, 1);
                }
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Get/set the current item focus
        /// </summary>
        public int CurrentItem
        {
            get
            {
                return _currentItem;
            }
            set
            {
                MoveCurrentItem(value, SelectMode.Move);
            }
        }

        /// <summary>
        /// Call to update the state of the list when it's reloaded (down to recomputing indexes in response
        /// to a changed array or whatever)
        /// </summary>
        /// <param name="v"></param>
        internal void RemapIndices(Func<int, bool, int> v)
        {
            // Selection remap rule: the bool argument is true for indices that must become
            // InvalidItem when their item is deleted (current item, insert position, selected
            // items) and false for indices that should stay put (anchor, pre-update selection), so
            // a delete leaves a nearby anchor instead of none.
            _currentItem = v(_currentItem, true);
            _insertPosition = v(_insertPosition, true);
            _selectionAnchor = v(_selectionAnchor, false);
            _selectionBeforeUpdate = v(_selectionBeforeUpdate, false);

            // Single-select mode never fills _selectedItems (SetItemSelected returns early), so
            // only multi-select has a set to remap.
            if (_multiSelect)
            {
                int newIndex;
                // The set is copied and rebuilt because two old indices can map to the same new
                // index; the HashSet collapses such duplicates and items mapped to InvalidItem are
                // dropped.
                var oldArray = _selectedItems.ToArray();
                _selectedItems.Clear();
                foreach (var item in oldArray)
                {
                    newIndex = v(item, true);
                    if (newIndex != InvalidItem)
                    {
                        _selectedItems.Add(newIndex);
                    }
                }
            }

            if (_selectAfterUpdate != null)
            {
                // Walk backwards so RemoveAt does not shift entries that are still to be visited.
                for (int i = _selectAfterUpdate.Count - 1; i >= 0; i--)
                {
                    var newIndex = v(_selectAfterUpdate[i], true);
                    if (newIndex == InvalidItem)
                    {
                        _selectAfterUpdate.RemoveAt(i);
                    }
                    else
                    {
                        _selectAfterUpdate[i] = newIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Scroll to display a specific item
        /// </summary>
        /// <param name="item"></param>
        public void ScrollToItem(int item)
        {
            ScrollItemTo(item, Gravity.Top, 0);
        }

        /// <summary>
        /// Scroll to display a specific item
        /// </summary>
        /// <param name="item">The index of the item</param>
        /// <param name="itemPosition">A specific position in the item to scroll to</param>
        /// <param name="yPos">The y coordinate on screen to position the item</param>
        public void ScrollItemTo(int item, Gravity itemPosition, double yPos)
        {
            // Items out of range are ignored so GetItemRect is never called with a bad index.
            if (item < 0 || item >= _provider.GetItemCount())
            {
                return;
            }

            var rc = _listLayout.GetItemRect(item);
            double y;
            // Only the vertical part of the gravity counts; anything else aligns to the top.
            switch (itemPosition & Gravity.VerticalMask)
            {
                case Gravity.Top:
                default:
                    y = rc.Top;
                    break;
                case Gravity.Bottom:
                    y = rc.Bottom;
                    break;
                case Gravity.CenterVertical:
                    y = rc.Center.Y;
                    break;
            }

            // yPos is the on-screen offset, so the item point lands yPos below the top of the
            // view.
            ScrollTo(0,y-yPos);
        }

        /// <summary>
        /// Track bounds changes on scroll container (for when window resizes)
        /// </summary>
        /// <param name="subview"></param>
        protected override void OnSubViewBoundsChanged(View subview)
        {
            if (subview == ContentView)
            {
                if (_listLayout != null)
                {
                    _listLayout.OnBoundsChanged();
                    ReflowContent();
                }
                PositionActiveViews();
            }
            base.OnSubViewBoundsChanged(subview);
        }

        /// <summary>
        /// The snapshot stores the current item in anchorItem and the anchor in currentItem, and
        /// this restore swaps them back.
        /// </summary>
        void RestoreViewState(SelectionSnapshot state)
        {
            _currentItem = state.anchorItem;
            _selectionAnchor = state.currentItem;
            foreach (var i in _selectedItems.ToList())
            {
                if (!state.selectedItems.Contains(i))
                {
                    SetItemSelected(i, false);
                }
            }
            foreach (var i in state.selectedItems)
            {
                SetItemSelected(i, true);
            }
            RestoreFocus();
            OnSelectionChanged();
        }

        class SelectionSnapshot
        {
            public HashSet<int> selectedItems = new HashSet<int>();
            public int anchorItem;
            public int currentItem;

            public SelectionSnapshot(ListView view)
            {
                if (view._selectedItems!=null)
                {
                    foreach (var i in view._selectedItems)
                    {
                        selectedItems.Add(i);
                    }
                }
                anchorItem = view._currentItem;
                currentItem = view._selectionAnchor;
            }
        }

        class ViewStateData
        {
            public Vector offset;
            public int currentIndex;
        }

        /// <summary>
        /// Get/set the scroll posion and current item
        /// </summary>
        public object ViewState
        {
            get
            {
                return new ViewStateData()
                {
                    offset = this.ContentOffset,
                    currentIndex = _currentItem,
                };
            }
            set
            {
                if (value==null)
                {
                    return;
                }
                // Only values from the ViewState getter can be passed in; anything else fails the
                // cast.
                var state = (ViewStateData)value;

                // The current item is set before the offset so its scroll-into-view is overridden
                // by the saved offset.
                MoveCurrentItem(state.currentIndex, SelectMode.Move);
                ContentOffset = state.offset;
            }
        }

        /// <summary>
        /// Get the list of active views
        /// </summary>
        public IEnumerable<ViewInfo> GetActiveViews()
        {
            return _activeViews;
        }


        #region IListLayoutSite Members

        void IListLayoutSite.UpdateContentSize()
        {
            ReflowContent();
        }

        void IListLayoutSite.PositionItems()
        {
            PositionActiveViews();
        }

        void IListLayoutSite.ReloadData()
        {
            ReloadData();
        }

        IListProvider IListLayoutSite.Provider => _provider;

        double IListLayoutSite.PixelScale => ContentView.PixelScale;

        Rectangle IListLayoutSite.ContentBounds => ContentView.ContentBounds;

        Size IListLayoutSite.MeasureItem(int a)
        {
            // Measure an item
            var view = _provider.GetItemView(a);
            if (view != null)
            {
                // A measured view goes to the retired pool so the next GetReusableView call can
                // reuse it, not build a new one.
                var sz = view.Measure(0, 0);
                _retiredViews.Add(view);
                return sz;
            }
            return Size.Empty;
        }

        #endregion

        /// <summary>
        /// Represents a single active view onscreen
        /// </summary>
        public class ViewInfo
        {
            /// <summary>
            /// The index of item
            /// </summary>
            public int Index;

            /// <summary>
            /// The view corresponding to the item, if currenlty onscreen
            /// </summary>
            public View View;
        }

        class NullListProvider : IListProvider
        {
            public int GetItemCount()
            {
                return 0;
            }

            public double GetItemHeight(int a)
            {
                return 10;
            }

            /// <summary>
            /// The empty provider reports zero items, so its view, header and click methods are
            /// never expected to be called.
            /// </summary>
            public View GetItemView(int a)
            {
                throw new NotImplementedException();
            }

            public bool IsHeaderItem(int a)
            {
                throw new NotImplementedException();
            }

            public void OnItemClicked(int a, PointerKind b)
            {
                throw new NotImplementedException();
            }

            public void SetList(ListView a)
            {
            }
        }

        /// <summary>
        /// Adapts a provider with simple move support to the full move interface
        /// </summary>
        partial class MoveSupportAdapter : IListProviderWithMoveSupport
        {
            ListView _listView;
            IListProviderWithSimpleMoveSupport _simpleProvider;

            public MoveSupportAdapter(ListView listView, IListProviderWithSimpleMoveSupport simpleProvider)
            {
                _listView = listView;
                _simpleProvider = simpleProvider;
            }

            public bool CanMove(IEnumerable<int> items)
            {
                return true;
            }

            public bool CanMove(IEnumerable<int> items, ref int target)
            {
                int position = target;
                // The target is copied into a local because a lambda cannot capture a ref
                // parameter. The whole move counts as allowed when any one item may move there;
                // Move then filters the items one by one.
                return items.Any(x => _simpleProvider.CanMove(x, position));
            }

            public void Move(IEnumerable<int> items, int target)
            {
                // Only move the items the provider accepts
                var itemsToMove = items.Where(x => _simpleProvider.CanMove(x, target)).ToList();
                if (itemsToMove.Count == 0)
                {
                    return;
                }

                // Wrapping every single-item MoveItem in one update block means layout, count
                // checks and SelectionChanged run only once, after the last step.
                _listView.StartUpdates();
                _simpleProvider.WillMove();
                foreach (var step in GetMoveSteps(itemsToMove, target))
                {
                    // Provider and view move in lock-step so the item count and indices in both
                    // agree at each step; EndUpdates throws if the counts differ.
                    _simpleProvider.Move(step.Item1, step.Item2);
                    _listView.MoveItem(step.Item1, step.Item2);
                }
                _simpleProvider.DidMove();
                _listView.EndUpdates();
            }

            /// <summary>
            /// Break a multi-item move into a sequence of single item moves
            /// </summary>
            IEnumerable<Tuple<int, int>> GetMoveSteps(IEnumerable<int> items, int startOffset)
            {
                // Each step moves one item to the insert point, then the later pending indices are
                // shifted to match the list after that move. Example: items {5,7} moving to 2 give
                // steps (5,2), then (7,3), since startOffset rises to 3 after the first item lands
                // above it.
                var pending = items.ToList();
                for (int i = 0; i < pending.Count; i++)
                {
                    int from = pending[i];
                    int to = startOffset;
                    // An insert point below the source is one too high once the source is removed,
                    // for example moving 1 to before 4 lands at 3.
                    if (from < to)
                    {
                        to--;
                    }

                    if (from != to)
                    {
                        yield return new Tuple<int, int>(from, to);
                    }

                    // Adjust the remaining items for the move just made
                    for (int j = i; j < pending.Count; j++)
                    {
                        // Pending indices after the old slot, up to and including the new one, shift
                        // down by one; indices outside that span keep their position.
                        if (pending[j] > from && pending[j] <= to)
                        {
                            pending[j] = pending[j] - 1;
                        }
                    }

                    // Items moved upward stack below one another, so the next one goes one place
                    // further down.
                    if (from > to)
                    {
                        startOffset++;
                    }
                }
            }
        }


        class ContentPanel : View
        {
            ListView _listView;
            

            public ContentPanel(ListView parent)
            {
                _listView = parent;
                ShouldClip = true;
            }

            /// <summary>
            /// Item views are rebuilt on a scale change because cached measurements are tied to the
            /// old scale.
            /// </summary>
            protected override void OnScaleChanged()
            {
                base.OnScaleChanged();

                // Recreate all layout items at new scale
                _listView.ReloadItems();
            }

            protected override Size OnMeasure(double a, double b)
            {
                // The panel measures as the full layout content size, so the list measures to its
                // content.
                return _listView._listLayout.ContentSize;
            }
        }



        #region Private Data

        IListLayout _listLayout;
        IListProvider _provider;
        View _insertMarkerView;

        Gravity _insertGravity = Gravity.Top;

        List<ViewInfo> _activeViews = new List<ViewInfo>();     // Active views indexed by list index
        List<View> _retiredViews = new List<View>();            // Discard list
        List<ViewInfo> _newActiveViews = new List<ViewInfo>();  // Under construction views
        int _insertPosition = -1;
        int _selectionAnchor = InvalidItem;
        int _selectionBeforeUpdate = InvalidItem;

        List<int> _selectAfterUpdate;

        /// <summary>
        /// -1 marks no item for the current item, anchor and insert position.
        /// </summary>
        const int InvalidItem = -1;

        bool _multiSelect;
        bool _clearSelectionOnTap;

        int _currentItem = InvalidItem;
        HashSet<int> _selectedItems = new HashSet<int>();

        int _updateCount;
        bool _hasSelectAfterUpdate;
        bool _inUpdateEnd;

        double? _maxMeasuredHeight;
        /// <summary>
        /// Counter, not a flag, because MoveCurrentItem, SetItemSelected and RestoreFocus nest
        /// inside one another.
        /// </summary>
        int _inPositionActiveViews;


        int _clickTrackPointer = -1;
        int _dragTrackPointer = -1;

        Vector _dragStartPos;
        bool _dragging;

        int _activeLongPress = -1;
        Presence _oldFocusPresence;

        #endregion
    }
}

/*
 * Shows a horizontally scrolling strip of item views from an IPagerDataSource. Views are created
 * only for items inside the viewport, and the rest are handed back through RecycleView into a
 * type-matched cache. _scrollPos is the content x at the pager's left edge. LayoutSubviews shifts
 * the item container by it and rebuilds the visible set, while drags, flings, wheel, keys, a
 * spring animation and an autoscroll timer change it. A selected index and a separate focused
 * index choose the item to centre. Width changes go through BeginLayoutBatch and EndLayoutBatch,
 * which recompute the cached total width when the outermost batch closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;

internal partial class HorizontalPager : View
{
	/// <summary>
	/// Resistance factor passed to OverscrollAnimation.Resist when a drag goes past the first or
	/// last item.
	/// </summary>
	const double OverscrollFactor = 250;
	/// <summary>
	/// Release speed, in VelocityCalculator units, above which a drag ends in a fling.
	/// </summary>
	const float FlickVelocityThreshold = 2f;
	const double WheelScrollAmount = 70;

	/// <summary>
	/// Auto-select mode: when set, losing all focus drops the focused index and re-centres on the
	/// selection.
	/// </summary>
	bool _animateSizeOnSelection;
	/// <summary>
	/// Index of the item holding keyboard focus, or -1; when set it overrides _selectionIndex for
	/// centring and its view is always laid out.
	/// </summary>
	int _selectionFocusedIndex = -1;
	View _placeholderView;
	int _selectionIndex = -1;
	IPagerDataSource _dataProvider;
	Spring _scrollPosAnimation;
	Timer _autoscrollTimer;
	bool _autoscroll = true;
	int _touchId = -1;
	Vector _touchPos;
	double _touchScrollStart;
	View _touchOriginalTarget;
	/// <summary>
	/// Set at touch start if a fling was running, or once the drag passes the threshold; from then
	/// on the touch scrolls instead of being replayed as a tap.
	/// </summary>
	bool _touchHadScrollAnimation;
	OverscrollAnimation _scrollOverscrollAnimation;
	VelocityCalculator _velocityCalculator = new VelocityCalculator();
	EdgeInsets _itemMargins = EdgeInsets.Zero;
	double _spacing;
	/// <summary>
	/// Nesting depth of layout batches; _totalWidth is recomputed only when it returns to zero.
	/// </summary>
	int _batchedChangeCount;
	/// <summary>
	/// Content x at the pager's left edge; negative values leave space before the first item.
	/// </summary>
	double _scrollPos;
	View _visibleItemContainer = new View() { TakesFocus = true };
	double _totalWidth;
	bool _inUpdate;
	/// <summary>
	/// Widths cached from the data source; its Count serves as the item count in most methods.
	/// </summary>
	List<double> _itemWidths = new List<double>();
	/// <summary>
	/// Slots currently laid out; LayoutSubviews fills _newVisibleItems, recycles what is left here,
	/// then swaps the lists.
	/// </summary>
	List<ItemSlot> _visibleItems = new List<ItemSlot>();
	List<View> _recycleCache = new List<View>();
	List<ItemSlot> _newVisibleItems = new List<ItemSlot>();

	public HorizontalPager()
	{
		Height = 100;
		Width = -1;
		TakesFocus = true;
		_dataProvider = new EmptyDataSource();
		SubViews.Add(_visibleItemContainer);
	}

	/// <summary>
	/// Centring depends on Bounds.Width, so the scroll position is recomputed without animation
	/// whenever bounds change.
	/// </summary>
	protected override void OnBoundsChanged()
	{
		UpdateScrollPos(false);
		base.OnBoundsChanged();
	}

	public override void OnFocusPresenceChanged()
	{
		base.OnFocusPresenceChanged();

		// Focus left the pager entirely: forget the focused item and spring back to the selection.
		if (FocusPresence == Presence.None && _animateSizeOnSelection)
		{
			_selectionFocusedIndex = -1;
			UpdateScrollPos(true);
			OnLayoutChanged();
		}
	}

	public bool GetAutoSelect()
	{
		return _animateSizeOnSelection;
	}

	public void SetAutoSelect(bool animate)
	{
		_animateSizeOnSelection = animate;
		if (animate)
		{
			UpdateScrollPos(true);
			OnLayoutChanged();
		}
	}

	public override void OnChildFocus(View view)
	{
		base.OnChildFocus(view);

		// LayoutSubviews sets _inUpdate while it adds, focuses and removes item views, so those
		// focus moves don't rewrite _selectionFocusedIndex.
		if (_inUpdate)
		{
			return;
		}

		// Focus in a view outside every item, such as the container, leaves no focused index.
		_selectionFocusedIndex = -1;
		foreach (var vi in _visibleItems)
		{
			if (vi.Container == view || vi.Container.IsSuperviewOf(view))
			{
				_selectionFocusedIndex = vi.Index;
				break;
			}
		}
	}

	/// <summary>
	/// With no items, focus goes to the container; otherwise the focused index becomes the
	/// selection, or 0, and the next layout calls TakeFocus on that item's view.
	/// </summary>
	public override bool TakeFocus()
	{
		if (_itemWidths.Count == 0)
		{
			return _visibleItemContainer.TakeFocus();
		}

		_selectionFocusedIndex = _selectionIndex == -1 ? 0 : _selectionIndex;
		OnLayoutChanged();
		Invalidate();
		return true;
	}

	public View GetHeaderView()
	{
		return _placeholderView;
	}

	public void SetHeaderView(View view)
	{
		_placeholderView?.RemoveFromSuperview();

		_placeholderView = view;

		if (_placeholderView != null)
		{
			// Placed before the item container in SubViews; LayoutSubviews sizes it to the bounds
			// and sets Gone once items exist.
			SubViews.Insert(0, _placeholderView);
		}

		OnLayoutChanged();
	}

	public IPagerDataSource GetDataSource()
	{
		return _dataProvider;
	}

	public void SetDataSource(IPagerDataSource provider)
	{
		_dataProvider = provider;

		ReloadItems();
	}

	public int GetSelectedIndex()
	{
		return _selectionIndex;
	}

	public void SetSelectedIndex(int index)
	{
		// Out-of-range values clear the selection rather than throw.
		if (index < 0 || index >= _itemWidths.Count)
			index = -1;

		if (_selectionIndex == index)
			return;

		BeginLayoutBatch();
		_selectionIndex = index;

		// While an item holds focus, the focused index follows the new selection so centring
		// targets it.
		if (_selectionFocusedIndex >= 0)
			_selectionFocusedIndex = index;

		UpdateScrollPos(true);

		EndLayoutBatch();
	}

	private double CalcScrollPosForIndex(int index)
	{
		if (index < 0)
			index = 0;
		if (index >= _itemWidths.Count)
			index = _itemWidths.Count - 1;

		if (index < 0)
			return 0;

		// Puts the item's centre at the pager's centre. Example: bounds 400, item offset 240,
		// width 100 gives 240 + 50 - 200 = 90. Indices are clamped first; with no items it returns
		// 0.
		return -((Bounds.Width / 2) - (CalcOffsetForIndex(index) + _itemWidths[index] / 2));
	}


	public EdgeInsets GetContentInsets()
	{
		return _itemMargins;
	}

	public void SetContentInsets(EdgeInsets margins)
	{
		_itemMargins = margins;
		OnLayoutChanged();
	}

	public double GetItemSpacing()
	{
		return _spacing;
	}

	public void SetItemSpacing(double spacing)
	{
		_spacing = spacing;
		OnLayoutChanged();
	}

	/// <summary>
	/// The data source must already hold the new items: widths are re-read and every visible view
	/// is recycled so the next layout recreates them.
	/// </summary>
	public void ReloadItems()
	{
		BeginLayoutBatch();

		_itemWidths.Clear();
		for (int i = 0; i < _dataProvider.GetCount(); i++)
		{
			_itemWidths.Add(_dataProvider.GetItemSize(i));
		}

		for (int i = _visibleItems.Count - 1; i >= 0; i--)
		{
			RecycleViewAt(i);
		}

		EndLayoutBatch();
	}

	public void RefreshItem(int index)
	{
		BeginLayoutBatch();
		RemoveItem(index);
		InsertItem(index);
		EndLayoutBatch();
	}

	/// <summary>
	/// The data source must already contain the item, since its width is read here; visible slots
	/// at or after index shift up to keep pointing at the same data.
	/// </summary>
	public void InsertItem(int index)
	{
		BeginLayoutBatch();

		_itemWidths.Insert(index, _dataProvider.GetItemSize(index));

		for (int i = _visibleItems.Count - 1; i >= 0; i--)
		{
			if (_visibleItems[i].Index >= index)
				_visibleItems[i].Index++;
		}

		EndLayoutBatch();
	}

	public void RemoveItem(int index)
	{
		BeginLayoutBatch();

		// The removed item's slot is recycled and later slots shift down by one.
		_itemWidths.RemoveAt(index);

		for (int i = _visibleItems.Count - 1; i >= 0; i--)
		{
			var vi = _visibleItems[i];
			if (vi.Index == index)
				RecycleViewAt(i);
			else if (vi.Index > index)
				vi.Index--;
		}

		EndLayoutBatch();
	}

	public void BeginLayoutBatch()
	{
		_batchedChangeCount++;
	}

	public void EndLayoutBatch()
	{
		_batchedChangeCount--;
		if (_batchedChangeCount == 0)
		{
			// Example: widths 100 and 150 with spacing 10 give 260.
			_totalWidth = _itemWidths.Sum();
			if (_itemWidths.Count > 0)
				_totalWidth += _spacing * (_itemWidths.Count - 1);
			OnLayoutChanged();
		}
	}

	/// <summary>
	/// Removes and returns the first cached view whose runtime type is exactly T, so subclasses
	/// don't match; null when none matches.
	/// </summary>
	public T DequeueRecycledView<T>() where T : View
	{
		for (int i = 0; i < _recycleCache.Count; i++)
		{
			var v = _recycleCache[i];
			if (v.GetType() == typeof(T))
			{
				_recycleCache.RemoveAt(i);
				return (T)v;
			}
		}

		return null;
	}

	/// <summary>
	/// Detaches the view, lets the data source reset it, keeps it for DequeueRecycledView, then
	/// drops the slot.
	/// </summary>
	void RecycleViewAt(int index)
	{
		_visibleItems[index].Container.RemoveFromSuperview();
		_dataProvider.RecycleView(_visibleItems[index].Container);
		_recycleCache.Add(_visibleItems[index].Container);
		_visibleItems.RemoveAt(index);
	}

	/// <summary>
	/// Boundaries sit mid-gap. Example: widths 100, 100, spacing 20: x 105 gives 0 (below 110), x
	/// 115 gives 1. Negative x gives -1; x past the last item gives the count.
	/// </summary>
	public int GetItemIndexAt(double xPos)
	{
		if (_dataProvider == null)
			return -1;

		if (xPos < 0)
			return -1;

		double offset = 0;
		int count = _itemWidths.Count;
		for (int i = 0; i < count; i++)
		{
			double width = _itemWidths[i];
			if (xPos < offset + width + _spacing / 2)
				return i;
			offset += width + _spacing;
		}

		return count;
	}

	/// <summary>
	/// Content x of an item's left edge: data source widths plus spacing summed over all earlier
	/// items.
	/// </summary>
	double CalcOffsetForIndex(int index)
	{
		if (index < 0)
			return 0;
		if (index > _dataProvider.GetCount())
			return _dataProvider.GetCount();

		double offset = 0;
		for (int i = 0; i < index; i++)
		{
			offset += _dataProvider.GetItemSize(i) + _spacing;
		}
		return offset;
	}

	ItemSlot FindAndRemoveVisibleItemWithIndex(int index)
	{
		for (int i = 0; i < _visibleItems.Count; i++)
		{
			var vi = _visibleItems[i];
			if (vi.Index == index)
			{
				_visibleItems.RemoveAt(i);
				return vi;
			}
		}

		return null;
	}

	ItemSlot FindAndRemoveRecyledViewAtIndex(int index)
	{
		for (int i = 0; i < _visibleItems.Count; i++)
		{
			var vi = _visibleItems[i];
			if (vi.Index == index)
			{
				_visibleItems.RemoveAt(i);
				return vi;
			}
		}

		return null;
	}

	/// <summary>
	/// Reuses the item's current slot if it was visible, else asks the data source for a view, and
	/// adds it to _newVisibleItems; returns the width even without a view so layout still advances.
	/// </summary>
	double AddVisibleItem(int index, double offset)
	{
		var vi = FindAndRemoveVisibleItemWithIndex(index);
		if (vi == null)
		{
			vi = FindAndRemoveRecyledViewAtIndex(index);
			if (vi != null)
			{
				SubViews.Add(vi.Container);
			}
		}

		if (vi == null)
		{
			var view = _dataProvider.CreateView(index);
			if (view != null)
			{
				vi = new ItemSlot { Index = index, Container = view };
			}
		}

		double width = _dataProvider.GetItemSize(index);

		if (vi != null)
		{
			if (vi.Container.Superview == null)
			{
				_visibleItemContainer.SubViews.Add(vi.Container);
			}

			vi.Container.Frame = new Rectangle(offset, 0, width, _visibleItemContainer.Bounds.Height);
			_newVisibleItems.Add(vi);
		}

		// Skipped when CreateView returned null, leaving that index without a view.
		if (vi != null)
		{
			vi.Container.StateSelected = index == _selectionIndex;

			// Keeps keyboard focus on the focused item's view as it is moved or re-created.
			if (index == _selectionFocusedIndex)
				vi.Container.TakeFocus();
		}

		return width;
	}

	protected override void OnAnimationTimer()
	{
		if (_scrollPosAnimation == null)
		{
			WantsAnimationTimer = false;
			return;
		}

		// Once the spring stops advancing, snap to its end value and stop the timer.
		if (_scrollPosAnimation.ShouldAdvance)
		{
			_scrollPosAnimation.Advance(AnimationTimer.ElapsedTime);
			_scrollPos = _scrollPosAnimation.CurrentValue;
		}
		else
		{
			_scrollPos = _scrollPosAnimation.EndValue;
			_scrollPosAnimation = null;
			WantsAnimationTimer = false;
		}

		OnLayoutChanged();
		Invalidate();
	}

	// Autoscroll

	void ResetAutoScroll()
	{
		if (!_autoscroll)
			return;

		if (_autoscrollTimer == null)
		{
			_autoscrollTimer = new Timer(3.0, AutoscrollTimerTriggered);
		}

		// Stop then Start restarts the countdown; when it fires, AutoscrollTimerTriggered springs
		// back to the selected or focused item.
		_autoscrollTimer.Stop();
		_autoscrollTimer.Start();
	}

	/// <summary>
	/// True enables autoscroll and restarts its timer; false disables it and stops the timer.
	/// </summary>
	void StopAutoscroll(bool autoscroll)
	{
		_autoscroll = autoscroll;

		if (autoscroll)
		{
			ResetAutoScroll();
		}
		else
		{
			if (_autoscrollTimer != null)
				_autoscrollTimer.Stop();
		}
	}

	void UpdateScrollPos(bool animate)
	{
		// Drags and flings own _scrollPos, so re-centring waits until they finish.
		if (_touchId != -1 || _scrollOverscrollAnimation != null)
		{
			return;
		}

		double newSelectedPos = CalcScrollPosForIndex(_selectionFocusedIndex == -1 ? _selectionIndex : _selectionFocusedIndex);
		if (!animate || _scrollPos == newSelectedPos)
		{
			if (_scrollPos != newSelectedPos)
			{
				_scrollPos = newSelectedPos;
				OnLayoutChanged();
			}

			ClearScrollAnimation();
			return;
		}

		// An existing spring is only retargeted, keeping its current value.
		if (_scrollPosAnimation == null)
		{
			_scrollPosAnimation = OverscrollAnimation.CreateBounceBackSpring();
			_scrollPosAnimation.CurrentValue = _scrollPos;
		}
		_scrollPosAnimation.EndValue = newSelectedPos;

		WantsAnimationTimer = true;
		return;
	}

	void ClearScrollAnimation()
	{
		if (_scrollPosAnimation != null)
		{
			WantsAnimationTimer = false;
			_scrollPosAnimation = null;
		}
	}

	public override void LayoutSubviews()
	{
		base.LayoutSubviews();

		_inUpdate = true;
		if (_placeholderView != null)
		{
			_placeholderView.Frame = Bounds;
			_placeholderView.Gone = _itemWidths.Count != 0;
		}

		// Shifting the container by -_scrollPos scrolls every item view at once; insets shrink it
		// vertically.
		_visibleItemContainer.Frame = new Rectangle(-_scrollPos, _itemMargins.Top, _totalWidth,
			Bounds.Height - _itemMargins.TotalHeight);

		// Find first visible option
		int index = GetItemIndexAt(_scrollPos);
		if (index < 0)
			index = 0;
		double offset = CalcOffsetForIndex(index);

		// Insert/recycle visible items
		if (_newVisibleItems.Count > 0)
			throw new InvalidOperationException(StringTable2.cca(-1952117302));
		// Viewport right edge in content coordinates; items are added until one starts beyond it.
		double boundsWidth = _scrollPos + Bounds.Width;
		int c = _dataProvider.GetCount();
		bool encounteredandFocusedItem = false;

		while (offset <= boundsWidth && index < c)
		{
			if (index == _selectionFocusedIndex)
			{
				encounteredandFocusedItem = true;
			}

			var width = AddVisibleItem(index, offset);
			offset += width + _spacing;
			index++;
		}

		// We must always add the selection focus item otherwise it can get lost
		if (_selectionFocusedIndex != -1 && !encounteredandFocusedItem)
		{
			AddVisibleItem(_selectionFocusedIndex, CalcOffsetForIndex(_selectionFocusedIndex));
		}

		// Recycle remaining items
		for (int i = _visibleItems.Count - 1; i >= 0; i--)
		{
			RecycleViewAt(i);
		}

		// The rebuilt list becomes current and the emptied old list is reused as scratch next
		// pass.
		var t = _visibleItems;
		_visibleItems = _newVisibleItems;
		_newVisibleItems = t;

		_inUpdate = false;
	}

	protected override void OnSubViewKeyEvent(View originalTarget, Key key)
	{
		if (key.EventKind == KeyEventKind.Down)
		{
			// From -1, Left and Right both land on 0, focusing the first item.
			int newIndex = _selectionFocusedIndex;
			switch (key.KeyCode)
			{
				case 37: // Left
					newIndex--;
					if (newIndex < 0)
						newIndex = 0;
					break;

				case 39: // Right
					newIndex++;
					break;

				case 36: // Home
					newIndex = 0;
					break;

				case 35: // End
					newIndex = _itemWidths.Count - 1;
					break;
			}

			// This drops Right past the last item and End on an empty pager.
			if (newIndex != _selectionFocusedIndex && newIndex >= 0 && newIndex < _itemWidths.Count)
			{
				BeginLayoutBatch();
				_selectionFocusedIndex = newIndex;
				UpdateScrollPos(true);
				EndLayoutBatch();
			}
		}

		base.OnSubViewKeyEvent(originalTarget, key);
	}

	// Event handlers
	bool StartTrackPointer(int pointerId, Vector position, View originalTarget)
	{
		if (_touchId != -1)
			return false;

		_touchId = pointerId;
		_touchPos = position;
		_touchScrollStart = _scrollPos;
		_touchHadScrollAnimation = _scrollOverscrollAnimation != null;
		_touchOriginalTarget = originalTarget;

		_velocityCalculator.Reset();
		_velocityCalculator.Update(position);

		StopAutoscroll(false);

		// Touching during a fling captures at once so it stops the fling rather than tapping;
		// otherwise the pointer is only tracked until it moves far enough.
		if (_touchHadScrollAnimation)
		{
			CapturePointer(pointerId);
		}
		else
		{
			TrackPointer(pointerId);
		}

		// This also re-enables autoscroll; a timer tick mid-drag does nothing because
		// UpdateScrollPos returns while _touchId is set.
		ClearScrollOverscrollAnimation();

		return true;
	}

	void UpdateTrackPointer(int pointerId, Vector position)
	{
		if (pointerId != _touchId)
			return;

		_velocityCalculator.Update(position);

		if (!_touchHadScrollAnimation)
		{
			if (Math.Abs(position.X - _touchPos.X) < SystemMetrics.TouchDragArea)
				return;

			CapturePointer(pointerId);
			_touchHadScrollAnimation = true;
		}

		// Moving the pointer left increases _scrollPos; beyond either end Resist damps the
		// distance.
		double scrollPos = _touchScrollStart + _touchPos.X - position.X;

		double newScrollPos = OverscrollAnimation.Resist(MinScrollPos(), MaxScrollPos(), scrollPos, OverscrollFactor);
		scrollPos = newScrollPos;

		if (scrollPos != _scrollPos)
		{
			_scrollPos = scrollPos;
			OnLayoutChanged();
			Invalidate();
		}
	}

	void EndTrackPointer(int pointerId, Vector position)
	{
		if (pointerId != _touchId)
			return;

		var touchOriginalTarget = _touchOriginalTarget;
		_touchId = -1;
		_touchOriginalTarget = null;

		// A touch that never became a drag is replayed as Down and Up at the original point on the
		// view it hit.
		if (!_touchHadScrollAnimation && touchOriginalTarget != null)
		{
			position = ConvertCoordsTo(touchOriginalTarget, _touchPos);
			touchOriginalTarget.DoPointerEvent(PointerEvent.Down, _touchId, position);
			touchOriginalTarget.DoPointerEvent(PointerEvent.Up, _touchId, position);
			return;
		}

		// Past either end or released fast, a fling starts with the pointer velocity negated,
		// bounded by the end positions; otherwise the pager rests until autoscroll springs it
		// back.
		if (OverscrollNeeded() || Math.Abs(_velocityCalculator.HorizontalVelocity) > FlickVelocityThreshold)
		{
			_scrollOverscrollAnimation = new OverscrollAnimation();
			_scrollOverscrollAnimation.Update += ScrollOverscrollAnimationTick;
			_scrollOverscrollAnimation.Init(_scrollPos, -_velocityCalculator.HorizontalVelocity,
				MinScrollPos(), MaxScrollPos(), 1);
			return;
		} else
		{
			StopAutoscroll(true);
		}
	}

	private void ClearScrollOverscrollAnimation()
	{
		if (_scrollOverscrollAnimation != null)
		{
			_scrollOverscrollAnimation.Dispose();
			_scrollOverscrollAnimation = null;
		}

		StopAutoscroll(true);
	}

	/// <summary>
	/// Centres the first item, e.g. bounds 400, first width 100 gives -150, matching
	/// CalcScrollPosForIndex(0).
	/// </summary>
	double MinScrollPos()
	{
		double offset = Bounds.Width / 2;
		if (_dataProvider.GetCount() > 0)
			offset -= _dataProvider.GetItemSize(0) / 2;
		return -offset;
	}

	/// <summary>
	/// Centres the last item: total width minus half the bounds minus half the last width.
	/// </summary>
	double MaxScrollPos()
	{
		double offset = _totalWidth - Bounds.Width / 2;
		if (_dataProvider.GetCount() > 0)
			offset -= _dataProvider.GetItemSize(_dataProvider.GetCount() - 1) / 2;
		return offset;
	}

	bool OverscrollNeeded()
	{
		if (_scrollPos < MinScrollPos())
			return true;

		if (_scrollPos > MaxScrollPos())
			return true;

		return false;
	}

	void CancelTrackPointer(int pointerId, Vector position)
	{
		if (pointerId != _touchId)
			return;

		_touchId = -1;
		_touchOriginalTarget = null;
	}

	protected override void OnPointerEvent(PointerEvent eventType, int pointerId, Vector position)
	{
		switch (eventType)
		{
			case PointerEvent.Move:
				UpdateTrackPointer(pointerId, position);
				break;

			case PointerEvent.Up:
				EndTrackPointer(pointerId, position);
				break;

			case PointerEvent.Lost:
			case PointerEvent.Cancel:
				CancelTrackPointer(pointerId, position);
				break;
		}

		base.OnPointerEvent(eventType, pointerId, position);
	}

	protected override bool OnPreviewPointerEvent(View view, PointerEvent eventType, int pointerId, Vector position)
	{
		if (eventType == PointerEvent.Down || eventType == PointerEvent.DownClick)
		{
			if (view == _visibleItemContainer)
			{
				_visibleItemContainer.TakeFocus();
			}
		}

		// Left-mouse down or touch down starts tracking in pager coordinates and reports the event
		// handled without calling base.
		if ((GetPointerKind(pointerId) == PointerKind.MouseLeft && eventType == PointerEvent.Down) || eventType == PointerEvent.TouchDown)
		{
			if (StartTrackPointer(pointerId, view.ConvertCoordsTo(this, position), view))
				return true;
		}

		return base.OnPreviewPointerEvent(view, eventType, pointerId, position);
	}

	public override void OnWheel(Vector position, Vector wheel)
	{
		// Ignored while the spring or a fling runs.
		if (WantsAnimationTimer || _scrollOverscrollAnimation != null)
			return;

		double axis = wheel.X == 0 ? wheel.Y : wheel.X;
		// Horizontal wheel wins if non-zero. Example: wheel Y 1 at PixelScale 2 moves -35, then
		// clamps with no overscroll.
		double newScrollPos = _scrollPos + -axis * WheelScrollAmount / _visibleItemContainer.PixelScale;

		if (newScrollPos < MinScrollPos())
			newScrollPos = MinScrollPos();
		if (newScrollPos > MaxScrollPos())
			newScrollPos = MaxScrollPos();

		if (newScrollPos != _scrollPos)
		{
			_scrollPos = newScrollPos;
			OnLayoutChanged();
			Invalidate();
		}

		ResetAutoScroll();
	}

	void AutoscrollTimerTriggered(Timer timer)
	{
		UpdateScrollPos(true);
	}

	void ScrollOverscrollAnimationTick()
	{
		_scrollPos = _scrollOverscrollAnimation.Value;
		OnLayoutChanged();
		Invalidate();

		// Once the fling stops running, dispose it and re-enable autoscroll.
		if (_scrollOverscrollAnimation.State != AnimationState.Running)
		{
			_scrollOverscrollAnimation.Dispose();
			_scrollOverscrollAnimation = null;

			StopAutoscroll(true);
		}
	}
}

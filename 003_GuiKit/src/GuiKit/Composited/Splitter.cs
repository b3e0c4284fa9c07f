/*
 * Stacks its visible subviews in one row or column with a thin gap between neighbours, and lets
 * the user drag a gap to resize the views beside it. LayoutSubviews gives views sized -1 the space
 * that fixed-size views and gaps leave over, and always stretches the last visible view to the far
 * edge. HitTest and IsHit claim a pointer that lands within a few units of a gap. On press, Target
 * and GetUsableItem pick the view to resize, and Drag events then rewrite that view's Width or
 * Height, or hide it by setting Gone. The drag fields are filled on press and cleared on release
 * or cancel.
 */
using System;
using System.Linq;
using KitVisibility = GuiKit.Visibility;

namespace GuiKit.Composited
{
	public class Splitter : View
	{
		/// <summary>
		/// Axis the subviews are stacked along: Vertical resizes heights, Horizontal resizes
		/// widths.
		/// </summary>
		Orientation _direction;
		bool _hideResizableArea;
		/// <summary>
		/// Pointer position at press; each drag step measures its delta from here, not from the
		/// previous step.
		/// </summary>
		Vector _dragStart;
		/// <summary>
		/// Size along the split axis of the resized view at press, or 0 when that view was gone, so
		/// dragging a hidden view back out grows it from nothing.
		/// </summary>
		double _initialWidth;
		/// <summary>
		/// Frame size at press, kept even when the view was gone; it is written back to Width or
		/// Height when a drag hides the view.
		/// </summary>
		double _initialWidthp;
		View _currentResizableSubView;
		/// <summary>
		/// True when the resized view lies before the grabbed gap, so moving right or down grows
		/// it; false flips the sign of the delta.
		/// </summary>
		bool _currentResizableIsPrevious;
		bool _currentResizableGone;
		/// <summary>
		/// -1 while no drag is active; a new press starts a drag only in that state.
		/// </summary>
		int _currentDraggingPointerId = -1;

		public Splitter(Orientation orientation = Orientation.Horizontal)
		{
			AutomationHidden = true;
			_direction = orientation;
			Width = -1;
			Height = -1;
			Background = Color.Black;
		}

		protected override void OnLayoutContentChanged()
		{
			OnLayoutChanged();
			Invalidate();
		}

		public override void LayoutSubviews()
		{
			base.LayoutSubviews();

			if (Superview != null)
				Superview.Invalidate();

			var scale = PixelScale;
			double _thicknessInPixels = 1.0;
			// Thickness of each gap left between neighbouring frames.
			double _thickness = _thicknessInPixels.Snap(scale);

			// Size out each of the views
			var subViews = SubViews.Where(a => !a.Gone).ToList();

			// Special case, a single subview fills the whole area
			if (subViews.Count == 1)
			{
				subViews[0].Frame = Bounds;
				return;
			}

			if (subViews.Count == 0)
				return;

			// With zero width or height the method returns early and the old frames stay as they
			// were.
			if (this.Bounds.Height == 0 || this.Bounds.Width == 0)
				return;

			// n visible views leave n - 1 gaps.
			double totalThickness = (subViews.Count - 1) * _thickness;

			var rect = Bounds;
			if (_direction == Orientation.Vertical)
			{
				// Despite its name this sums the snapped sizes of the fixed-size views (not -1),
				// the last view included even though it is stretched later.
				var heightInStars = subViews.Where(a => a.Height != -1).Sum(a => a.Height.Snap(scale));
				double heightForStars = Bounds.Height - heightInStars - totalThickness;
				if (heightForStars < 0)
					heightForStars = 0;
				for (int i = 0; i < subViews.Count; i++)
				{
					var view = subViews[i];
					// Set the height of the item
					if (i == subViews.Count - 1)
						rect.Bottom = Bounds.Bottom;
					else if (view.Height == -1)
						rect.Height = heightForStars.Snap(scale);
					else
						rect.Height = view.Height;

					view.Frame = rect;
					// The next view starts one gap below the pixel-aligned bottom of this one.
					rect.Top = view.PixelAlignedFrame.Bottom + _thickness;
				}
			}
			else
			{
				// Calculate widths
				var widthInStars = subViews.Where(a => a.Width != -1).Sum(a => a.Width.Snap(scale));
				double widthForStars = Bounds.Width - widthInStars - totalThickness;
				if (widthForStars < 0)
					widthForStars = 0;
				for (int i = 0; i < subViews.Count; i++)
				{
					var view = subViews[i];
					// Set the width of the item
					if (i == subViews.Count - 1)
						rect.Right = Bounds.Right;
					else if (view.Width == -1)
						rect.Width = widthForStars;
					else
						rect.Width = view.Width;

					view.Frame = rect;
					rect.Left = rect.Right + _thickness;
				}
			}
		}

		public override View HitTest(PointerKind pk, Vector point, bool excludeDisabled)
		{
			if (Visibility != KitVisibility.Visible)
				return null;

			if (!Frame.Contains(point))
				return null;

			// The point is converted to local coordinates, matching subview frames, before the gap
			// test; a miss falls through to the normal child hit test.
			if (IsHit(pk, (point - Frame.TopLeft) / ContentScale))
				return this;
			return base.HitTest(pk, point, excludeDisabled);
		}

		public bool CanHideResizableView
		{
			get { return _hideResizableArea;  }
			set { _hideResizableArea = value;  }
		}

		bool IsHit(PointerKind a, Vector b)
		{
			// Distance in units from a gap that still counts as a hit; touch gets a wider band
			// than other pointers.
			double fuzziness = 4;
			if (a == PointerKind.Touch)
				fuzziness = 10;

			for (int i = 0; i < SubViews.Count; i++)
			{
				var view = SubViews[i];
				if (view.Gone)
					continue;
				// Checks the gap before this view; the index is into all SubViews, so a gone
				// neighbour still lets the edge count.
				if (i > 0)
				{
					if (_direction == Orientation.Vertical)
					{
						if (Math.Abs(b.Y - view.Frame.Top) < fuzziness)
							return true;
					}
					else
					{
						if (Math.Abs(b.X - view.Frame.Left) < fuzziness)
							return true;
					}
				}

				if (i < SubViews.Count - 1)
				{
					if (_direction == Orientation.Vertical)
					{
						if (Math.Abs(b.Y - view.Frame.Bottom) < fuzziness)
							return true;
					}
					else
					{
						if (Math.Abs(b.X - view.Frame.Right) < fuzziness)
							return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the neighbour of the gap near b that a drag should resize, and sets isPrevious
		/// to whether it lies before that gap. A fixed-size view next to a -1 view is preferred, so
		/// the view that takes up the leftover space is not resized directly.
		/// </summary>
		View Target(PointerKind a, Vector b, out bool isPrevious)
		{
			double fuzziness = 4;
			if (a == PointerKind.Touch)
				fuzziness = 10;

			// Stays true until a view sized -1 has been passed; after that, gaps resize the view
			// on their far side.
			isPrevious = true;

			for (int i = 0; i < SubViews.Count; i++)
			{
				var view = SubViews[i];
				if (view.Gone)
					continue;
				if (i > 0)
				{
					if (_direction == Orientation.Vertical)
					{
						if (Math.Abs(b.Y - view.Frame.Top) < fuzziness)
						{
							// Example: fixed A, fill B, fixed C. At the A|B gap B is -1, so A is
							// returned; at the B|C gap a fill has been passed, so C is returned
							// with isPrevious false.
							if (view.Height == -1 || isPrevious)
								return SubViews[i - 1];
							else
								return view;
						}
					}
					else
					{
						if (Math.Abs(b.X - view.Frame.Left) < fuzziness)
						{
							if (view.Width == -1 || isPrevious)
								return SubViews[i - 1];
							else
								return view;
						}
					}
				}

				if (i < SubViews.Count - 1)
				{
					if (_direction == Orientation.Vertical)
					{
						if (Math.Abs(b.Y - view.Frame.Bottom) < fuzziness)
						{
							if (view.Height == -1 || !isPrevious)
							{
								isPrevious = false;
								return SubViews[i + 1];
							}
							else
								return view;
						}
					}
					else
					{
						if (Math.Abs(b.X - view.Frame.Right) < fuzziness)
						{
							if (view.Width == -1 || !isPrevious)
							{
								isPrevious = false;
								return SubViews[i + 1];
							}
							else
								return view;
						}
					}
				}
				if (_direction == Orientation.Vertical)
				{
					if (view.Height == -1)
						isPrevious = false;
				}
				else
				{
					if (view.Width == -1)
						isPrevious = false;
				}
			}
			return null;
		}

		double GetPixelSize(View subview)
		{
			if (_direction == Orientation.Vertical)
				return subview.Height;
			else
				return subview.Width;
		}

		/// <summary>
		/// Starts at the view Target chose and walks past gone views toward the gap's far side, so
		/// a drag resizes a view that is actually shown.
		/// </summary>
		View GetUsableItem(View originalView, bool isPrevious)
		{
			var index = SubViews.IndexOf(originalView);
			var originalIndex = index;

			// With Shift held, a gone view next to the gap can be chosen instead, so dragging can
			// bring it back.
			bool isMod = Keyboard.IsKeyPressed(KeyCode.SHIFT);

			// Look for first non-gone view.
			if (isPrevious)
			{
				for (; index > 0 && SubViews[index].Gone; index--)
					;

				// Only a gone neighbour with a fixed size is picked, because a -1 size gives no
				// width to restore.
				if (isMod && (index + 1) < SubViews.Count && SubViews[index + 1].Gone && GetPixelSize(SubViews[index + 1]) != -1)
					index++;
			}
			else
			{
				for (; (index + 1) < SubViews.Count && SubViews[index].Gone; index++)
					;

				// Steps back onto the last gone view that the walk skipped.
				if (isMod && index > originalIndex)
					index--;
			}

			return SubViews[index];
		}

		bool CanHide(View view)
		{
			if (_direction == Orientation.Vertical)
			{
				return view.MinHeight < view.MaxHeight;
			}
			else
			{
				return view.MinWidth < view.MaxWidth;
			}
		}

		public override void OnSetCursor(Vector pt)
		{
			Cursor.Kind = _direction == Orientation.Vertical ? CursorKind.ResizeVertical : CursorKind.ResizeHorizontal;
		}

		protected override void OnPointerEvent(PointerEvent e, int pointerId, Vector pt)
		{
			switch (e)
			{
				case PointerEvent.PrimaryDown:
				case PointerEvent.PrimaryDouble:
					if (_currentDraggingPointerId == -1)
					{
						_dragStart = pt;
						_currentResizableSubView = Target(GetPointerKind(pointerId), pt, out _currentResizableIsPrevious);
						if (_currentResizableSubView != null)
						{
							_currentResizableSubView = GetUsableItem(_currentResizableSubView, _currentResizableIsPrevious);

							// The view that GetUsableItem returns can differ from the one Target
							// returned, so the start size is read only after that step.
							_initialWidth = _direction == Orientation.Horizontal ? _currentResizableSubView.Frame.Width : _currentResizableSubView.Frame.Height;
							_initialWidthp = _initialWidth;
							_currentResizableGone = _currentResizableSubView.Gone;

							// A gone view starts at zero size so the first drag steps reveal it
							// gradually.
							if (_currentResizableGone)
								_initialWidth = 0;

							CapturePointer(pointerId);
							_currentDraggingPointerId = pointerId;
						}
					}
					break;

				case PointerEvent.Drag:
					{
						var view = _currentResizableSubView;
						if (view != null)
						{
							if (_direction == Orientation.Horizontal)
							{
								// Example: previous view 200 wide, pointer moved from x 50 to 80:
								// newWidth = 200 + 30 = 230; for the next view it is 200 - 30 =
								// 170.
								double newWidth = _initialWidth + (pt.X - _dragStart.X) * (_currentResizableIsPrevious ? 1 : -1);
								// Below 30 units, and only when hiding is enabled, the view is
								// marked gone and its start width is restored for when it is shown
								// again.
								if (newWidth < 30 && CanHideResizableView)
								{
									view.Gone = true;
									view.Width = _initialWidthp;
								}
								else
								{
									if (newWidth < view.MinWidth)
										newWidth = view.MinWidth;
									// A MaxWidth of 0 is treated as having no upper limit.
									if (newWidth > view.MaxWidth && view.MaxWidth != 0)
										newWidth = view.MaxWidth;
									view.Width = newWidth;
									view.Gone = false;
								}
							}
							else
							{
								double newHeight = _initialWidth + (pt.Y - _dragStart.Y) * (_currentResizableIsPrevious ? 1 : -1);
								// Unlike the horizontal case, the hide threshold here is the
								// smaller of 30 and MinHeight.
								if (newHeight < Math.Min(30, view.MinHeight) && CanHideResizableView)
								{
									view.Gone = true;
									view.Height = _initialWidthp;
								}
								else
								{
									if (newHeight < view.MinHeight)
										newHeight = view.MinHeight;
									if (newHeight > view.MaxHeight && view.MaxHeight != 0)
										newHeight = view.MaxHeight;
									view.Height = newHeight;
									view.Gone = false;
								}
							}
							OnBoundsChanged();
						}
					}
					break;

				case PointerEvent.PrimaryUp:
				case PointerEvent.Cancel:
					// Ends the drag, so later Drag events are ignored until the next press.
					_currentDraggingPointerId = -1;
					_currentResizableSubView = null;
					break;
			}
			base.OnPointerEvent(e, pointerId, pt);
		}

		double Height2(View a)
		{
			var scale = PixelScale;
			return a.Height.Snap(scale);
		}
	}
}

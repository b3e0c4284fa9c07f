using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;

/// <summary>
/// Assigns every visible child to grid cells, then resolves column widths and row heights; built
/// once per measure or layout pass with the cell-area size.
/// </summary>
sealed class GridSizer
{
    public IGridLayout Layout;
    public GridLayoutDirection Direction;
    public int ColumnCount;
    public int RowCount;
    public List<GridMetrics> ColumnMetrics;
    public List<GridMetrics> RowMetrics;

    public List<LayoutElementPair[]> Cells = new List<LayoutElementPair[]> ();


    /// <summary>
    /// Initializes a new <see cref="GridSizer"/>.
    /// </summary>
    /// <param name="grid"></param>
    /// <param name="width">Width of the cell area within <paramref name="grid"/> (i.e., the area containing the
    /// cells, without <see cref="IContainerLayout.Padding"/>).</param>
    /// <param name="height">Height of the cell area within <paramref name="grid"/> (i.e., the area containing the
    /// cells, without <see cref="IContainerLayout.Padding"/>).</param>
    public GridSizer (IGridLayout grid, double width, double height)
    {
        Layout = grid;
        Direction = grid.LayoutDirection;
        // -1 marks an axis with no explicit definitions; its count is then derived from placement
        // in PlaceElements.
        ColumnCount = grid.Columns == null ? -1 : grid.Columns.Count ();
        RowCount = grid.Rows == null ? -1 : grid.Rows.Count ();

        // The primary axis must have a fixed count so children can wrap; the other axis may grow
        // to fit.
        if (Direction == GridLayoutDirection.Horizontal) {
            if (ColumnCount < 0)
                throw new InvalidOperationException ("Horizontal layout grid requires a column count.");
        } else {
            if (RowCount < 0)
                throw new InvalidOperationException ("Vertical layout grid requires a row count.");
        }

        // Placement must run before the metric lists are built, because it fixes the missing count
        // used by Enumerable.Repeat below.
        PlaceElements (grid.SubViews.Where (x => !x.Gone));

        // Without explicit definitions each column or row gets a default GridMetrics.
        ColumnMetrics = (grid.Columns ?? Enumerable.Repeat (0, ColumnCount).Select (p => new GridMetrics ())).ToList ();
        RowMetrics = (grid.Rows ?? Enumerable.Repeat (0, RowCount).Select (q => new GridMetrics ())).ToList ();

        // Subtracts padding and the gaps between tracks: width 300, padding 20, 3 columns, spacing
        // 10 gives 300 - (20 + 20) = 260. Unknown sizes pass through unchanged.
        double majorSpaceAvail = Utils.IsKnownSize (width)  ? width  - (grid.Padding.TotalWidth + (ColumnCount > 1 ? (ColumnCount-1) * Layout.ColumnSpacing : 0.0)) : width;
        double minorSpaceAvail = Utils.IsKnownSize (height) ? height - (grid.Padding.TotalHeight + (RowCount > 1 ? (RowCount-1) * Layout.RowSpacing : 0.0)) : height;

        // Seeds fixed tracks with their size and all others with Double.MaxValue, so the first
        // cross-axis measurement is unconstrained.
        ResolveAutogrowGroup (ColumnMetrics);
        ResolveAutogrowGroup (RowMetrics);

        // A size of -2.0 marks a track sized from its content.
        bool hasAutogrowMajors = ColumnMetrics.Any (x => x.size == -2.0);
        bool hasAutogrowMinors = RowMetrics.Any (x => x.size == -2.0);

        // Non-content axes are resolved first so the content axis is measured against final cross
        // sizes.
        if (!hasAutogrowMinors) {
            ResolveGroupSizes (RowMetrics, minorSpaceAvail, MeasureRowHeight);
        }
        if (!hasAutogrowMajors) {
            ResolveGroupSizes (ColumnMetrics, majorSpaceAvail, MeasureColumnWidth);
        }

        // Content-sized rows and columns depend on each other; alternate up to three passes,
        // stopping once neither axis changes.
        if (hasAutogrowMinors && hasAutogrowMajors) {
            for (int i = 0; i < 3; ++i) {
                // keep going until resolved or three iterations
                if (!ResolveGroupSizes (RowMetrics, minorSpaceAvail, MeasureRowHeight)) {
                    if (!ResolveGroupSizes (ColumnMetrics, majorSpaceAvail, MeasureColumnWidth))
                        break;
                }
            }
        } else {
            if (hasAutogrowMinors) {
                ResolveGroupSizes (RowMetrics, minorSpaceAvail, MeasureRowHeight);
            }
            if (hasAutogrowMajors) {
                ResolveGroupSizes (ColumnMetrics, majorSpaceAvail, MeasureColumnWidth);
            }
        }
    }


    /// <summary>
    /// Gets the <see cref="LayoutElementPair"/> that a child should be placed in during a measurement or layout.
    /// </summary>
    /// <param name="childX"></param>
    /// <param name="childY"></param>
    /// <returns></returns>
    public LayoutElementPair CellAt (int childX, int childY)
    {
        if (Direction == GridLayoutDirection.Horizontal) {
            if (childX >= ColumnCount)
                throw new InvalidOperationException ("Internal error: childX exceeded major grid count");

            // Cells is indexed [row][column] for horizontal grids and [column][row] for vertical
            // ones.
            if (RowCount < 0) { // if no explicit count, grip enlarges as necessary
                while (childY > Cells.Count - 1) {
                    Cells.Add (new LayoutElementPair[ColumnCount]);
                }
            } else if (childY >= RowCount) {
                throw new InvalidOperationException ("Internal error: childY exceeded minor grid count");
            }

            if (Cells[childY][childX] == null) {
                Cells[childY][childX] = new LayoutElementPair ();
            }

            return Cells[childY][childX];
        } else {
            if (childY >= RowCount)
                throw new InvalidOperationException ("Internal error: childX exceeded major grid count");

            if (ColumnCount < 0) {
                while (childX > Cells.Count - 1) {
                    Cells.Add (new LayoutElementPair[RowCount]);
                }
            } else if (childX >= ColumnCount) {
                throw new InvalidOperationException ("Internal error: childY exceeded minor grid count");
            }

            if (Cells[childX][childY] == null) {
                Cells[childX][childY] = new LayoutElementPair ();
            }
            
            return Cells[childX][childY];
        }
    }

    /// <summary>
    /// Registers a <see cref="IView"/> within the grid, given its major and minor offsets into the grid.
    /// </summary>
    /// <param name="majorOffset"></param>
    /// <param name="minorOffset"></param>
    /// <param name="element"></param>
    public void PlaceElement (int majorOffset, int minorOffset, ILayoutElement element)
    {
        CellAt (majorOffset, minorOffset).FirstElement = element;

        // Spans use CellAt, so a span past a fixed count throws, while a span on the open axis
        // adds rows or columns.
        for (int major = 0; major < element.ColumnSpan; ++major) {
            for (int minor = 0; minor < element.RowSpan; ++minor) {
                CellAt (majorOffset + major, minorOffset + minor).SecondElement = element;
            }
        }
    }


    /// <summary>
    /// Places all child <see cref="ILayoutElement"/>s to determine the grid slots they will occupy in
    /// subsequent measurement and layout steps.
    /// </summary>
    public void PlaceElements (IEnumerable<ILayoutElement> childs)
    {
        int majorOffset = 0;
        int minorOffset = 0;

        if (Direction == GridLayoutDirection.Horizontal) {
            // With a fixed secondary count all lines are allocated up front; otherwise CellAt adds
            // them as placement reaches them.
            if (RowCount >= 0) {
                for (int i = 0; i < RowCount; ++i) {
                    Cells.Add (new LayoutElementPair[ColumnCount]);
                }
            }

            foreach (var child in childs) {
                while (true) {
                    if (majorOffset >= ColumnCount) {
                        majorOffset = 0;
                        minorOffset++;
                    }
                    if (CellAt (majorOffset, minorOffset).SecondElement == null) {
                        PlaceElement (majorOffset, minorOffset, child);
                        // Jumps past the spanned cells; the wrap check at the next child resets an
                        // offset that overshoots the count.
                        majorOffset += child.ColumnSpan;
                        break;
                    }
                    majorOffset++;
                }
            }

            // An open secondary count becomes however many lines the placement needed.
            if (RowCount < 0)
                RowCount = Cells.Count;
        } else {
            if (ColumnCount >= 0) {
                for (int i = 0; i < ColumnCount; ++i) {
                    Cells.Add (new LayoutElementPair[RowCount]);
                }
            }

            foreach (var child in childs) {
                while (true) {
                    if (minorOffset >= RowCount) {
                        minorOffset = 0;
                        majorOffset++;
                    }
                    if (CellAt (majorOffset, minorOffset).SecondElement == null) {
                        PlaceElement (majorOffset, minorOffset, child);
                        minorOffset += child.RowSpan;
                        break;
                    }
                    minorOffset++;
                }
            }

            if (ColumnCount < 0)
                ColumnCount = Cells.Count;
        }
    }


    /// <summary>
    /// Gets the largest width amongst the children in the column at <paramref name="majorMetricOffset"/>.
    /// <see cref="PlaceElements"/> must be called prior to making this call.
    /// </summary>
    public double MeasureColumnWidth (int majorMetricOffset)
    {
        double size = 0.0;
        for (int minorOffset = 0; minorOffset < RowCount; ++minorOffset) {
            var slot = CellAt (majorMetricOffset, minorOffset);
            // Only single-column elements count; a multi-row element whose height is content-sized
            // (-2.0) is skipped too, since its height depends on this very measurement.
            if (slot.FirstElement == null || slot.FirstElement.ColumnSpan != 1 || (slot.FirstElement.RowSpan != 1 && slot.FirstElement.Height == -2.0))
                continue;

            // Width is unconstrained; height is the row's current resolved size, which may still
            // be Double.MaxValue.
            Size measure = slot.FirstElement.Measure (Double.MaxValue, RowMetrics[minorOffset].resolvedSize);
            if (measure.Width > size)
                size = measure.Width;
        }
        return size;
    }

    /// <summary>
    /// Gets the largest height amongst the children in the row at <paramref name="minorMetricOffset"/>.
    /// <see cref="PlaceElements"/> must be called prior to making this call.
    /// </summary>
    public double MeasureRowHeight (int minorMetricOffset)
    {
        double size = 0.0;
        for (int majorOffset = 0; majorOffset < ColumnCount; ++majorOffset) {
            var slot = CellAt (majorOffset, minorMetricOffset);

            // Mirror of MeasureColumnWidth with the axes swapped.
            if (slot.FirstElement == null || slot.FirstElement.RowSpan != 1 || (slot.FirstElement.ColumnSpan != 1 && slot.FirstElement.Width == -2.0))
                continue;

            Size measure = slot.FirstElement.Measure (ColumnMetrics[majorOffset].resolvedSize, Double.MaxValue);
            if (measure.Height > size)
                size = measure.Height;
        }
        return size;
    }


    /// <summary>
    /// Gives content and star tracks a provisional unbounded size until ResolveGroupSizes runs.
    /// </summary>
    static void ResolveAutogrowGroup (IEnumerable<GridMetrics> metrics)
    {
        foreach (var metric in metrics) {
            if (Utils.IsKnownSize (metric.size))
                metric.resolvedSize = metric.size;
            else
                metric.resolvedSize = Double.MaxValue;
        }
    }


    /// <summary>
    /// Resolves the sizes of major or minor metrics
    /// </summary>
    /// <returns>If <paramref name="totalSpaceAvail"/> is positive, then the value will be <c>true</c> if any of the assigned <see cref="GridMetrics.resolvedSize"/>
    /// differ from their old (before this method was invoked) values. Otherwise it will be <c>false</c>.</returns>
    /// <param name="metrics"></param>
    /// <param name="totalSpaceAvail"></param>
    /// <param name="childSizeQuery">Callback that will return the width of a column or the height of a row, respectively.</param>
    static bool ResolveGroupSizes (IEnumerable<GridMetrics> metrics, double totalSpaceAvail, Func<int, double> childSizeQuery)
    {
        bool changed = false;

        double usedSpace = 0.0;

        {
            int index = 0;
            foreach (var metric in metrics) {
                if (Utils.IsKnownSize (metric.size)) {
                    usedSpace += metric.size;
                } else if (metric.size == -2.0 || !Utils.IsKnownSize (totalSpaceAvail)) {
                    double size = childSizeQuery (index);
                    changed |= metric.resolvedSize != size;
                    metric.resolvedSize = size;
                    usedSpace += metric.resolvedSize;
                }
                index++;
            }
        }

        if (!Utils.IsKnownSize (totalSpaceAvail))
            return changed;

        var stars = metrics.Where (x => x.size == -1.0).ToList ();
        while (stars.Count > 0) {
            double remainingSpaceAvail = totalSpaceAvail - usedSpace;

            // Zero or negative leftover leaves star tracks at their previous resolved size.
            if (remainingSpaceAvail <= 0.0)
                break;

            double totalStarWidth = stars.Sum (x => x.weight);
            double totalSatisfied = 0.0;

            // Iterates backwards so RemoveAt does not shift stars still to be visited.
            for (int slotOffset = stars.Count - 1; slotOffset >= 0; --slotOffset) {
                var star = stars[slotOffset];

                // Example: 200 left, weights 1 and 3 give 50 and 150.
                double width = (remainingSpaceAvail * star.weight) / totalStarWidth;

                double remainder = width;
                // A min or max of 0.0 means no bound on that side.
                if (star.minSize != 0.0) {
                    if (width < star.minSize) {
                        width = star.minSize;
                    }
                }
                if (star.maxSize != 0.0) {
                    if (width > star.maxSize) {
                        width = star.maxSize;
                    }
                }

                changed |= star.resolvedSize != width;
                star.resolvedSize = width;

                if (width != remainder) {
                    // we are constrained, remove the star from the list of stars so we don't keep flexing
                    usedSpace += width;
                    stars.RemoveAt (slotOffset);
                } else {
                    totalSatisfied += width;
                }
            }

            // Stops once the space is filled to within one unit, to avoid rounding loops.
            if (totalSatisfied + usedSpace >= totalSpaceAvail - 1.0) /* 1px of grace */
                break;
        }

        return changed;
    }


    /// <summary>
    /// Gets the measured size of the grid
    /// </summary>
    public Size ComputeSize ()
    {
        var size = new Size (Layout.Width, Layout.Height);

        if (!Utils.IsKnownSize (Layout.Width)) {
            size.Width = ColumnMetrics.Sum (x => x.resolvedSize) + Layout.Padding.TotalWidth;
            if (ColumnCount > 1)
                size.Width += Layout.ColumnSpacing * (ColumnCount - 1);
        }
        if (!Utils.IsKnownSize (Layout.Height)) {
            size.Height = RowMetrics.Sum (x => x.resolvedSize) + Layout.Padding.TotalHeight;

            if (RowCount > 1)
                size.Height += Layout.RowSpacing * (RowCount - 1);
        }
        return size;
    }
}

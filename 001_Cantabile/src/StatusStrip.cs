/*
 * A view that draws a centered row of dot bars and highlights the active one. On every animation
 * timer tick it reads the row count and active row from its IRowSource, or clears the dots when
 * there is none. The count and index setters invalidate only on change, and size settings trigger
 * a new measure, so OnMeasure and OnDraw use the same width rule.
 */
using GuiKit;
using GuiKit.Composited;

internal sealed class StatusStrip : View, AnimationTimer.IListener
{
    public StatusStrip()
    {
        SetDotSize(new Size(20, 4));
        SetBaseColor(GuiTheme.GridLineColor);
        SetHighlightColor(GuiTheme.SplitterColor);
        itemSpacing = 1;
        WantsAnimationTimer = true;
    }

    int numItems;
    int selectedIndex;
    Color backColor;
    Color foreColor;
    IRowSource m_bindingSource;
    Size itemSize;
    double itemSpacing;

    public int GetDotCount()
    {
        return numItems;
    }

    public void SetDotCount(int value)
    {
        if (numItems != value)
        {
            numItems = value;
            Invalidate();
            OnMeasureChanged();
        }
    }

    public int GetActiveIndex()
    {
        return selectedIndex;
    }

    public void SetActiveIndex(int value)
    {
        if (selectedIndex != value)
        {
            selectedIndex = value;
            // Only a redraw is needed because the measured size depends on the count, not on the
            // index.
            Invalidate();
        }
    }

    protected override void OnDraw(DrawingContext dc)
    {
        base.OnDraw(dc);

        if (numItems == 0)
            return;

        // rect
        double itemWidth = GetDotSize().Width.Snap(PixelScale);

        double width;
        double itemSpacing = this.itemSpacing.Snap(PixelScale);
        // Width is snapped dot width times count plus spacing between dots, so 3 dots of 20 with
        // spacing 1 take 62 and start at (Bounds.Width - 62) / 2.
        width = itemWidth * numItems;
        if (numItems > 1)
            width = width + (numItems - 1) * itemSpacing;

        double left = ((Bounds.Width - width) / 2.0).Snap(PixelScale);
        for (int i = 0; i < numItems; i++)
        {
            // Only dot 0 uses the highlight color when active; an active dot elsewhere is the base
            // color at 0.7 alpha, and other dots are the base color at 0.2.
            if (i == 0 && selectedIndex == 0)
            {
                dc.FillRectangle(new Rectangle(left, 0, itemWidth, Bounds.Height), GetHighlightColor());
            }
            else
            {
                dc.FillRectangle(new Rectangle(left, 0, itemWidth, Bounds.Height), GetBaseColor().WithAlpha(i == selectedIndex ? 0.7f : 0.2f));
            }

            left += itemWidth + itemSpacing;
        }
    }

    public Color GetBaseColor()
    {
        return backColor;
    }

    public void SetBaseColor(Color value)
    {
        backColor = value;
    }

    public Color GetHighlightColor()
    {
        return foreColor;
    }

    public void SetHighlightColor(Color value)
    {
        foreColor = value;
    }

    protected override Size OnMeasure(double proposedWidth, double proposedHeight)
    {
        double itemWidth = GetDotSize().Width.Snap(PixelScale);

        double width = itemWidth * numItems;
        if (numItems > 1)
            width += (numItems - 1) * itemSpacing.Snap(PixelScale);

        // The height is the dot height, while OnDraw fills each dot to the full bounds height.
        return new Size(width, GetDotSize().Height);
    }

    public IRowSource GetValueSource()
    {
        return m_bindingSource;
    }

    public void SetValueSource(IRowSource value)
    {
        m_bindingSource = value;
    }

    void OnBindingSourceChanged()
    {
        if (m_bindingSource == null)
        {
            SetDotCount(0);
            return;
        }

        SetDotCount(m_bindingSource.GetRowCount());
        SetActiveIndex(m_bindingSource.GetActiveRow());
    }

    public Size GetDotSize()
    {
        return itemSize;
    }

    public void SetDotSize(Size value)
    {
        // Changing dot size or spacing asks for a new measure but does not invalidate by itself.
        itemSize = value;
        OnMeasureChanged();
    }

    public double GetSpacing()
    {
        return itemSpacing;
    }

    public void SetSpacing(double value)
    {
        itemSpacing = value;
        OnMeasureChanged();
    }


    protected override void OnAnimationTimer()
    {
        // The source is polled on each tick, and the setters' change checks keep unchanged values
        // from causing a redraw.
        OnBindingSourceChanged();
    }
}

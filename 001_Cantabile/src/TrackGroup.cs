/*
 * Treats a set of color targets as one. Reading gives their shared color or Auto, and writing sets
 * every item between the before and after callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class TrackGroup : ColorTarget
{
    private List<ColorTarget> _items;

    public Action BeforeColorChange;
    public Action AfterColorChange;
    public Action<ColorTarget> ItemAction;

    public TrackGroup(IEnumerable<ColorTarget> items)
    {
        // Copies the items, so later changes to the source sequence are not seen.
        _items = items.ToList();
    }

    public Cantabile.BasicColor Color
    {
        get
        {
            ColorTarget first = _items.FirstOrDefault();
            if (first != null)
            {
                Cantabile.BasicColor expectedColor = first.Color;
                // Red and Red read as Red; Red and Blue, or an empty group, read as Auto.
                if (!_items.All(item => item.Color == expectedColor))
                    return Cantabile.BasicColor.Auto;
                return expectedColor;
            }
            return Cantabile.BasicColor.Auto;
        }
        set
        {
            BeforeColorChange?.Invoke();
            _items.ForEach(item => item.Color = value);
            AfterColorChange?.Invoke();
        }
    }
}

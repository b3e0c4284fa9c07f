/*
 * Holds a labelled, selectable set of integer indices, where SetIndices replaces the array and
 * then fires OnChanged, while direct field writes notify no one.
 */
using System;
using GuiKit;
using GuiKit.Forms;

public sealed class IndexSelection
{
    public bool IsSelected;
    public Action OnChanged;
    public string Label;
    public int[] Indices;

    public IndexSelection(params int[] indices)
    {
        Indices = indices;
    }

    public IndexSelection(string label, params int[] indices)
    {
        Label = label;
        Indices = indices;
    }

    public void SetIndices(int[] indices)
    {
        Indices = indices;
        OnChanged?.Invoke();
    }
}

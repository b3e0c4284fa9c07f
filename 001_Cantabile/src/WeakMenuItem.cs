/*
 * A menu entry titled with a binding's source display name; clicking it asks the binding's rack
 * node to select that binding.
 */
using GuiKit;
using System;

internal sealed class WeakMenuItem : MenuItem
{
    /// <summary>
    /// Held weakly so the menu does not keep the binding alive.
    /// </summary>
    private WeakReference<ParameterBinding> binding;

    public WeakMenuItem(ParameterBinding binding) : base(string.Empty, null)
    {
        var text = binding.GetSourceDisplayName();
        this.binding = new WeakReference<ParameterBinding>(binding);
        base.Title = text;
    }

    protected override void OnClicked()
    {
        ParameterBinding target;
        // If the binding has since been collected, the click does nothing.
        if (!this.binding.TryGetTarget(out target))
        {
            return;
        }

        target.GetRackNode().SelectBinding(target);
    }
}

using System.Collections.Generic;

/// <summary>
/// A resolved binding source: the list of binding points it offers as source and/or target.
/// </summary>
public interface BindingSource
{
    /// <summary>The source this was resolved from.</summary>
    IBindingSource GetResolvedFrom();

    /// <summary>Display name.</summary>
    string GetBindingDisplayName();

    /// <summary>Description shown when picking a source (false) or a target (true).</summary>
    string GetPickerDescription(bool target);

    /// <summary>Binding points usable as a source and/or as a target.</summary>
    IEnumerable<BindingPoint> ListBindingPoints(bool sources, bool targets);
}

/*
 * ParameterSource exposes one named input or output pin of a RoutableObject as a binding source.
 * It holds no index levels and resolves to itself. Its names come from the target's formatted
 * input or output titles. When MIDI is requested, it offers an omni binding point and sixteen MIDI
 * channel points.
 */
using System;
using System.Collections.Generic;
using Cantabile.Racks;

sealed class ParameterSource : IBindingSource, IChainHolder, BindingSource {
    RoutableObject target;
    string pinName;
    bool isInput;

    public ParameterSource(RoutableObject target, string pinName, bool isInput) {
        this.target = target;
        this.pinName = pinName;
        this.isInput = isInput;
    }
    /// <summary>
    /// The stored name combines the target's kind, its name, an input/output marker and the pin
    /// name, so the same pin name on input and output sides gives different stored names.
    /// </summary>
    string IBindingSource.GetStoredName() {
        return string.Format(StringTable2.Get(-1952061203), new object[] { target.GetKind().ToString(), target.ReadName(), isInput ? StringTable2.Get(-1952061302) : StringTable2.Get(-1952061285), pinName });
    }
    string IBindingSource.GetBindingDisplayName() {
        return ResolveTargetName();
    }
    System.Collections.Generic.IEnumerable<string> IBindingSource.GetBindingAliases() {
        yield break;
    }
    /// <summary>
    /// Returns true for input-port-provider targets in any edition. Any other target kind needs the
    /// RoutingBindings feature.
    /// </summary>
    bool IBindingSource.__n7b1c92a38126d36a3ff79155() {
        return target.GetKind() == Cantabile.Racks.RoutableObjectKind.InputPortProvider || AppInfo.HasEdition(FeatureFlag.RoutingBindings);
    }
    bool IBindingSource.CanBindAsTarget() {
        return false;
    }
    /// <summary>
    /// With zero index levels, the three index-level methods below throw NotSupportedException, so
    /// callers must check this count first.
    /// </summary>
    int IBindingSource.GetIndexLevelCount() {
        return 0;
    }
    string IBindingSource.GetIndexLevelName(int index) {
        throw new System.NotSupportedException();
    }
    System.Collections.Generic.IEnumerable<int> IBindingSource.GetIndexLevelValues(int index) {
        throw new System.NotSupportedException();
    }
    string IBindingSource.GetIndexValueText(int index, int value) {
        throw new System.NotSupportedException();
    }
    /// <summary>
    /// The indices are ignored, because a source without index levels has only one resolution.
    /// </summary>
    BindingSource IBindingSource.ResolveBindingPoints(int[] indices) {
        return this;
    }
    IBindingSource BindingSource.GetResolvedFrom() {
        return this;
    }
    public string ResolveTargetName() {
        if (isInput) {
            return target.FormatInputTitle(pinName);
        }
        return target.FormatOutputTitle(pinName);
    }
    public string GetPlaceholder(bool shortForm) {
        return Localizer.Localize(StringTable2.Get(-1952061259));
    }
    public System.Collections.Generic.IEnumerable<string> EnumerateNames() {
        yield break;
    }
    string BindingSource.GetBindingDisplayName() {
        return ResolveTargetName();
    }
    /// <summary>
    /// Translates the pin name into a label on the matching side of the target, then looks that
    /// label up. Returns null when the target has no label for the pin.
    /// </summary>
    ChildCollectionHost IChainHolder.GetChildHost() {
        string a;
        if (isInput) {
            a = target.GetInputLabel(pinName);
            if (a == null) {
                return null;
            }
            return target.FindInput(a);
        }
        string b = target.GetOutputLabel(pinName);
        if (b == null) {
            return null;
        }
        return target.FindOutput(b);
    }
    string BindingSource.GetPickerDescription(bool shortForm) {
        return Localizer.Localize(StringTable2.Get(-1952061259));
    }
    /// <summary>
    /// withValues does not affect the output. With includeMidi, it yields 17 points: index -1
    /// first, then indices 0 to 15, whose text shows channel + 1. For example, index 0 is shown as
    /// 1 and index 15 as 16.
    /// </summary>
    System.Collections.Generic.IEnumerable<BindingPoint> BindingSource.ListBindingPoints(bool includeMidi, bool withValues) {
        if (!includeMidi) {
            yield break;
        }
        yield return new BindingPoint(-1, StringTable2.Get(-1952061219), Localizer.Localize(StringTable2.Get(-1952061226)), Cantabile.BindingPointKind.Midi, Cantabile.BindingPointParameterKind.None);
        for (int channel = 0; channel < 16; channel++) {
            yield return new BindingPoint(channel, string.Format(StringTable2.Get(-1952061237), (object)(channel + 1)), string.Format(StringTable2.Get(-1952061185), (object)(channel + 1)), Cantabile.BindingPointKind.Midi, Cantabile.BindingPointParameterKind.None);
        }
    }
}

/*
 * Describes a bindable target with one index level of 32 values, 0 to 31, which the binding UI can
 * list and label. Resolving a binding wraps the chosen index and the shared host controller in a
 * PresetPageSelectorItem.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class MidiChannelOption : IBindingSource
{
    HostController host;

    public MidiChannelOption(HostController host)
    {
        this.host = host;
    }

    public string GetStoredName() { return StringTable2.cca(-1952162033); }
    public string GetBindingDisplayName() { return Localizer.Localize(StringTable2.cca(-1952161994)); }
    public IEnumerable<string> GetBindingAliases() { yield break; }
    public bool __n7b1c92a38126d36a3ff79155() { return AppInfo.HasEdition(FeatureFlag.Bindings); }
    public bool CanBindAsTarget() { return true; }
    public int GetIndexLevelCount() { return 1; }
    public string GetIndexLevelName(int index) { return index == 0 ? StringTable2.cca(-1952162234) : null; }
    public IEnumerable<int> GetIndexLevelValues(int index) { return Enumerable.Range(0, 32); }
    /// <summary>
    /// Values are shown one-based: 0 displays as 1 and 31 as 32. Any level other than 0 gets null.
    /// </summary>
    public string GetIndexValueText(int index, int value) { return index == 0 ? string.Format(Localizer.Localize(StringTable2.cca(-1952162206)), value + 1) : null; }
    public BindingSource ResolveBindingPoints(int[] defaultParameterValue)
    {
        // A null or empty array falls back to index 0, and entries after the first are ignored.
        int parameterValue = 0;
        if(defaultParameterValue!=null && defaultParameterValue.Length > 0)
            parameterValue=defaultParameterValue[0];
        
        return new PresetPageSelectorItem(this, host, parameterValue);
    }
}

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Bindable source with a single parameter, index 0, taking 32 values.
/// </summary>
internal sealed class MidiChannelOption : IBindingSource
{
    HostController host;

    public MidiChannelOption(HostController host)
    {
        this.host = host;
    }

    public string GetDisplayName() { return StringTable2.cca(-1952162033); }
    public string GetDescription() { return Localizer.Localize(StringTable2.cca(-1952161994)); }
    public IEnumerable<string> GetNames() { yield break; }
    public bool IsSupported() { return AppInfo.HasEdition(FeatureFlag.Bindings); }
    public bool IsEnabled() { return true; }
    public int GetCount() { return 1; }
    /// <summary>
    /// Any index other than 0 has no label and formats to null.
    /// </summary>
    public string GetLabel(int index) { return index == 0 ? StringTable2.cca(-1952162234) : null; }
    public IEnumerable<int> GetParameterPinValues(int index) { return Enumerable.Range(0, 32); }
    /// <summary>
    /// Values are zero-based, so 0 shows as 1 and 31 as 32.
    /// </summary>
    public string FormatLabel(int index, int value) { return index == 0 ? string.Format(Localizer.Localize(StringTable2.cca(-1952162206)), value + 1) : null; }
    public BindingSource CreateReader(int[] defaultParameterValue)
    {
        // A null or empty default array falls back to 0; only the first element is read, and it is
        // not range-checked.
        int parameterValue = 0;
        if(defaultParameterValue!=null && defaultParameterValue.Length > 0)
            parameterValue=defaultParameterValue[0];
        
        return new PresetPageSelectorItem(this, host, parameterValue);
    }
}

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

    public string __nd289ea480e73ac87b084f36e() { return StringTable2.cca(-1952162033); }
    public string __n85c92a235eb4ba2cc6043d49() { return Localizer.Localize(StringTable2.cca(-1952161994)); }
    public IEnumerable<string> __n9b169f024526e1b0b79ed45e() { yield break; }
    public bool __n7b1c92a38126d36a3ff79155() { return AppInfo.HasEdition(FeatureFlag.Bindings); }
    public bool __nc33d0a79aac608246642db13() { return true; }
    public int __n0dcb05221b0b32f18cd81cb6() { return 1; }
    /// <summary>
    /// Any index other than 0 has no label and formats to null.
    /// </summary>
    public string __n76a298253528f84c9280ebb9(int index) { return index == 0 ? StringTable2.cca(-1952162234) : null; }
    public IEnumerable<int> __n5858dddef8a5a5ed474e5e2b(int index) { return Enumerable.Range(0, 32); }
    /// <summary>
    /// Values are zero-based, so 0 shows as 1 and 31 as 32.
    /// </summary>
    public string __nbd824af3c355cc4531522082(int index, int value) { return index == 0 ? string.Format(Localizer.Localize(StringTable2.cca(-1952162206)), value + 1) : null; }
    public BindingSource __n934dbc3c738c3946ac501a42(int[] defaultParameterValue)
    {
        // A null or empty default array falls back to 0; only the first element is read, and it is
        // not range-checked.
        int parameterValue = 0;
        if(defaultParameterValue!=null && defaultParameterValue.Length > 0)
            parameterValue=defaultParameterValue[0];
        
        return new PresetPageSelectorItem(this, host, parameterValue);
    }
}

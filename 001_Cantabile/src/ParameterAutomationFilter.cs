/*
 * Describes one parameter-automation step of a MIDI filter: channel mask, source controller,
 * source value range, target parameter index and parameter value range. Each setter stores its
 * value and reports it to SetValueAndNotify under its own slot number. GetTitle turns the current
 * values into a localized description, falling back to placeholder texts when routing, channels,
 * controller or parameter name are missing.
 */
using Cantabile.Core;

sealed class ParameterAutomationFilter : MidiFilterItem
{
    uint ChannelMask_;
    int SourceController_;
    int SourceMin_;
    int SourceMax_;
    int Param_;
    float ParamMin_;
    float ParamMax_;

    /// <summary>
    /// Defaults are assigned through the setters, so each one is also reported. Controller 255
    /// makes GetTitle show its placeholder text.
    /// </summary>
    public ParameterAutomationFilter() : 
        base(MidiFilterItemType.ParameterAutomation) 
    {
        ChannelMask = 0xFFFF;

        SourceController = 255;
        SourceMin = 0;
        SourceMax = 127;

        Param = -1;
        ParamMin = 0.0f;
        ParamMax = 1.0f;
    }

    [Configurable("channelMask")]
    public uint ChannelMask
    {
        get { return ChannelMask_; }
        // The assignment inside the argument updates the field before SetValueAndNotify runs.
        // Slots 3, 4 and 17 to 21 are each used by one property.
        set { SetValueAndNotify(3, ChannelMask_ = value); }
    }

    [Configurable("sourceController")]
    public int SourceController
    {
        get { return SourceController_; }
        set { SetValueAndNotify(4, SourceController_ = value); }
    }

    [Configurable("sourceMin")]
    public int SourceMin
    {
        get { return SourceMin_; }
        set { SetValueAndNotify(17, SourceMin_ = value); }
    }

    [Configurable("sourceMax")]
    public int SourceMax
    {
        get { return SourceMax_; }
        set { SetValueAndNotify(18, SourceMax_ = value); }
    }

    [Configurable("param")]
    public int Param
    {
        get { return Param_; }
        set { SetValueAndNotify(19, Param_ = value); }
    }

    [Configurable("paramMin")]
    public float ParamMin
    {
        get { return ParamMin_; }
        set { SetValueAndNotify(20, ParamMin_ = value); }
    }

    [Configurable("paramMax")]
    public float ParamMax
    {
        get { return ParamMax_; }
        set { SetValueAndNotify(21, ParamMax_ = value); }
    }
                                                                              
    /// <summary>
    /// Checks in order: a missing owner or routing gives one text; an empty mask or controller 255
    /// gives another; an unknown parameter name gives that same text. Otherwise it formats the
    /// parameter index, its name, the controller and the formatted mask.
    /// </summary>
    public override string GetTitle()
    {
        if (GetOwner() == null || GetOwner().GetRouting() == null)
            return Localizer.Localize(StringTable2.Get(-1952072666));
        if (ChannelMask_ == 0 || SourceController_ == 255)
            return Localizer.Localize(StringTable2.Get(-1952072479));
        var paramName = GetOwner().GetRouting().GetText(Param_);
        if (paramName == null)
            return Localizer.Localize(StringTable2.Get(-1952072479));
        return string.Format(Localizer.Localize(StringTable2.Get(-1952072520)), Param_, paramName, SourceController_, MidiFilterItem.FormatByteValue(ChannelMask_));
    }
}

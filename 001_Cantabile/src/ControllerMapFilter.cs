/*
 * Filter item that remaps a controller-like MIDI source to a target controller, optionally on a
 * new channel and with value ranges, and describes itself as text. Its settings live in private
 * fields exposed as Configurable properties. Each setter stores the field and reports the new
 * value with a numeric id through SetValueAndNotify. The static helpers give display names,
 * formatted controller labels and numeric limits per ControllerKind, and GetTitle combines them
 * into a summary. After JSON loading, OnJsonLoaded converts the old negative-number encoding of
 * controller kinds into the kind fields.
 */
using System.Text;
using Cantabile;
using Cantabile.Core;
using PetaJson;

internal sealed class ControllerMapFilter : MidiFilterItem, IJsonLoaded
{
    uint m_channelMask;
    ControllerKind m_sourceControllerKind;
    int m_sourceController;
    ControllerKind m_targetControllerKind;
    int m_targetController;
    int m_newChannel;
    bool m_duplicate;
    int m_sourceValueMin;
    int m_sourceValueMax;
    int m_targetValueMin;
    int m_targetValueMax;
    /// <summary>
    /// Clamp has no field of its own; it is read and written through this mode.
    /// </summary>
    OutOfRangeMode m_outOfRangeMode;

    public ControllerMapFilter() : base(MidiFilterItemType.CCMap)
    {
        // Defaults are all sixteen channel bits set, CC 0 as the source, and clamping. Target and
        // new channel are -1, which GetTitle treats as the source controller and the original
        // channel. Both value ranges are 0..127. Each default goes through its property setter, so
        // every one also passes through SetValueAndNotify.
        ChannelMask = 0xffff;
        SourceControllerKind = ControllerKind.CCCoarse;
        SourceController = 0;
        TargetControllerKind = ControllerKind.CCCoarse;
        TargetController = -1;
        NewChannel = -1;
        Duplicate = false;
        Clamp = true;
        SourceValueMin = 0;
        SourceValueMax = 127;
        TargetValueMin = 0;
        TargetValueMax = 127;
    }

    public static string GetControllerKindName(ControllerKind kind)
    {
        switch (kind)
        {
            case ControllerKind.CCCoarse:
                return Localizer.Localize(StringTable2.Get(-1952077417));
            case ControllerKind.CCFine:
                return Localizer.Localize(StringTable2.Get(-1952077433));
            case ControllerKind.NRPNCoarse:
                return Localizer.Localize(StringTable2.Get(-1952077387));
            case ControllerKind.NRPNFine:
                return Localizer.Localize(StringTable2.Get(-1952077401));
            case ControllerKind.RPNCoarse:
                return Localizer.Localize(StringTable2.Get(-1952076201));
            case ControllerKind.RPNFine:
                return Localizer.Localize(StringTable2.Get(-1952076218));
            case ControllerKind.SongSelect:
                return Localizer.Localize(StringTable2.Get(-1952076169));
            case ControllerKind.ChannelPressure:
                return Localizer.Localize(StringTable2.Get(-1952076191));
            case ControllerKind.PitchBend:
                return Localizer.Localize(StringTable2.Get(-1952076274));
            case ControllerKind.ProgramNumber:
                return Localizer.Localize(StringTable2.Get(-1952076231));
            case ControllerKind.None:
                return Localizer.Localize(StringTable2.Get(-1952064328));
            default:
                // Unknown kinds get a fixed table entry that, unlike the cases above, is not
                // localized.
                return StringTable2.Get(-1952076252);
        }
    }

    public static string FormatController(ControllerKind kind, int controller)
    {
        switch (kind)
        {
            case ControllerKind.CCCoarse:
                return string.Format(StringTable2.Get(-1952076065), controller);
            case ControllerKind.CCFine:
                return string.Format(StringTable2.Get(-1952076085), controller);
            case ControllerKind.NRPNCoarse:
                return string.Format(StringTable2.Get(-1952076043), controller);
            case ControllerKind.NRPNFine:
                return string.Format(StringTable2.Get(-1952076061), controller);
            case ControllerKind.RPNCoarse:
                return string.Format(StringTable2.Get(-1952076145), controller);
            case ControllerKind.RPNFine:
                return string.Format(StringTable2.Get(-1952076102), controller);
            case ControllerKind.SongSelect:
                // Kinds that carry no controller number ignore the controller argument. They
                // return the same table entries GetControllerKindName uses, but without localizing
                // them.
                return StringTable2.Get(-1952076169);
            case ControllerKind.ChannelPressure:
                return StringTable2.Get(-1952076191);
            case ControllerKind.PitchBend:
                return StringTable2.Get(-1952076274);
            case ControllerKind.ProgramNumber:
                return StringTable2.Get(-1952076231);
            case ControllerKind.None:
                return StringTable2.Get(-1952064328);
            default:
                // An unlisted kind formats to an empty string rather than throwing.
                return string.Empty;
        }
    }

    public static int GetMaxValue(ControllerKind kind)
    {
        // Upper bound per kind: 31 for CCFine, 16383 (the 14-bit maximum) for the NRPN and RPN
        // kinds, 0 for kinds with no numbered controller, and 127 for the rest, which includes
        // CCCoarse.
        switch (kind)
        {
            case ControllerKind.CCFine:
                return 31;
            case ControllerKind.NRPNCoarse:
            case ControllerKind.NRPNFine:
            case ControllerKind.RPNCoarse:
            case ControllerKind.RPNFine:
                return 16383;
            case ControllerKind.SongSelect:
            case ControllerKind.ChannelPressure:
            case ControllerKind.PitchBend:
            case ControllerKind.ProgramNumber:
            case ControllerKind.None:
                return 0;
            default:
                return 127;
        }
    }

    public static void GetValueRange(ControllerKind kind, out int min, out int max)
    {
        // Starts at 0..127 and widens only for pitch bend, to the signed 14-bit span -8192..8191,
        // and for the three fine kinds, to 0..16383. Every other kind keeps 0..127.
        min = 0;
        max = 127;
        switch (kind)
        {
            case ControllerKind.PitchBend:
                min = -8192;
                max = 8191;
                break;
            case ControllerKind.CCFine:
            case ControllerKind.NRPNFine:
            case ControllerKind.RPNFine:
                max = 16383;
                break;
        }
    }

    public override string GetTitle()
    {
        // A mask with no channels, or a source kind of None, gives a fixed title with no details.
        if (m_channelMask == 0 || m_sourceControllerKind == ControllerKind.None)
            return Localizer.Localize(StringTable2.Get(-1952073533));

        // With no target kind, the title just names the source controller and the channel mask.
        if (m_targetControllerKind == ControllerKind.None)
            return string.Format(Localizer.Localize(StringTable2.Get(-1952073572)), FormatController(m_sourceControllerKind, m_sourceController), FormatByteValue(m_channelMask));

        var sb = new StringBuilder();
        sb.Append(m_duplicate ? Localizer.Localize(StringTable2.Get(-1952073546)) : Localizer.Localize(StringTable2.Get(-1952073594)));
        sb.Append(FormatController(m_sourceControllerKind, m_sourceController));
        sb.Append(' ');

        // The channel counts as changed only when NewChannel is set and its single-bit mask
        // differs from the whole source mask. For example, mask 0x0001 with NewChannel 0 gives 1
        // == 1, so no channel part is added. Mask 0xFFFF with NewChannel 2 gives 4, which differs,
        // so the title shows the source mask and then the mask 4 for the target.
        bool changesChannel = m_newChannel >= 0 && (1 << m_newChannel) != m_channelMask;
        if (changesChannel)
        {
            sb.Append(Localizer.Localize(StringTable2.Get(-1952073558)));
            sb.Append(FormatByteValue(m_channelMask));
            sb.Append(' ');
        }

        sb.Append(Localizer.Localize(StringTable2.Get(-1952073380)));
        // A negative target controller number shows the source controller number instead.
        sb.Append(FormatController(m_targetControllerKind, m_targetController < 0 ? m_sourceController : m_targetController));
        sb.Append(Localizer.Localize(StringTable2.Get(-1952073386)));
        if (changesChannel)
            sb.Append(FormatByteValue(1u << NewChannel));
        else
            sb.Append(FormatByteValue(m_channelMask));

        // Pitch bend bounds are shown with 8192 subtracted, so stored values 0 and 16383 would
        // appear as -8192 and 8191; other kinds appear as stored.
        int sourceOffset = m_sourceControllerKind == ControllerKind.PitchBend ? 8192 : 0;
        int targetOffset = m_targetControllerKind == ControllerKind.PitchBend ? 8192 : 0;
        sb.AppendFormat(Localizer.Localize(StringTable2.Get(-1952073397)), m_sourceValueMin - sourceOffset, m_sourceValueMax - sourceOffset, m_targetValueMin - targetOffset, m_targetValueMax - targetOffset);
        return sb.ToString();
    }

    [Configurable("channelMask")]
    public uint ChannelMask
    {
        get { return m_channelMask; }
        // Each setter assigns inside the argument, so the field already holds the new value when
        // SetValueAndNotify receives it along with this property's numeric id.
        set { SetValueAndNotify(3, m_channelMask = value); }
    }

    [Configurable("sourceControllerKind")]
    public ControllerKind SourceControllerKind
    {
        get { return m_sourceControllerKind; }
        // Enum-typed settings are passed to SetValueAndNotify as their int value.
        set { SetValueAndNotify(72, (int)(m_sourceControllerKind = value)); }
    }

    [Configurable("sourceController")]
    public int SourceController
    {
        get { return m_sourceController; }
        set { SetValueAndNotify(4, m_sourceController = value); }
    }

    [Configurable("TargetControllerKind")]
    public ControllerKind TargetControllerKind
    {
        get { return m_targetControllerKind; }
        set { SetValueAndNotify(73, (int)(m_targetControllerKind = value)); }
    }

    [Configurable("targetController")]
    public int TargetController
    {
        get { return m_targetController; }
        set { SetValueAndNotify(5, m_targetController = value); }
    }

    [Configurable("newChannel")]
    public int NewChannel
    {
        get { return m_newChannel; }
        set { SetValueAndNotify(6, m_newChannel = value); }
    }

    [Configurable("duplicate")]
    public bool Duplicate
    {
        get { return m_duplicate; }
        set { SetValueAndNotify(7, m_duplicate = value); }
    }

    [Configurable("clamp")]
    public bool Clamp
    {
        // Reads true only for OutOfRangeMode.Clamp, and setting false selects Discard, so any
        // other mode also reads false. Setting it notifies through the OutOfRangeMode setter, not
        // with an id of its own.
        get { return m_outOfRangeMode == OutOfRangeMode.Clamp; }
        set { OutOfRangeMode = value ? OutOfRangeMode.Clamp : OutOfRangeMode.Discard; }
    }

    [Configurable("sourceMinValue")]
    public int SourceValueMin
    {
        get { return m_sourceValueMin; }
        set { SetValueAndNotify(8, m_sourceValueMin = value); }
    }

    [Configurable("sourceMaxValue")]
    public int SourceValueMax
    {
        get { return m_sourceValueMax; }
        set { SetValueAndNotify(9, m_sourceValueMax = value); }
    }

    [Configurable("targetMinValue")]
    public int TargetValueMin
    {
        get { return m_targetValueMin; }
        set { SetValueAndNotify(10, m_targetValueMin = value); }
    }

    [Configurable("targetMaxValue")]
    public int TargetValueMax
    {
        get { return m_targetValueMax; }
        set { SetValueAndNotify(11, m_targetValueMax = value); }
    }

    [Configurable("outOfRangeMode")]
    public OutOfRangeMode OutOfRangeMode
    {
        get { return m_outOfRangeMode; }
        set { SetValueAndNotify(84, (int)(m_outOfRangeMode = value)); }
    }

    // Older files stored the controller kind as a negative controller number
    void IJsonLoaded.OnJsonLoaded(IJsonReader reader)
    {
        // Any negative source number is read as an old-style kind. The target check excludes -1,
        // because -1 is the normal target value standing for the source controller. For example, a
        // stored target controller of -3 becomes kind (ControllerKind)(-3) with controller -1.
        // These assignments go to the fields directly, so no change notification is raised.
        if (m_sourceControllerKind == ControllerKind.CCCoarse && m_sourceController <= -1)
        {
            m_sourceControllerKind = (ControllerKind)m_sourceController;
            m_sourceController = -1;
        }
        if (m_targetControllerKind == ControllerKind.CCCoarse && m_targetController < -1)
        {
            m_targetControllerKind = (ControllerKind)m_targetController;
            m_targetController = -1;
        }
    }
}

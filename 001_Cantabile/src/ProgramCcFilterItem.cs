/*
 * Holds settings for a CC-to-program-map filter item: a channel mask, three CC numbers, a target
 * channel and a duplicate flag. Each setter stores the value and then notifies with a fixed
 * property index. GetTitle builds a readable summary from whichever CCs are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cantabile.Core;

internal sealed class ProgramCcFilterItem : MidiFilterItem
{
    public ProgramCcFilterItem() : base(MidiFilterItemType.CCToProgramMap)
    {
        // 0xFFFF sets the low 16 bits, one per channel, so every channel matches by default. The
        // -1 values mark the CCs and the new channel as unset.
        ChannelMask = 0xFFFF;
        SelectProgramCC = -1;
        NextProgramCC = -1;
        PreviousProgramCC = -1;
        NewChannel = -1;
        Duplicate = false;
    }

    // Config settings - Channel
    private uint _channelMask;
    [Configurable("channelMask")]
    public uint ChannelMask { get { return _channelMask; } set { SetValueAndNotify(3, _channelMask = value); } }

    // Config settings - CCs
    private int _selectProgramCC;
    [Configurable("selectProgramCC")]
    public int SelectProgramCC { get { return _selectProgramCC; } set { SetValueAndNotify(14, _selectProgramCC = value); } }

    private int _nextProgramCC;
    [Configurable("nextProgramCC")]
    public int NextProgramCC { get { return _nextProgramCC; } set { SetValueAndNotify(15, _nextProgramCC = value); } }

    private int _previousProgramCC;
    [Configurable("previousProgramCC")]
    public int PreviousProgramCC { get { return _previousProgramCC; } set { SetValueAndNotify(16, _previousProgramCC = value); } }

    // Target settings
    private int _newChannel;
    [Configurable("newChannel")]
    public int NewChannel { get { return _newChannel; } set { SetValueAndNotify(6, _newChannel = value); } }

    private bool _duplicate;
    [Configurable("duplicate")]
    public bool Duplicate { get { return _duplicate; } set { SetValueAndNotify(7, _duplicate = value); } }

    // Overrides
    private IEnumerable<int> GetCCs()
    {
        // Negative numbers mean unset, so only CCs of 0 and above are yielded, in select, next,
        // previous order.
        if (SelectProgramCC >= 0)
            yield return SelectProgramCC;

        if (NextProgramCC >= 0)
            yield return NextProgramCC;

        if (PreviousProgramCC >= 0)
            yield return PreviousProgramCC;
    }

    public override string GetTitle()
    {
        if (!GetCCs().Any())
            return Localizer.Localize("(CC to Model Select)");

        StringBuilder sb = new StringBuilder();

        // Source
        sb.Append(Localizer.Localize("If CC"));
        // Adds the plural suffix when more than one CC is set. GetCCs is lazy, so each call
        // re-evaluates it.
        if (GetCCs().Count() > 1)
            sb.Append(Localizer.Localize("s"));
        sb.Append(' ');
        sb.Append(string.Join(", ", GetCCs()));
        // A channel change counts only when a new channel is set and the mask is not exactly that
        // channel's bit. For example, NewChannel 2 with mask 0x4 gives 1<<2 == 4, so no change is
        // shown.
        bool bChangeChannel = NewChannel >= 0 && (1 << NewChannel != ChannelMask);
        if (bChangeChannel)
        {
            sb.Append(Localizer.Localize(" of "));
            sb.Append(FormatByteValue(ChannelMask));
        }

        // Target
        sb.Append(Localizer.Localize("then (Model Select)"));
        if (bChangeChannel)
        {
            // NewChannel is zero-based, so it is displayed plus one; for example, 2 shows as
            // Channel 3.
            sb.AppendFormat(Localizer.Localize(" send on Channel {0}"), NewChannel + 1);
        }
        else
        {
            sb.Append(FormatByteValue(ChannelMask));
        }

        return sb.ToString();
    }
}

/*
 * Describes a MIDI value-mapping filter: the event kind and controller it applies to, a channel
 * mask, input and output ranges, a curve amount and a mode. Each setter assigns its field and
 * passes the new value to the base class under a fixed numeric id. The curve settings go through
 * SetValueAndNotify, and the event kind and controller go through MakeArgument. GetTitle builds a
 * one-line description from the fields, using GetFineBase and GetValueRange for controller
 * numbering and the default range per kind. ApplyCurve hands the mapping itself to the base class.
 */
using System;
using System.Text;

internal sealed class VelocityCurveFilter : MidiFilterItem
{
    public enum EventKinds
    {
        NotesAndAftertouch,
        Notes,
        Aftertouch,
        ChannelPressure,
        PitchBend,
        Controller,
        FineController,
        RPNCoarse,
        RPNFine,
        NRPNCoarse,
        NRPNFine,
    };

    /// <summary>
    /// GetTitle indexes this array by the EventKinds value, so its order must follow the enum;
    /// there are eleven entries for eleven members.
    /// </summary>
    public static string[] EventKindNames = new string[] { 
        Localizer.Localize(StringTable2.cca(-1952104103)), 
        Localizer.Localize(StringTable2.cca(-1952104123)), 
        Localizer.Localize(StringTable2.cca(-1952104089)),
        Localizer.Localize(StringTable2.cca(-1952076191)), 
        Localizer.Localize(StringTable2.cca(-1952076274)), 
        Localizer.Localize(StringTable2.cca(-1952076380)), 
        Localizer.Localize(StringTable2.cca(-1952104175)),
        Localizer.Localize(StringTable2.cca(-1952076201)), 
        Localizer.Localize(StringTable2.cca(-1952076218)),
        Localizer.Localize(StringTable2.cca(-1952077387)), 
        Localizer.Localize(StringTable2.cca(-1952077401))
    };

    public VelocityCurveFilter() : base(Cantabile.Core.MidiFilterItemType.VelocityCurve)
    {
        // The defaults are all sixteen mask bits of 0xffff, 0..127 input and output, zero curve
        // and mode 0; _eventKind is already Notes from its field initializer.
        ChannelMask = 0xffff;
        InputMin = 0;
        InputMax = 127;
        OutputMin = 0;
        OutputMax = 127;
        Curve = 0.0f;
        Mode = 0;
    }

    // Properties
    [Configurable("channelMask")]
    public uint ChannelMask
    {
        get
        {
            return _channelMask;
        }
        set
        {
            // The assignment is the argument, so the field already holds the new value when the
            // base class is notified.
            SetValueAndNotify(3, _channelMask = value);
        }
    }

    [Configurable("inputMin")]
    public int InputMin
    {
        get
        {
            return _inputMin;
        }
        set
        {
            SetValueAndNotify(22, _inputMin = value);
        }
    }

    [Configurable("inputMax")]
    public int InputMax
    {
        get
        {
            return _inputMax;
        }
        set
        {
            SetValueAndNotify(23, _inputMax = value);
        }
    }

    [Configurable("outputMin")]
    public int OutputMin
    {
        get
        {
            return _outputMin;
        }
        set
        {
            SetValueAndNotify(24, _outputMin = value);
        }
    }

    [Configurable("outputMax")]
    public int OutputMax
    {
        get
        {
            return _outputMax;
        }
        set
        {
            SetValueAndNotify(25, _outputMax = value);
        }
    }

    [Configurable("curve")]
    public float Curve
    {
        get
        {
            return _curve;
        }
        set
        {
            SetValueAndNotify(26, _curve = value);
        }
    }

    [Configurable("mode")]
    public int Mode
    {
        get
        {
            return _mode;
        }
        set
        {
            SetValueAndNotify(27, _mode = value);
        }
    }

    /// <summary>
    /// Returns 0 for kinds without a controller number, and GetTitle then omits the number.
    /// </summary>
    public static int GetFineBase(EventKinds EventKind)
    {
        switch (EventKind)
        {
            case EventKinds.Controller:
                return 128;
            case EventKinds.FineController:
                return 32;
            case EventKinds.RPNCoarse:
            case EventKinds.RPNFine:
            case EventKinds.NRPNCoarse:
            case EventKinds.NRPNFine:
                return 16384;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Pitch bend and the fine controller, RPN and NRPN kinds use the 14-bit range of 16384; every
    /// other kind, notes included, uses 128.
    /// </summary>
    public static int GetValueRange(EventKinds EventKind)
    {
        switch (EventKind)
        {
            case EventKinds.PitchBend:
            case EventKinds.FineController:
            case EventKinds.RPNFine:
            case EventKinds.NRPNFine:
                return 16384;       // 14-bit range

            default:
                return 128;
        }
    }

    [Configurable("eventKind")]
    public EventKinds EventKind
    {
        get
        {
            return _eventKind;
        }
        set
        {
            MakeArgument(76, (int)(_eventKind = value));
        }
    }

    [Configurable("eventController")]
    public int EventController
    {
        get
        {
            return _eventController;
        }
        set
        {
            MakeArgument(77, _eventController = value);
        }
    }

    // Variables
    uint _channelMask;
    int _inputMin;
    int _inputMax;
    int _outputMin;
    int _outputMax;
    float _curve;
    int _mode;
    /// <summary>
    /// The default kind is Notes rather than the enum's first member, NotesAndAftertouch.
    /// </summary>
    EventKinds _eventKind = EventKinds.Notes;
    int _eventController;

    public double ApplyCurve(double value)
    { 
        // Delegates to the base class with id 28; the curve itself is not computed here.
        return GetScaledDouble(28, value);
    }

    // UI Display Name
    public override string GetTitle()
    {
        // An empty channel mask replaces the whole description with a single localized text.
        if (_channelMask == 0)
            return Localizer.Localize(StringTable2.cca(-1952104129));

        StringBuilder sb = new StringBuilder();
        
        sb.Append(StringTable2.cca(-1952103987));
        sb.Append(EventKindNames[(int)_eventKind]);

        // Controller number
        if (GetFineBase(_eventKind) > 0)
        {
            sb.Append(StringTable2.cca(-1952104000));
            sb.Append(_eventController.ToString());
        }

        // Input/Output range
        int eventMax = GetValueRange(_eventKind);
        // The range is shown only when it differs from 0 to the kind's GetValueRange value, such
        // as 128 for Notes or 16384 for PitchBend.
        if (_inputMin != 0 || _inputMax != eventMax || _outputMin != 0 || _outputMax != eventMax)
        {
            sb.AppendFormat(Localizer.Localize(StringTable2.cca(-1952103941)), _inputMin, _inputMax, _outputMin, _outputMax);
        }

        // Scale/Curve
        sb.AppendFormat(StringTable2.cca(-1952104038), _curve);
        // A curve within ±0.01 of zero takes the first text whatever the mode; otherwise mode 1
        // has its own text and other modes choose by sign, so 0.005 counts as zero and -0.3 takes
        // the negative text.
        if (Math.Abs(_curve) < 0.01)
        {
            sb.Append(Localizer.Localize(StringTable2.cca(-1952104056)));
        }
        else if (_mode == 1)
        {
            sb.Append(Localizer.Localize(StringTable2.cca(-1952104005)));
        }
        else
        {
            sb.Append(_curve > 0 ? Localizer.Localize(StringTable2.cca(-1952102828)) : Localizer.Localize(StringTable2.cca(-1952104022)));
        }

        // Channels
        sb.AppendFormat(Localizer.Localize(StringTable2.cca(-1952072793)), MidiFilterItem.FormatByteValue(_channelMask));

        return sb.ToString();
    }
}

/*
 * Stores the settings of a filter item of type NoteAsController and builds its display title. Each
 * property setter writes its field, then passes the new value with a fixed numeric key to
 * SetValueAndNotify from the base class. The constructor sets its defaults through these same
 * setters, so each default also goes through that call. GetTitle reads the fields directly. It
 * first returns a short status text for incomplete or inconsistent settings, then joins the note
 * range, an optional modifier prefix, the channel mask and the controller text into one localized
 * line.
 */
using Cantabile;
using Cantabile.Core;
using System;
using System.Text;

internal sealed class NoteToControllerItem : MidiFilterItem
{
    private uint _channelMask;
    private NoteMode _mode;
    private int _modifierController;
    private int _noteMin;
    private int _noteMax;
    private int _targetController;
    private int _targetChannel;
    private int _minValue;
    private int _maxValue;

    public NoteToControllerItem() : base(MidiFilterItemType.NoteAsController)
    {
        // 65535 sets the low 16 bits of the mask. A mask of 0 makes GetTitle report the item as
        // incomplete.
        this.ChannelMask = 65535;
        this.Mode = NoteMode.Variable;
        // -1 leaves out the modifier prefix in the title, and TargetChannel -1 below leaves out
        // the target channel suffix.
        this.ModifierController = -1;
        this.NoteMin = 48;
        this.NoteMax = 72;
        this.TargetController = 0;
        this.TargetChannel = -1;
        this.MaxValue = 127;
        this.MinValue = 0;
    }

    [Configurable("channelMask")]
    public uint ChannelMask
    {
        get
        {
            return this._channelMask;
        }
        set
        {
            // The assignment expression stores the field first and yields the stored value, which
            // is then passed on with this property's key.
            SetValueAndNotify(3, this._channelMask = value);
        }
    }

    [Configurable("mode")]
    public NoteMode Mode
    {
        get
        {
            return this._mode;
        }
        set
        {
            SetValueAndNotify(27, (int)(this._mode = value));
        }
    }

    [Configurable("modifierController")]
    public int ModifierController
    {
        get
        {
            return this._modifierController;
        }
        set
        {
            SetValueAndNotify(51, this._modifierController = value);
        }
    }

    [Configurable("noteMin")]
    public int NoteMin
    {
        get
        {
            return this._noteMin;
        }
        set
        {
            SetValueAndNotify(52, this._noteMin = value);
        }
    }

    [Configurable("noteMax")]
    public int NoteMax
    {
        get
        {
            return this._noteMax;
        }
        set
        {
            SetValueAndNotify(53, this._noteMax = value);
        }
    }

    [Configurable("targetController")]
    public int TargetController
    {
        get
        {
            return this._targetController;
        }
        set
        {
            SetValueAndNotify(5, this._targetController = value);
        }
    }

    [Configurable("targetChannel")]
    public int TargetChannel
    {
        get
        {
            return this._targetChannel;
        }
        set
        {
            SetValueAndNotify(54, this._targetChannel = value);
        }
    }

    [Configurable("minValue")]
    public int MinValue
    {
        get
        {
            return this._minValue;
        }
        set
        {
            SetValueAndNotify(55, this._minValue = value);
        }
    }

    [Configurable("maxValue")]
    public int MaxValue
    {
        get
        {
            return this._maxValue;
        }
        set
        {
            SetValueAndNotify(56, this._maxValue = value);
        }
    }

    public override string GetTitle()
    {
        // A title is only built when at least one mask bit is set and the controller number is not
        // negative.
        if (this._channelMask == 0 || this._targetController < 0)
        {
            return Localizer.Localize("(Incomplete)");
        }
        if (this._noteMin > this._noteMax)
        {
            return Localizer.Localize("(Invalid Note Range)");
        }
        // Variable mode needs at least two notes, so a single-note range is rejected here, while
        // Buttons mode accepts it.
        if (this._noteMin == this._noteMax && this._mode == NoteMode.Variable)
        {
            return Localizer.Localize("(Key Sweep Requires Note Range)");
        }
        // When shown, the modifier controller number goes in front of the "on" part of the title,
        // for example "[64]:".
        var modifierText = this._modifierController >= 0 ? string.Format(Localizer.Localize("[{0}]:"), this._modifierController) : string.Empty;
        var noteText = NoteNameFormatter.FormatNoteName(this._noteMin);
        if (this._noteMax != this._noteMin)
        {
            // The separator between the two note names comes from the string table and is added
            // only when the range spans more than one note.
            noteText += StringTable2.cca(-1952062836) + NoteNameFormatter.FormatNoteName(this._noteMax);
        }
        string controllerText;
        if (this._mode == NoteMode.Variable)
        {
            controllerText = string.Format(Localizer.Localize("CC {0}"), this._targetController);
        }
        else
        {
            // The count is inclusive of both ends: notes 60 to 64 give 4 + 1 = 5 controllers.
            int noteCount;
            if (this._noteMin < this._noteMax)
            {
                noteCount = this._noteMax - this._noteMin;
            }
            else
            {
                noteCount = this._noteMin - this._noteMax;
            }
            noteCount++;
            if (noteCount == 1)
            {
                controllerText = string.Format(Localizer.Localize("CC {0}"), this._targetController);
            }
            else
            {
                // Consecutive controllers start at TargetController, with one per note, and are
                // capped at 127. For example, controller 20 with 5 notes gives "CC 20-24", and
                // controller 125 with 5 notes gives 129, which is clamped to "CC 125-127".
                int lastController = this._targetController + noteCount-1;
                if (lastController > 127)
                {
                    lastController = 127;
                }
                controllerText = string.Format(Localizer.Localize("CC {0}-{1}"), this._targetController, lastController);
            }
        }
        var builder = new StringBuilder();
        builder.AppendFormat(Localizer.Localize("{0} {1}on {2} as {3}"), noteText, modifierText, MidiFilterItem.FormatByteValue(this._channelMask), controllerText);
        // The suffix is skipped when the mask selects exactly the target channel's bit.
        // TargetChannel 0 with mask 1 adds nothing, but the default mask 65535 with TargetChannel
        // 2 adds " (target channel 3)", because the number is shown one-based.
        if (this._targetChannel >= 0 && this._channelMask != 1 << this._targetChannel)
        {
            builder.AppendFormat(Localizer.Localize(" (target channel {0})"), this._targetChannel + 1);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Variable uses a single controller, and Buttons uses one consecutive controller per note in
    /// the range, as the title text shows.
    /// </summary>
    public enum NoteMode
    {
        Variable = 0,
        Buttons = 1
    }
}

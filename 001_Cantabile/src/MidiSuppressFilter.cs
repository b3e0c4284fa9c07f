/*
 * Holds the settings of a suppress-events MIDI filter item. Each setter stores its value in a
 * backing field and reports it through SetValueAndNotify under a fixed numeric key. GetTitle turns
 * the fields into a one-line summary. The EventMask setter folds the obsolete notes bit into
 * AllowNotes before reporting the mask.
 */
using System;
using System.Collections.Generic;
using Cantabile.Core;

sealed class MidiSuppressFilter : MidiFilterItem
{
    /// <summary>
    /// With these defaults GetTitle returns "No Events": both lists are empty, neither allow flag
    /// is set and no event bit is on.
    /// </summary>
    public MidiSuppressFilter()
        : base(MidiFilterItemType.SuppressEvents)
    {
        // Sets the low 16 bits of the mask. Any non-zero mask lets GetTitle list filters, while
        // zero forces "No Events".
        ChannelMask = 0xFFFF;
        EventMask = EventKinds.None;
        Notes = string.Empty;
        Controllers = string.Empty;

        AllowControllers = false;
        AllowNotes = false;
    }

    [Configurable("channelMask")]
    public uint ChannelMask
    {
        get { return _channelMask; }
        set { SetValueAndNotify(3, _channelMask = value); }
    }

    /// <summary>
    /// Each value is a single bit, so kinds combine with | and are tested with &amp;. Bits 1 and 8
    /// are unused.
    /// </summary>
    [Flags]
    public enum EventKinds
    {
        None = 0,
        _NotesObsolete = 2,
        AfterTouch = 4,
        ProgramChange = 16,
        ChannelPressure = 32,
        PitchBend = 64,
    }

    [Configurable("eventMask")]
    public EventKinds EventMask
    {
        get { return _eventMask; }
        set
        {
            // Convert item to allowNotes flag
            _eventMask = value;
            // For example, assigning AfterTouch | _NotesObsolete (6) sets AllowNotes to true,
            // which sends its own notification first. The mask then drops to 4, and 4 is what gets
            // reported.
            if ((_eventMask & EventKinds._NotesObsolete) != 0)
            {
                AllowNotes = true;
                _eventMask &= ~EventKinds._NotesObsolete;
            }

            SetValueAndNotify(57, (int)_eventMask);
        }
    }

    [Configurable("allowControllers")]
    public bool AllowControllers
    {
        get { return _allowControllers; }
        set { SetValueAndNotify(74, _allowControllers = value); }
    }


    [Configurable("controllers")]
    public string Controllers
    {
        get { return _controllers; }
        set
        {
            _controllers = value;
            SetValueAndNotify(58, _controllers);
        }
    }

    [Configurable("allowNotes")]
    public bool AllowNotes
    {
        get { return _allowNotes; }
        set { SetValueAndNotify(75, _allowNotes = value); }
    }


    [Configurable("notes")]
    public string Notes
    {
        get { return _notes; }
        set
        {
            _notes = value;

            // The getter returns the text exactly as given, while the reported value is that text
            // parsed into a range set and formatted again.
            RangeSet ranges = new RangeSet();
            ranges.Parse(value, true);
            SetValueAndNotify(59, ranges.Format(false));
        }
    }

    /// <summary>
    /// Parts are listed in a fixed order: notes, then controllers, then each set event bit. An
    /// empty list with its allow flag set yields an "All ..." part. For example, AllowNotes true,
    /// Notes "60-64" and PitchBend set give "Suppress Allow Notes: 60-64, All Pitch Bend".
    /// </summary>
    public override string GetTitle()
    {
        List<string> filters = new List<string>();

        if (string.IsNullOrEmpty(Notes))
        {
            if (AllowNotes)
            {
                filters.Add(Localizer.Localize("All Notes"));
            }
        }
        else
        {
            filters.Add(string.Format(Localizer.Localize("{0} Notes: {1}"), AllowNotes ? Localizer.Localize("Allow") : string.Empty, Notes));
        }

        if (string.IsNullOrEmpty(Controllers))
        {
            if (AllowControllers)
            {
                filters.Add("All Controllers");
            }
        }
        else
        {
            filters.Add(string.Format(Localizer.Localize("{0} Controllers: {1}"), AllowControllers ? Localizer.Localize("Allow") : string.Empty, Controllers));
        }

        if ((_eventMask & EventKinds.AfterTouch) != 0)
        {
            filters.Add(Localizer.Localize("All Aftertouch"));
        }
        if ((_eventMask & EventKinds.ProgramChange) != 0)
        {
            filters.Add(Localizer.Localize("All Program Changes"));
        }
        if ((_eventMask & EventKinds.ChannelPressure) != 0)
        {
            filters.Add(Localizer.Localize("All Channel Pressure"));
        }
        if ((_eventMask & EventKinds.PitchBend) != 0)
        {
            filters.Add(Localizer.Localize("All Pitch Bend"));
        }

        // A zero channel mask overrides every collected part.
        if (filters.Count == 0 || ChannelMask == 0)
        {
            return Localizer.Localize("No Events");
        }

        return string.Format(Localizer.Localize("Suppress {0}"), string.Join(", ", filters));
    }

    uint _channelMask;

    EventKinds _eventMask;

    string _controllers;

    bool _allowControllers;

    string _notes;

    bool _allowNotes;
}

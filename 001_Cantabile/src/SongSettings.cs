/*
 * Holds one song's media player settings, which are serialized through the Configurable fields,
 * and manages a sorted list of named play ranges with one current selection. The playback window
 * and loop count live in their own fields. SetCurrentPlayRange copies a range into those fields,
 * and CommitPlayRanges copies them back into the current range. When the user moves the window
 * while a permanent range (or none) is selected, CheckCurrentRange creates a temporary range. The
 * _updating flag blocks setter calls made by handlers while a selection change fires its events.
 * After loading, OnJsonLoaded turns the saved range name back into a reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using PetaJson;
using Cantabile;
using Cantabile.Racks;

public sealed class SongSettings : IJsonLoaded
{
    /// <summary>
    /// The rack that MarkModified notifies; while it is null, changes are not reported anywhere.
    /// </summary>
    private MediaPlayerRack _data;
    public MediaPlayerRack GetMediaSource() => _data;
    public void SetMediaSource(MediaPlayerRack value) => _data = value;

    // Serialization
    public string label;
    [Configurable("name")]
    private string _name;
    [Configurable("filename")]
    private string _filename;
    [Configurable("relativeFilename")]
    private string _relativeFilename;
    [Configurable("speed")]
    private float _speed = 1.0f;
    [Configurable("tempo")]
    private int? _tempo;
    [Configurable("timeSignature")]
    private TimeSignature2? _timeSignature;
    [Configurable("transpose")]
    private int _outputTranspose;
    [Configurable("ignoreGlobalTranspose")]
    private bool _ignoreGlobalTranspose = true;
    [Configurable("gain")]
    private float _outputGain = 1;
    [Configurable("audioPortAssignments")]
    public List<ChannelRoute> audioPortAssignments = new List<ChannelRoute>();
    [Configurable("midiPortAssignments")]
    public List<MidiRouteSettings> midiPortAssignments = new List<MidiRouteSettings>();
    /// <summary>
    /// Holds the range name read from JSON only until OnJsonLoaded resolves it against _markers.
    /// </summary>
    private string _currentMarkerName;
    private LoopRegion _currentMarker;
    /// <summary>
    /// True only while SetCurrentPlayRange fires its handlers. SetPositions, the view setters and
    /// SetLoopCount return early while it is set, so values echoed back by handlers neither
    /// overwrite the fields nor spawn a temporary range.
    /// </summary>
    private bool _updating;
    private Action _strongMarkerChangedHandlers;
    private Action _markerListChangedHandlers;
    [Configurable("startPosition")]
    private long _segmentStart = 0;
    private Action _strongSegmentChangedHandlers;
    [Configurable("playRanges", IsRequired = true)]
    private List<LoopRegion> _markers = new List<LoopRegion>();
    [Configurable("endPosition")]
    private long _segmentEnd = -1;
    [Configurable("viewStartPosition")]
    private long _viewSegmentStart = 0;
    [Configurable("viewEndPosition")]
    private long _viewSegmentEnd = -1;
    [Configurable("loopCount")]
    private int _loopCount = 1;
    private Action _strongLoopChangedHandlers;
    [Configurable("timeFormat")]
    private TimeFormat _timeFormat;

    /// <summary>
    /// Saves the selected range by name. The setter only records the name, and the reference is
    /// looked up in OnJsonLoaded, once the play ranges have been read.
    /// </summary>
    [Configurable("currentPlayRange")]
    private string CurrentPlayRangeName
    {
        get
        {
            if (_currentMarker != null)
                return _currentMarker.GetName();
            else
                return null;
        }
        set
        {
            _currentMarkerName = value;
        }
    }

    public string GetTrackName()
    {
        return _name;
    }

    public void SetTrackName(string value)
    {
        _name = value;
    }

    public string GetFilePath()
    {
        return _filename;
    }

    /// <summary>
    /// The time format is chosen only while no file name is set, so later reassignments keep
    /// whatever format is current. For example, assigning a MIDI file first gives Musical, and
    /// switching to an audio file afterwards leaves it Musical.
    /// </summary>
    public void SetFilePath(string value)
    {
        // Pick the time format from the first file assigned
        if (string.IsNullOrEmpty(_filename))
        {
            if (MediaPlayerRack.GetFileKind(value) == SourceKind.Midi)
                _timeFormat = TimeFormat.Musical;
            else
                _timeFormat = TimeFormat.Realtime;
        }
        _filename = value;
    }

    public int? GetTempo()
    {
        return _tempo;
    }

    public void SetTempo(int? value)
    {
        _tempo = value;
    }

    public TimeSignature2? GetTimeSignature()
    {
        return _timeSignature;
    }

    public void SetTimeSignature(TimeSignature2? value)
    {
        _timeSignature = value;
    }

    public float GetSpeed()
    {
        return _speed;
    }

    public void SetSpeed(float value)
    {
        _speed = value;
    }

    public int GetTranspose()
    {
        return _outputTranspose;
    }

    public void SetTranspose(int value)
    {
        _outputTranspose = value;
    }

    public bool GetIgnoreGlobalTranspose()
    {
        return _ignoreGlobalTranspose;
    }

    public void SetIgnoreGlobalTranspose(bool value)
    {
        _ignoreGlobalTranspose = value;
    }

    public float GetGain()
    {
        return _outputGain;
    }

    public void SetGain(float value)
    {
        _outputGain = value;
    }

    /// <summary>
    /// Worked out from the current file name on every call, so it follows SetFilePath at once.
    /// </summary>
    public SourceKind GetMediaKind()
    {
        return MediaPlayerRack.GetFileKind(_filename);
    }

    private void MarkModified()
    {
        if (GetMediaSource() != null)
            GetMediaSource().OnModified(false, ModifySource.MediaPlayer);
    }

    /// <summary>
    /// Stores _filename relative to the given file so that ResolveFilePath can rebuild it from the
    /// same reference file.
    /// </summary>
    internal void SetRelativeFilePath(string filename)
    {
        _relativeFilename = PathHelpers.MakeRelativeToFile(filename, _filename);
    }

    /// <summary>
    /// The rebuilt path replaces _filename only if that file exists; otherwise the stored absolute
    /// path is kept.
    /// </summary>
    internal void ResolveFilePath(string filename)
    {
        if (_relativeFilename != null)
        {
            string full = PathHelpers.CombineWithFile(filename, _relativeFilename);
            if (File.Exists(full))
            {
                _filename = full;
            }
        }
    }

    /// <summary>
    /// Replaces the audio list with fresh routings; the MIDI branch likewise starts a fresh
    /// list. A null device leaves both untouched.
    /// </summary>
    public void BuildPortAssignments(MediaPlayerRack rack, DeviceControl device)
    {
        if (device == null)
            return;

        // An audio file with no audio ports on the rack falls through and does nothing. Any other
        // kind is handled as MIDI, and only if the rack has a MIDI port.
        if (GetMediaKind() == SourceKind.Audio)
        {
            // Audio file reader
            if (rack.GetAudioPorts().Count > 0)
            {
                var port = rack.GetAudioPorts()[0];
                // The device must be an AudioStreamHost here; otherwise the cast throws, which the
                // one-argument overload swallows.
                var stream = (AudioStreamHost)(object)device;
                audioPortAssignments = new List<ChannelRoute>();

                if (port.GetChannels().Count == 1)
                {
                    // Mix all source channels down into the single port channel
                    for (int i = 0; i < stream.ChannelCount(); i++)
                    {
                        // Every source channel gets an equal share. For example, a stereo file
                        // gives two routes at MixLevel 0.5 into the single port channel.
                        var newRouting = new ChannelRoute()
                        {
                            PortName = port.Name,
                            PortChannel = port.GetChannels()[0].Name,
                            SourceChannel = i,
                            FadePlacement = FadePlacement.None,
                            PanPlacement = PanPlacement.None,
                            MixLevel = 1f / stream.ChannelCount(),
                        };
                        audioPortAssignments.Add(newRouting);
                    }
                    return;
                }

                // Route each source channel to the matching port channel
                for (int i = 0; i < Math.Min(stream.ChannelCount(), rack.GetAudioPorts()[0].GetChannels().Count); i++)
                {
                    // Only min(source channels, port channels) routes are built. For example, a
                    // 6-channel file on a stereo port gives two routes, and source channels 2 to 5
                    // are left unrouted.
                    var channel = rack.GetAudioPorts()[0].GetChannels()[i];
                    var newRouting = new ChannelRoute()
                    {
                        PortName = rack.GetAudioPorts()[0].Name,
                        PortChannel = channel.Name,
                        SourceChannel = i,
                        FadePlacement = FadePlacement.None,
                        MixLevel = 1f,
                    };

                    // Pan is set only for multichannel sources: channel 0 gets left balance,
                    // channel 1 gets right balance, and the rest get none. A mono source keeps
                    // ChannelRoute's default pan.
                    if (stream.ChannelCount() > 1)
                    {
                        if (i == 0)
                            newRouting.PanPlacement = PanPlacement.LeftBalance;
                        else if (i == 1)
                            newRouting.PanPlacement = PanPlacement.RightBalance;
                        else
                            newRouting.PanPlacement = PanPlacement.None;
                    }

                    audioPortAssignments.Add(newRouting);
                }
                return;
            }
        }
        else if (rack.GetMidiPorts().Count != 0)
        {
            // MIDI file reader
            var midiPort = rack.GetMidiPorts()[0];
            var file = (FileDevice)(object)device;

            // Create a routing for each track in the source
            midiPortAssignments = new List<MidiRouteSettings>();
            // One route per track keeps SourceTrack aligned with the track index. Tracks without
            // events get a null PortName rather than being skipped.
            for (int i = 0; i < file.GetTracks().Count; i++)
            {
                var newRouting = new MidiRouteSettings()
                {
                    SourceTrack = i,
                    PortName = file.GetTracks()[i].HasEvents() ? midiPort.Name : null,
                };
                midiPortAssignments.Add(newRouting);
            }
        }
    }

    /// <summary>
    /// Opens _filename, builds the routings and disposes the device. Any failure, such as a missing
    /// file, an open error or a failed cast, is swallowed and leaves the existing assignments
    /// unchanged.
    /// </summary>
    public void BuildPortAssignments(MediaPlayerRack rack)
    {
        try
        {
            using (DeviceControl device = MediaPlayerRack.OpenSource(_filename))
            {
                BuildPortAssignments(rack, device);
            }
        }
        catch
        {
        }
    }

    // Play Ranges ---------------------------------------------------------------------

    // All defined play ranges
    public List<LoopRegion> GetPlayRanges() => _markers;

    // Selected play range
    public LoopRegion GetCurrentPlayRange() => _currentMarker;

    /// <summary>
    /// Selecting the same instance returns without firing events. The outgoing range is either
    /// dropped from the list, if it is temporary, or committed with the current field values. This
    /// must happen before those fields are overwritten below.
    /// </summary>
    public void SetCurrentPlayRange(LoopRegion segment)
    {
        if (object.ReferenceEquals(_currentMarker, segment))
            return;

        // If current marker not a "real" marker then remove it 
        if (_currentMarker != null)
        {
            if (_currentMarker.Temporary)
            {
                _markers.Remove(_currentMarker);
            }
            else
            {
                CommitPlayRanges();
            }
        }

        _currentMarker = segment;

        // Clearing the selection resets the window and loop count to their defaults.
        if (segment != null)
        {
            _loopCount = segment.GetLoopCount();
            _segmentStart = segment.GetStartPosition();
            _segmentEnd = segment.GetEndPosition();
            _viewSegmentStart = segment.GetViewStartPosition();
            _viewSegmentEnd = segment.GetViewEndPosition();
        }
        else
        {
            _loopCount = 1;
            _segmentStart = 0;
            _segmentEnd = -1;
            _viewSegmentStart = 0;
            _viewSegmentEnd = -1;
        }

        // Handlers fire in a fixed order: segment, loop, range, then list. Setter calls made from
        // inside them are ignored until the flag is cleared.
        _updating = true;

        if (_strongSegmentChangedHandlers != null)
            _strongSegmentChangedHandlers();

        if (_strongLoopChangedHandlers != null)
            _strongLoopChangedHandlers();

        if (_strongMarkerChangedHandlers != null)
            _strongMarkerChangedHandlers();

        if (_markerListChangedHandlers != null)
            _markerListChangedHandlers();

        _updating = false;
    }

    /// <summary>
    /// Lock-free add: the combined delegate is stored only if the field still holds the value that
    /// was read; otherwise the loop retries with the newer value.
    /// </summary>
    public void AddPlayRangeChangedHandler(Action del)
    {
        Action current = _strongMarkerChangedHandlers;
        Action previous;
        do
        {
            previous = current;
            var combined = (Action)Delegate.Combine(previous, del);
            current = Interlocked.CompareExchange(ref _strongMarkerChangedHandlers, combined, previous);
        } while (!object.ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Same retry loop as the add; removing a delegate that is not registered leaves the field
    /// unchanged.
    /// </summary>
    public void RemovePlayRangeChangedHandler(Action del)
    {
        Action current = _strongMarkerChangedHandlers;
        Action previous;
        do
        {
            previous = current;
            var removed = (Action)Delegate.Remove(previous, del);
            current = Interlocked.CompareExchange(ref _strongMarkerChangedHandlers, removed, previous);
        } while (!object.ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Same retry pattern, for handlers fired whenever the list of ranges changes.
    /// </summary>
    public void AddPlayRangeListChangedHandler(Action del)
    {
        Action current = _markerListChangedHandlers;
        Action previous;
        do
        {
            previous = current;
            var combined = (Action)Delegate.Combine(previous, del);
            current = Interlocked.CompareExchange(ref _markerListChangedHandlers, combined, previous);
        } while (!object.ReferenceEquals(current, previous));
    }

    public void RemovePlayRangeListChangedHandler(Action del)
    {
        Action current = _markerListChangedHandlers;
        Action previous;
        do
        {
            previous = current;
            var removed = (Action)Delegate.Remove(previous, del);
            current = Interlocked.CompareExchange(ref _markerListChangedHandlers, removed, previous);
        } while (!object.ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Existing ranges with this name are removed first. For example, if "Verse" is current and
    /// permanent, it is deleted, and a new "Verse" is created, selected and filled from the current
    /// fields. A temporary current range is instead promoted in place, and it keeps its position in
    /// the list.
    /// </summary>
    public void AddPlayRange(string name)
    {
        // Remove any existing range with the same name
        _markers.RemoveAll(x => x.GetName() == name);

        // Promote a temporary range by naming it
        if (_currentMarker != null && _currentMarker.Temporary)
        {
            _currentMarker.Temporary = false;
            _currentMarker.SetName(name);
        }
        else
        {
            LoopRegion item = new LoopRegion();
            item.SetName(name);
            _currentMarker = item;
            _markers.Add(_currentMarker);
        }

        // Capture current settings, sort and mark modified
        CommitPlayRanges();

        // Fire events
        if (_markerListChangedHandlers != null)
        {
            _markerListChangedHandlers();
        }
    }

    /// <summary>
    /// Writes the current window and loop count into the selected range, re-sorts the list and
    /// notifies the rack. Nothing reaches a range's stored positions except through here.
    /// </summary>
    public void CommitPlayRanges()
    {
        // Update the current selection's info
        if (_currentMarker != null)
        {
            _currentMarker.SetStartPosition(GetStartPosition());
            _currentMarker.SetEndPosition(GetEndPosition());
            _currentMarker.SetViewStartPosition(GetViewStartPosition());
            _currentMarker.SetViewEndPosition(GetViewEndPosition());
            _currentMarker.SetLoopCount(GetLoopCount());
        }

        // Keep play ranges sorted
        SortPlayRanges();

        // Update bindings
        MarkModified();
    }

    /// <summary>
    /// Ranges are ordered by start, then by end, then by name ignoring case. For example,
    /// (0,100,"b") comes before (0,200,"a"), which comes before (50,60,"a").
    /// </summary>
    public void SortPlayRanges()
    {
        _markers.Sort((a, b) =>
        {
            if (a.GetStartPosition() < b.GetStartPosition())
                return -1;
            if (a.GetStartPosition() > b.GetStartPosition())
                return 1;
            if (a.GetEndPosition() < b.GetEndPosition())
                return -1;
            if (a.GetEndPosition() > b.GetEndPosition())
                return 1;
            return string.Compare(a.GetName(), b.GetName(), true);
        });
    }

    /// <summary>
    /// Expects a range to be selected. Renaming also makes a temporary range permanent, and only
    /// the list handlers fire, not the range-changed ones.
    /// </summary>
    public void RenameCurrentPlayRange(string name)
    {
        _currentMarker.SetName(name);
        _currentMarker.Temporary = false;

        SortPlayRanges();

        if (_markerListChangedHandlers != null)
        {
            _markerListChangedHandlers();
        }

        MarkModified();
    }

    /// <summary>
    /// Deselecting first lets SetCurrentPlayRange commit or drop the range and reset the fields.
    /// The range is then removed from the list.
    /// </summary>
    public void RemoveCurrentPlayRange()
    {
        if (_currentMarker != null)
        {
            LoopRegion segment = _currentMarker;
            SetCurrentPlayRange(null);
            _markers.Remove(segment);

            if (_markerListChangedHandlers != null)
                _markerListChangedHandlers();

            // Update bindings
            MarkModified();
        }
    }

    /// <summary>
    /// Runs after the window changes outside a selection change. If a temporary range is already
    /// current, it is reused, so its stored positions are only refreshed at the next commit.
    /// </summary>
    private void CheckCurrentRange()
    {
        if (_updating)
            return;

        if (_currentMarker != null && _currentMarker.Temporary)
            return;

        // Automatically create a temporary range when the playback range was changed
        LoopRegion previous = _currentMarker;
        // Clearing the selection first makes AddPlayRange create a new range instead of altering
        // or promoting the previous one. The previous range is not committed, so it keeps its old
        // positions.
        _currentMarker = null;
        // The temporary range takes a localized name from the string table and records the
        // previous range's name as its description.
        AddPlayRange(Localizer.Localize(StringTable2.GetString(-1952161818)));
        _currentMarker.Temporary = true;
        if (previous != null)
            _currentMarker.SetDescription(previous.GetName());
    }

    public long GetStartPosition()
    {
        return _segmentStart;
    }

    public long GetEndPosition()
    {
        return _segmentEnd;
    }

    /// <summary>
    /// Ignored during a selection change. Otherwise it may create a temporary range, which
    /// AddPlayRange commits with these new positions. Start-position handlers fire for any change,
    /// including a change to the end only.
    /// </summary>
    public void SetPositions(long position, long position_end)
    {
        if (_updating)
            return;

        _segmentStart = position;
        _segmentEnd = position_end;

        // Check current range settings
        CheckCurrentRange();

        // Fire events
        if (_strongSegmentChangedHandlers != null)
        {
            _strongSegmentChangedHandlers();
        }
    }

    /// <summary>
    /// These handlers also fire when the selection changes, not just from SetPositions.
    /// </summary>
    public void AddStartPositionChangedHandler(Action del)
    {
        Action current = _strongSegmentChangedHandlers;
        Action previous;
        do
        {
            previous = current;
            var combined = (Action)Delegate.Combine(previous, del);
            current = Interlocked.CompareExchange(ref _strongSegmentChangedHandlers, combined, previous);
        } while (!object.ReferenceEquals(current, previous));
    }

    public void RemoveStartPositionChangedHandler(Action del)
    {
        Action current = _strongSegmentChangedHandlers;
        Action previous;
        do
        {
            previous = current;
            var removed = (Action)Delegate.Remove(previous, del);
            current = Interlocked.CompareExchange(ref _strongSegmentChangedHandlers, removed, previous);
        } while (!object.ReferenceEquals(current, previous));
    }

    public long GetViewStartPosition()
    {
        return _viewSegmentStart;
    }

    /// <summary>
    /// View positions fire no event, create no temporary range and do not mark the song modified.
    /// They reach the current range only at the next commit.
    /// </summary>
    public void SetViewStartPosition(long location)
    {
        if (_updating)
            return;

        _viewSegmentStart = location;
    }

    public long GetViewEndPosition()
    {
        return _viewSegmentEnd;
    }

    public void SetViewEndPosition(long location_end)
    {
        if (_updating)
            return;

        _viewSegmentEnd = location_end;
    }

    public int GetLoopCount()
    {
        return _loopCount;
    }

    /// <summary>
    /// Unlike SetPositions, a loop count change never creates a temporary range. It is stored into
    /// the current range only at the next commit.
    /// </summary>
    public void SetLoopCount(int lc)
    {
        if (_updating)
            return;

        _loopCount = lc;

        // Fire custom event
        if (_strongLoopChangedHandlers != null)
        {
            _strongLoopChangedHandlers();
        }

        MarkModified();
    }

    public void AddLoopCountChangedHandler(Action del)
    {
        Action current = _strongLoopChangedHandlers;
        Action previous;
        do
        {
            previous = current;
            var combined = (Action)Delegate.Combine(previous, del);
            current = Interlocked.CompareExchange(ref _strongLoopChangedHandlers, combined, previous);
        } while (!object.ReferenceEquals(current, previous));
    }

    public void RemoveLoopCountChangedHandler(Action del)
    {
        Action current = _strongLoopChangedHandlers;
        Action previous;
        do
        {
            previous = current;
            var removed = (Action)Delegate.Remove(previous, del);
            current = Interlocked.CompareExchange(ref _strongLoopChangedHandlers, removed, previous);
        } while (!object.ReferenceEquals(current, previous));
    }

    public TimeFormat GetTimeFormat()
    {
        return _timeFormat;
    }

    /// <summary>
    /// Marks the song modified so the rack sees the new format.
    /// </summary>
    public void SetTimeFormat(TimeFormat value)
    {
        _timeFormat = value;
        MarkModified();
    }

    /// <summary>
    /// A saved name with no matching range leaves nothing selected. The window fields are loaded
    /// separately and are not copied from the matched range.
    /// </summary>
    public void OnJsonLoaded(IJsonReader reader)
    {
        // Select the current marker
        if (_currentMarkerName != null)
        {
            _currentMarker = _markers.FirstOrDefault(x => x.GetName() == _currentMarkerName);
            _currentMarkerName = null;
        }
    }
}

/*
 * Exposes the audio engine's transport as a binding source and target. Play, stop, rewind and
 * their toggles come in through SetBindingValue, and state, tempo and time signature are read
 * through GetBindingValue. Position watches are added as IKeystrokeBinding listeners. The
 * constructor hooks engine events, and state, tempo and time-signature changes are published
 * through _notifier keyed by BindingId. Each AddListener call creates a BindingSubscription whose
 * control is attached to a transport. When the active transport changes, every subscription is
 * re-attached to the new transport and the position handler is moved, and each position change
 * recomputes every subscription's tick range.
 */
using System;
using System.Collections.Generic;
using Cantabile;
using Cantabile.Core;

internal sealed class TransportBindings : IBindingSource, IBindingTarget, BindingSource, IMidiValueDecoder, IBindingRangeProvider, IKeystrokeBinding
{
    /// <summary>
    /// These integer ids are the cmd and propertyId values and the first BindingPoint argument; ids
    /// 5 to 10 are listed as binding points but have no member here.
    /// </summary>
    enum BindingId
    {
        Play = 0,
        Stop = 1,
        Rewind = 2,
        PlayStop = 3,
        PlayRewind = 4,
        PositionReached = 11,
        PositionPassed = 12,
        AfterPosition = 13,
        BeforePosition = 14,
        InRange = 15,
        PositionLooped = 16,
        Playing = 17,
        Paused = 18,
        Stopped = 19,
        State = 20,
        Tempo = 21,
        TimeSignatureNumerator = 22,
        TimeSignatureDenominator = 23,
        TimeSignatureDenominatorPower = 24,
    }

    /// <summary>
    /// Used for the song and transport checks in Get/SetBindingValue, while event hookup and
    /// listener attach go through HostController.GetInstance().
    /// </summary>
    HostController _host;
    /// <summary>
    /// The state last seen by TransportStateChanged, compared with the new state to choose
    /// notifications; it starts at TransportState's default value.
    /// </summary>
    TransportState _lastTransportState;
    /// <summary>
    /// The transport whose position handler is registered; only ActiveTransportChanged sets it, so
    /// it stays null until that event first fires.
    /// </summary>
    HostTransport _transport;
    /// <summary>
    /// Notify is called with the BindingId of each value that changed; the same table is returned
    /// by both Notifier accessors.
    /// </summary>
    SubscriptionTable _notifier = new SubscriptionTable();
    /// <summary>
    /// One entry per listener from AddListener; RemoveListener detaches and drops entries.
    /// </summary>
    List<BindingSubscription> _subscriptions = new List<BindingSubscription>();

    public static string groupName = StringTable2.cca(-1952087503);

    public TransportBindings(HostController host)
    {
        _host = host;

        HostController.GetInstance().GetAudioEngine().AddActiveTransportChangedHandler(ActiveTransportChanged);
        HostController.GetInstance().GetAudioEngine().AddTransportChangedHandler(TransportStateChanged);
        HostController.GetInstance().GetAudioEngine().GetTimeline().AddTimeSignatureChanged(TransportTimeSignatureChanged);
        HostController.GetInstance().GetAudioEngine().GetTimeline().AddTempoChanged(TransportTempoChanged);

        // Update initial transport state
        TransportStateChanged();
    }

    // Handle transport events
    private void TransportStateChanged()
    {
        var transport = HostController.GetInstance().GetAudioEngine().GetTransport();
        // No transport counts as Stopped, so losing the transport still sends the leave
        // notification for Playing or Paused.
        var newState = transport == null ? TransportState.Stopped : transport.GetTransportState();

        if (_lastTransportState == newState)
            return;

        // Each of Playing, Paused and Stopped is notified when the state enters or leaves it; for
        // example, Playing to Paused notifies Playing and Paused but not Stopped. State is
        // notified on every change.
        if (_lastTransportState == TransportState.Playing || newState == TransportState.Playing)
            _notifier.Notify((int)BindingId.Playing);
        if (_lastTransportState == TransportState.Paused || newState == TransportState.Paused)
            _notifier.Notify((int)BindingId.Paused);
        if (_lastTransportState == TransportState.Stopped || newState == TransportState.Stopped)
            _notifier.Notify((int)BindingId.Stopped);

        _notifier.Notify((int)BindingId.State);

        // Stored last so that an unchanged state on the next event returns early at the top.
        _lastTransportState = newState;
    }

    private void ActiveTransportChanged()
    {
        // State is re-read first because the new transport may be in a different state from the
        // old one.
        TransportStateChanged();

        // The handler is removed from the old transport before _transport is replaced, because
        // afterwards the old reference is gone.
        if (_transport != null)
            _transport.RemovePositionChangedHandler(TransportPositionChanged);

        _transport = HostController.GetInstance().GetAudioEngine().GetTransport();

        foreach (var subscription in _subscriptions)
        {
            // Attach first detaches the previous control and stops there when _transport is null,
            // so subscriptions stay listed while no transport exists.
            subscription.Attach(_transport);
        }

        if (_transport != null)
            _transport.AddPositionChangedHandler(TransportPositionChanged);
    }

    private void TransportPositionChanged()
    {
        foreach (var subscription in _subscriptions)
        {
            // Each subscription converts its stored start and end times to ticks again against
            // _transport.
            subscription.UpdateRange(_transport);
        }
    }

    /// <summary>
    /// One time-signature event notifies all three derived values: denominator, its power and
    /// numerator.
    /// </summary>
    private void TransportTimeSignatureChanged()
    {
        _notifier.Notify((int)BindingId.TimeSignatureDenominator);
        _notifier.Notify((int)BindingId.TimeSignatureDenominatorPower);
        _notifier.Notify((int)BindingId.TimeSignatureNumerator);
    }

    private void TransportTempoChanged()
    {
        _notifier.Notify((int)BindingId.Tempo);
    }

    /// <summary>
    /// The stored name is the static groupName, while display names use the localized Name
    /// property.
    /// </summary>
    string IBindingSource.GetStoredName()
    {
        return groupName;
    }

    string IBindingSource.GetBindingDisplayName()
    {
        { return Name; }
    }

    IEnumerable<string> IBindingSource.GetBindingAliases()
    {
        yield break;
    }

    bool IBindingSource.__n7b1c92a38126d36a3ff79155()
    {
        return AppInfo.HasEdition(FeatureFlag.TransportBindings);
    }

    bool IBindingSource.CanBindAsTarget()
    {
        return true;
    }

    int IBindingSource.GetIndexLevelCount()
    {
        return 0;
    }

    /// <summary>
    /// There are no index levels, so the parameters are ignored and this object is its own resolved
    /// binding source.
    /// </summary>
    BindingSource IBindingSource.ResolveBindingPoints(int[] parameters)
    {
        return this;
    }

    public void SetBindingValue(int cmd, float value, uint channelMask, int commandPointIndex)
    {
        // Commands are ignored when no song is loaded or no transport is active; ids without a
        // case fall through the switch and do nothing.
        if (_host.GetCurrentSong() == null)
            return;

        var activeTransport = _host.GetAudioEngine().GetTransport();

        if (activeTransport == null)
            return;

        switch ((BindingId)cmd)
        {
            case BindingId.Play:
                activeTransport.Play();
                break;

            case BindingId.Stop:
                activeTransport.Stop();
                break;

            case BindingId.Rewind:
                activeTransport.Rewind();
                break;

            // Toggle ids treat a value above 0.5 as on: 1.0 plays, while 0.5 or 0.0 stops
            // (PlayStop) or rewinds (PlayRewind).
            case BindingId.PlayStop:
                if (value > 0.5f)
                    activeTransport.Play();
                else
                    activeTransport.Stop();
                break;

            case BindingId.PlayRewind:
                if (value > 0.5f)
                    activeTransport.Play();
                else
                    activeTransport.Rewind();
                break;
        }
    }

    public float GetBindingValue(int propertyId)
    {
        // These early returns come before the switch, so with no song or transport every id
        // returns 0, including ids that would otherwise throw.
        if (_host.GetCurrentSong() == null)
            return 0;

        var transport = _host.GetAudioEngine().GetTransport();
        if (transport == null)
            return 0;

        switch ((BindingId)propertyId)
        {
            case BindingId.PlayStop:
            case BindingId.PlayRewind:
            case BindingId.Playing:
                // The toggle ids read back as 1 only while playing, which matches the above-0.5
                // rule in SetBindingValue.
                return transport.GetTransportState() == TransportState.Playing ? 1 : 0;

            case BindingId.Paused:
                return transport.GetTransportState() == TransportState.Paused ? 1 : 0;

            case BindingId.Stopped:
                return transport.GetTransportState() == TransportState.Stopped ? 1 : 0;

            case BindingId.State:
                // The raw TransportState value, which GetBindingRange bounds to 0..2.
                return (int)transport.GetTransportState();

            case BindingId.Tempo:
                return (float)transport.GetTimeSignature().Tempo;

            case BindingId.TimeSignatureDenominator:
                return transport.GetTimeSignature().Denominator;

            case BindingId.TimeSignatureDenominatorPower:
                return TimeSignature2.ComputeBitLength(transport.GetTimeSignature().Denominator) - 1;

            case BindingId.TimeSignatureNumerator:
                return transport.GetTimeSignature().Numerator;

            case BindingId.PositionReached:
            case BindingId.PositionPassed:
            case BindingId.AfterPosition:
            case BindingId.BeforePosition:
            case BindingId.InRange:
            case BindingId.PositionLooped:
                // Position ids have no polled value; they report only through their subscriptions
                // triggering a view.
                return 0;

            default:
                throw new NotImplementedException(StringTable2.cca(-1952087330));
        }
    }

    public FloatRange GetBindingRange(int propertyId)
    {
        // Only the state, tempo and time-signature readouts have ranges; any other id, including
        // the Playing/Paused/Stopped switches, throws.
        switch ((BindingId)propertyId)
        {
            case BindingId.State:
                return new FloatRange(0f, 2f);

            case BindingId.Tempo:
                return new FloatRange(30f, 300f);

            case BindingId.TimeSignatureNumerator:
                return new FloatRange(2f, 12f);

            case BindingId.TimeSignatureDenominator:
                return new FloatRange(1f, 32f);

            case BindingId.TimeSignatureDenominatorPower:
                // The 0..5 power range pairs with the 1..32 denominator range above.
                return new FloatRange(0f, 5f);

            default:
                throw new NotImplementedException(StringTable2.cca(-1952060307));
        }
    }

    IBindingSource BindingSource.GetResolvedFrom()
    {
        return this;
    }

    string BindingSource.GetBindingDisplayName() => Name;

    public string Name
    {
        get { return Localizer.Localize(StringTable2.cca(-1952087304)); }
    }

    /// <summary>
    /// Both this interface method and the public property return the same _notifier instance.
    /// </summary>
    SubscriptionTable IBindingRangeProvider.Notifier() => Notifier;

    public SubscriptionTable Notifier
    {
        get { return _notifier; }
    }

    public string GetPickerDescription(bool brief)
    {
        if (brief)
            return StringTable2.cca(-1952061395);
        return Localizer.Localize(StringTable2.cca(-1952087320));
    }

    public IEnumerable<BindingPoint> ListBindingPoints(bool includeOptions, bool includeRange)
    {
        // includeRange gates the five commands 0..4 and includeOptions gates everything from 5 on;
        // with both false nothing is yielded.
        if (includeRange)
        {
            yield return new BindingPoint(0, StringTable2.cca(-1952055506), Localizer.Localize(StringTable2.cca(-1952055517)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(1, StringTable2.cca(-1952055340), Localizer.Localize(StringTable2.cca(-1952055352)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(2, StringTable2.cca(-1952055300), Localizer.Localize(StringTable2.cca(-1952055311)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(3, StringTable2.cca(-1952055318), Localizer.Localize(StringTable2.cca(-1952055398)), BindingPointKind.Switch, BindingPointParameterKind.None);
            yield return new BindingPoint(4, StringTable2.cca(-1952055419), Localizer.Localize(StringTable2.cca(-1952055366)), BindingPointKind.Switch, BindingPointParameterKind.None);
        }

        if (!includeOptions)
            yield break;

        yield return new BindingPoint(5, StringTable2.cca(-1952055382), Localizer.Localize(StringTable2.cca(-1952056236)), BindingPointKind.Command, BindingPointParameterKind.None);
        yield return new BindingPoint(6, StringTable2.cca(-1952056246), Localizer.Localize(StringTable2.cca(-1952056201)), BindingPointKind.Command, BindingPointParameterKind.None);
        yield return new BindingPoint(7, StringTable2.cca(-1952056220), Localizer.Localize(StringTable2.cca(-1952056304)), BindingPointKind.Command, BindingPointParameterKind.None);
        yield return new BindingPoint(8, StringTable2.cca(-1952056320), Localizer.Localize(StringTable2.cca(-1952056270)), BindingPointKind.Command, BindingPointParameterKind.None);
        yield return new BindingPoint(9, StringTable2.cca(-1952056288), Localizer.Localize(StringTable2.cca(-1952056118)), BindingPointKind.Command, BindingPointParameterKind.None);
        yield return new BindingPoint(10, StringTable2.cca(-1952056078), Localizer.Localize(StringTable2.cca(-1952056171)), BindingPointKind.Command, BindingPointParameterKind.None);

        // Points with a position parameter set IsCommand to false; AddListener parses their
        // parameter, a single position for most and a full range for InRange (15).
        yield return new BindingPoint(11, StringTable2.cca(-1952056190), Localizer.Localize(StringTable2.cca(-1952056152)), BindingPointKind.Command, BindingPointParameterKind.TransportPosition)
        {
            IsCommand = false
        };
        yield return new BindingPoint(12, StringTable2.cca(-1952055974), Localizer.Localize(StringTable2.cca(-1952055937)), BindingPointKind.Command, BindingPointParameterKind.TransportPosition)
        {
            IsCommand = false
        };
        yield return new BindingPoint(16, StringTable2.cca(-1952055961), Localizer.Localize(StringTable2.cca(-1952056052)), BindingPointKind.Command, BindingPointParameterKind.TransportPosition)
        {
            IsCommand = false
        };
        yield return new BindingPoint(13, StringTable2.cca(-1952056001), Localizer.Localize(StringTable2.cca(-1952056032)), BindingPointKind.Switch, BindingPointParameterKind.TransportPosition)
        {
            IsCommand = false
        };
        yield return new BindingPoint(14, StringTable2.cca(-1952055864), Localizer.Localize(StringTable2.cca(-1952055828)), BindingPointKind.Switch, BindingPointParameterKind.TransportPosition)
        {
            IsCommand = false
        };
        yield return new BindingPoint(15, StringTable2.cca(-1952055913), Localizer.Localize(StringTable2.cca(-1952055934)), BindingPointKind.Switch, BindingPointParameterKind.TransportRange)
        {
            IsCommand = false
        };

        yield return new BindingPoint(17, StringTable2.cca(-1952055892), Localizer.Localize(StringTable2.cca(-1952055902)), BindingPointKind.Switch, BindingPointParameterKind.None);
        yield return new BindingPoint(18, StringTable2.cca(-1952087475), Localizer.Localize(StringTable2.cca(-1952087488)), BindingPointKind.Switch, BindingPointParameterKind.None);
        yield return new BindingPoint(19, StringTable2.cca(-1952087440), Localizer.Localize(StringTable2.cca(-1952087450)), BindingPointKind.Switch, BindingPointParameterKind.None);
        yield return new BindingPoint(20, StringTable2.cca(-1952087535), Localizer.Localize(StringTable2.cca(-1952064694)), BindingPointKind.Integer, BindingPointParameterKind.None);
        yield return new BindingPoint(21, StringTable2.cca(-1952060482), Localizer.Localize(StringTable2.cca(-1952064580)), BindingPointKind.Float, BindingPointParameterKind.None);
        yield return new BindingPoint(22, StringTable2.cca(-1952062419), Localizer.Localize(StringTable2.cca(-1952062256)), BindingPointKind.Integer, BindingPointParameterKind.None);
        yield return new BindingPoint(23, StringTable2.cca(-1952062223), Localizer.Localize(StringTable2.cca(-1952062314)), BindingPointKind.Integer, BindingPointParameterKind.None);
        yield return new BindingPoint(24, StringTable2.cca(-1952062287), Localizer.Localize(StringTable2.cca(-1952062132)), BindingPointKind.Integer, BindingPointParameterKind.None);
    }

    /// <summary>
    /// Returns true when the ids are equal or for the pairs 10→8, 10→6, 9→5 and 9→7, and false
    /// otherwise; value is never changed.
    /// </summary>
    bool IMidiValueDecoder.TryDecode(int sourceId, int sourceParameter, int targetId, int targetParameter, ref float value)
    {
        if (targetId == sourceId)
            return true;

        if (sourceId == 10)
            return targetId == 8 || targetId == 6;

        return sourceId == 9 && (targetId == 5 || targetId == 7);
    }

    void IKeystrokeBinding.AddListener(int bindingId, string parameter, ITriggerable target)
    {
        // InRange needs a full LoopRange, while every other id parses only range.Start, so End
        // keeps its default; a failed parse adds no subscription.
        LoopRange range = default(LoopRange);
        if (bindingId == (int)BindingId.InRange)
        {
            if (!LoopRange.TryParse(parameter, out range))
                return;
        }
        else if (!ParsedValue.TryParse(parameter, out range.Start))
        {
            return;
        }

        var subscription = new BindingSubscription(this) { range = range, view = target, kind = bindingId };
        _subscriptions.Add(subscription);
        // Attaches to the engine's current transport rather than _transport, so a listener added
        // before the first active-transport change still gets a control.
        subscription.Attach(HostController.GetInstance().GetAudioEngine().GetTransport());
    }

    void IKeystrokeBinding.RemoveListener(ITriggerable target)
    {
        // Walks backwards so that RemoveAt does not shift entries still to be visited; every
        // subscription for this target is removed, not only the first.
        for (int i = _subscriptions.Count - 1; i >= 0; i--)
        {
            var subscription = _subscriptions[i];
            // The casts make this a reference comparison, ignoring any == overload on the view
            // type.
            if ((object)subscription.view == (object)target)
            {
                subscription.Detach();
                _subscriptions.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// A single position watch that creates an AudioChannelControl, adds it to a transport as an
    /// attachment and forwards the control's index changes to the listener's view.
    /// </summary>
    private sealed class BindingSubscription
    {
        private TransportBindings _owner;
        public LoopRange range;
        public ITriggerable view;
        public int kind;
        private AudioChannelControl _control;

        public BindingSubscription(TransportBindings owner)
        {
            _owner = owner;
        }

        public void Attach(HostTransport transport)
        {
            // Detach runs first so that re-attaching to another transport releases the previous
            // control.
            Detach();
            if (transport == null)
                return;

            _control = new AudioChannelControl();
            switch ((BindingId)kind)
            {
                case BindingId.PositionReached:
                    _control.SetMode(TransportWatchMode.Reached);
                    break;

                case BindingId.PositionPassed:
                    _control.SetMode(TransportWatchMode.Passed);
                    break;

                case BindingId.AfterPosition:
                case BindingId.BeforePosition:
                    // BeforePosition shares the After mode; OnIndexChanged inverts the index for
                    // it instead.
                    _control.SetMode(TransportWatchMode.After);
                    break;

                case BindingId.InRange:
                    _control.SetMode(TransportWatchMode.Within);
                    break;

                case BindingId.PositionLooped:
                    _control.SetMode(TransportWatchMode.Looped);
                    break;
            }

            // The range and callback are set before the control is added to the transport.
            UpdateRange(transport);
            _control.IndexChanged = OnIndexChanged;
            transport.AddAttachment(_control);
        }

        public void UpdateRange(HostTransport transport)
        {
            // A numeric bound is in seconds and is scaled to microseconds, so 2.5 becomes
            // 2,500,000; otherwise the bound is a musical-time node.
            if (range.Start.isNumber)
                _control.SetStart(transport.RealTimeMicrosToTicks((long)(range.Start.number * 1e+06)));
            else
                _control.SetStart(transport.MusicalTimeToTicks(range.Start.node));

            // End is converted the same way even for single-position ids, where it keeps the
            // default value left by AddListener.
            if (range.End.isNumber)
            {
                _control.SetEnd(transport.RealTimeMicrosToTicks((long)(range.End.number * 1e+06)));
                return;
            }

            _control.SetEnd(transport.MusicalTimeToTicks(range.End.node));
        }

        public void Detach()
        {
            if (_control != null)
            {
                // Clearing the callback before NotifyOwner stops further triggers from reaching
                // the view.
                _control.IndexChanged = null;
                _control.NotifyOwner();
            }
        }

        private void OnIndexChanged(int index)
        {
            // BeforePosition inverts the index: 0 becomes 1 and any non-zero index becomes 0.
            if (kind == (int)BindingId.BeforePosition)
                index = index != 0 ? 0 : 1;

            DebugLog.Error(string.Format(StringTable2.cca(-1952087547), index));
            // The view receives the possibly inverted index as a float, such as 1.0 or 0.0.
            view.Trigger((float)index);
        }
    }
}

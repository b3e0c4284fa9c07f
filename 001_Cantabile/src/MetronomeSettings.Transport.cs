using Cantabile.Core;
using System;

// More of the engine host: metronome state and the tempo/time-signature timeline of the transport
public sealed partial class MetronomeSettings
{
    Action<bool> _metronomeRunningChanged;
    bool _metronomeRunning;
    bool _metronomeRunningHooked;
    EngineTimeline _timeline;

    // The metronome sounds are switched on (the song's metronome sets the player's highlight from its sounds flag)
    public bool IsMetronomeEnabled()
    {
        return _metronome.GetHighlighted();
    }

    // Called with true when the metronome starts ticking (enabled and the transport playing) and
    // with false when it stops.
    public void AddMetronomeRunningChanged(Action<bool> a)
    {
        _metronomeRunningChanged += a;
        if (!_metronomeRunningHooked)
        {
            _metronomeRunningHooked = true;
            _metronomeRunning = IsMetronomeRunning();
            AddMetronomeChangedHandler(CheckMetronomeRunning);
        }
    }

    public void RemoveMetronomeRunningChanged(Action<bool> a)
    {
        _metronomeRunningChanged -= a;
    }

    bool IsMetronomeRunning()
    {
        return IsMetronomeEnabled() && _transport != null && _transport.GetTransportState() == TransportState.Playing;
    }

    void CheckMetronomeRunning()
    {
        bool running = IsMetronomeRunning();
        if (running == _metronomeRunning)
            return;
        _metronomeRunning = running;
        _metronomeRunningChanged?.Invoke(running);
    }

    public EngineTimeline GetTimeline()
    {
        if (_timeline == null)
            _timeline = new EngineTimeline(this);
        return _timeline;
    }

    /// <summary>
    /// Reports tempo and time-signature changes of whichever transport is current. It compares the
    /// transport's values each time the transport reports a change or is swapped, and raises only
    /// for the values that actually differ.
    /// </summary>
    public sealed class EngineTimeline
    {
        MetronomeSettings _owner;
        Action _timeSignatureChanged;
        Action _tempoChanged;
        int _numerator;
        int _denominator;
        double _tempo;

        public EngineTimeline(MetronomeSettings owner)
        {
            _owner = owner;
            Read(out _numerator, out _denominator, out _tempo);
            owner.AddMetronomeChangedHandler(Check);
        }

        void Read(out int numerator, out int denominator, out double tempo)
        {
            NativeResult r = _owner.GetTransport() != null ? _owner.GetTransport().GetTimeSignature() : default(NativeResult);
            numerator = r.Numerator;
            denominator = r.Denominator;
            tempo = r.Tempo;
        }

        void Check()
        {
            Read(out int numerator, out int denominator, out double tempo);
            if (numerator != _numerator || denominator != _denominator)
            {
                _numerator = numerator;
                _denominator = denominator;
                _timeSignatureChanged?.Invoke();
            }
            if (tempo != _tempo)
            {
                _tempo = tempo;
                _tempoChanged?.Invoke();
            }
        }

        public void AddTimeSignatureChanged(Action a) { _timeSignatureChanged += a; }
        public void RemoveTimeSignatureChanged(Action a) { _timeSignatureChanged -= a; }
        public void AddTempoChanged(Action a) { _tempoChanged += a; }
        public void RemoveTempoChanged(Action a) { _tempoChanged -= a; }
    }
}

/// <summary>
/// The time base a TimelineView draws and seeks in (HostTransport): length and play position in
/// ticks, conversions to real time and musical time, and the time signature table. The timeline
/// calls the names in the second group.
/// </summary>
public interface ITransportHost
{
    long GetLength();

    long GetPosition();

    long RealTimeMicrosToTicks(long micros);

    long TicksToMicros(long ticks);

    MusicalPosition TicksToMusicalTime(long ticks);

    long MusicalTimeToTicks(MusicalPosition position);

    TickStep[] GetEntries();

    int FindEntryIndex(long ticks);

    long GetMinSpan();

    long GetPlayPosition() => GetPosition();

    long FromRealtime(long micros) => RealTimeMicrosToTicks(micros);

    long ToRealtime(long ticks) => TicksToMicros(ticks);

    MusicalPosition ToMusicalPosition(long ticks) => TicksToMusicalTime(ticks);

    long FromMusicalPosition(MusicalPosition position) => MusicalTimeToTicks(position);

    TickStep[] GetTickSteps() => GetEntries();

    int GetTimeSignatureIndex(long ticks) => FindEntryIndex(ticks);

    // The shortest bar of the song, in ticks
    long GetTicksPerBar() => GetMinSpan();
}

using System;

/// <summary>
/// Something whose MIDI traffic a LogDialog can show (a MIDI route or filter port). The name and
/// closed notifications of a port come from its ProjectItem base.
/// </summary>
public interface ILogSource : IDescribable
{
    void StartLogging(Action<MidiMessage> handler);

    void StopLogging();

    void AttachLogWriter(Action<MidiMessage> writer) => StartLogging(writer);

    void DetachLogWriter() => StopLogging();

    string GetApplicationName() => GetTitle();

    void AddNameChangedHandler(Action handler) => (this as ProjectItem)?.AddNameChanged(handler);

    void RemoveNameChangedHandler(Action handler) => (this as ProjectItem)?.RemoveNameChanged(handler);

    void AddClosedHandler(Action handler) => (this as ProjectItem)?.AddOwnerCleared(handler);

    void RemoveClosedHandler(Action handler) => (this as ProjectItem)?.RemoveOwnerCleared(handler);
}

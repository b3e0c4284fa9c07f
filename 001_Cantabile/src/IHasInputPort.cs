/// <summary>
/// A binding source whose MIDI arrives through a native input port that bindings hook into and
/// that injected messages are sent through.
/// </summary>
public interface IHasInputPort
{
    IHandleProvider GetInputPort();

    IHandleProvider GetMidiRouter() => GetInputPort();
}

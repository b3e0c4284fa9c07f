/// <summary>
/// A source that decides itself whether an incoming route event (data1, data2) fires its command
/// point id with the given controller, and with what value.
/// </summary>
public interface IMidiValueDecoder
{
    bool TryDecode(int id, int controller, int data1, int data2, ref float value);
}

/// <summary>
/// A template expression could not be resolved (unknown name or member). Conditions and optional
/// parts of a template catch it and treat the expression as absent.
/// </summary>
internal sealed class SerializationException : DocumentException
{
    internal SerializationException(string message, StateLocator location)
        : base(message, location)
    {
    }
}

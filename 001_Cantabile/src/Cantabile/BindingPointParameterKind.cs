namespace Cantabile
{
    /// <summary>
    /// Extra parameter a binding point takes; the Keystoke, transport and string-expression kinds
    /// are fed through IKeystrokeBinding rather than value listeners.
    /// </summary>
    public enum BindingPointParameterKind
    {
        None,
        Popup,
        Keystoke,
        TransportPosition,
        TransportRange,
        TriggerNumber,
        StringExpression,
        Script,
    }
}

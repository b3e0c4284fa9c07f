using System;

/// <summary>
/// Arguments of the StateChangedHandler and ItemStateHandler delegates; no caller reads any member.
/// </summary>
internal sealed class StateEventArgs : EventArgs
{
}

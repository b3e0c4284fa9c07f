using System;

/// <summary>
/// Arguments of the ControlEventHandler delegates; no caller reads any member.
/// </summary>
internal sealed class ControlEventArgs : EventArgs
{
}

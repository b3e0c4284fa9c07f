/// <summary>
/// The sender of a LogHandler message. Only named in signatures: no caller reads or sets any member.
/// </summary>
internal sealed class LogSource
{
}

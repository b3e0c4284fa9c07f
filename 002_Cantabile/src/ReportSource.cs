/// <summary>
/// The sender of a MessageHandler report. Only named in signatures: no caller reads or sets any member.
/// </summary>
internal sealed class ReportSource
{
}

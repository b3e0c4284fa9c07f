/// <summary>
/// An archive entry's version, as named by IArchiveSource. Only named in signatures: no caller reads or sets any member.
/// </summary>
internal sealed class SemanticVersion
{
}

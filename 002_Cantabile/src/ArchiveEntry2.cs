/// <summary>
/// An entry of a zip archive, as handed between IArchiveBuilder and IArchiveEntryReader. Only
/// named in signatures: no caller reads or sets any member.
/// </summary>
internal sealed class ArchiveEntry2
{
}

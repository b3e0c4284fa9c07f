/// <summary>
/// One entry of a tar archive: its header fields, read through the header.
/// </summary>
internal sealed class ArchiveEntry
{
	readonly EntryHeaderWriter m_Header = new EntryHeaderWriter();

	public EntryHeaderWriter GetHeader() { return m_Header; }
	public int GetUserId() { return m_Header.UserId; }
	public int GetGroupId() { return m_Header.GroupId; }
	public string GetGroupName() { return m_Header.GroupName; }
	public string GetUserName() { return m_Header.UserName; }
	public long GetSize() { return m_Header.Size; }

	/// <summary>
	/// Directories are typed '5' or have a name ending in '/'.
	/// </summary>
	public bool IsDirectory()
	{
		return m_Header.TypeFlag == (byte)'5' || m_Header.Name.EndsWith("/");
	}

	/// <summary>
	/// Writes the entry's 512-byte header into buffer.
	/// </summary>
	public void WriteHeader(byte[] buffer)
	{
		m_Header.WriteTo(buffer);
	}
}

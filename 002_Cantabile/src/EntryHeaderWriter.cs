using System;
using System.Text;

/// <summary>
/// The 512-byte header of a tar entry (GNU layout: octal number fields, "ustar " magic).
/// </summary>
internal sealed class EntryHeaderWriter
{
	internal string Name = string.Empty;
	internal int Mode = 420;
	internal int UserId;
	internal int GroupId;
	internal long Size;
	internal DateTime ModTime = DateTime.UtcNow;
	internal byte TypeFlag = (byte)'0';
	internal string LinkName = string.Empty;
	internal string UserName = string.Empty;
	internal string GroupName = string.Empty;

	public string GetName() { return Name; }
	public void SetName(string name) { Name = name ?? string.Empty; }
	public void SetTypeFlag(byte typeFlag) { TypeFlag = typeFlag; }
	public void SetMode(int mode) { Mode = mode; }
	public void SetSize(long size) { Size = size; }
	public void SetUserId(int userId) { UserId = userId; }
	public void SetLinkName(string linkName) { LinkName = linkName ?? string.Empty; }
	public void SetGroupId(int groupId) { GroupId = groupId; }
	public void SetUserName(string userName) { UserName = userName ?? string.Empty; }
	public void SetGroupName(string groupName) { GroupName = groupName ?? string.Empty; }

	/// <summary>
	/// Writes the header into the first 512 bytes of buffer.
	/// </summary>
	public void WriteTo(byte[] buffer)
	{
		if (buffer == null)
			throw new ArgumentNullException(nameof(buffer));
		if (buffer.Length < 512)
			throw new ArgumentException("Header buffer must hold 512 bytes", nameof(buffer));
		Array.Clear(buffer, 0, 512);
		WriteText(Name, 0, buffer, 0, 100);
		WriteOctal(Mode, buffer, 100, 8);
		WriteOctal(UserId, buffer, 108, 8);
		WriteOctal(GroupId, buffer, 116, 8);
		WriteOctal(Size, buffer, 124, 12);
		WriteOctal((long)(ModTime.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds, buffer, 136, 12);
		for (int i = 148; i < 156; i++)
			buffer[i] = (byte)' ';
		buffer[156] = TypeFlag;
		WriteText(LinkName, 0, buffer, 157, 100);
		WriteText("ustar  ", 0, buffer, 257, 8);
		WriteText(UserName, 0, buffer, 265, 32);
		WriteText(GroupName, 0, buffer, 297, 32);

		// The checksum is the byte sum with its own field read as spaces: six octal digits, NUL, space.
		long sum = 0;
		for (int i = 0; i < 512; i++)
			sum += buffer[i];
		WriteOctal(sum, buffer, 148, 7);
	}

	/// <summary>
	/// Copies up to length characters of text, from textOffset on, as ASCII into buffer at
	/// bufferOffset; the rest of the field is zero-filled.
	/// </summary>
	public static void WriteText(string text, int textOffset, byte[] buffer, int bufferOffset, int length)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(text ?? string.Empty);
		int count = Math.Max(0, Math.Min(length, bytes.Length - textOffset));
		Array.Copy(bytes, textOffset, buffer, bufferOffset, count);
		Array.Clear(buffer, bufferOffset + count, length - count);
	}

	/// <summary>
	/// length - 1 zero-padded octal digits followed by NUL.
	/// </summary>
	static void WriteOctal(long value, byte[] buffer, int offset, int length)
	{
		int i = length - 1;
		buffer[offset + i] = 0;
		for (i--; i >= 0; i--)
		{
			buffer[offset + i] = (byte)('0' + (value & 7));
			value >>= 3;
		}
	}
}

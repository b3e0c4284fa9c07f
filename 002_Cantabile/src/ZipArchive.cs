using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// A zip file on disk, read through System.IO.Compression. Entries are added between BeginUpdate
/// (begin update) and CommitUpdate (commit), which rewrites the file.
/// </summary>
internal sealed class ZipArchive
{
	readonly string m_Path;
	System.IO.Compression.ZipArchive m_Archive;
	bool m_Updating;

	/// <summary>
	/// Opens an existing zip file for reading.
	/// </summary>
	public ZipArchive(string path)
	{
		m_Path = path;
		m_Archive = ZipFile.OpenRead(path);
	}

	/// <summary>
	/// Begins an update: entries may be added until CommitUpdate commits them.
	/// </summary>
	public void BeginUpdate()
	{
		if (m_Updating)
			return;
		m_Archive.Dispose();
		m_Archive = ZipFile.Open(m_Path, ZipArchiveMode.Update);
		m_Updating = true;
	}

	/// <summary>
	/// Adds the file at fileName as entryName, replacing an entry of that name.
	/// </summary>
	public void Add(string fileName, string entryName)
	{
		if (!m_Updating)
			throw new InvalidOperationException("Entries can only be added during an update");
		ZipArchiveEntry old = m_Archive.GetEntry(entryName);
		if (old != null)
			old.Delete();
		m_Archive.CreateEntryFromFile(fileName, entryName);
	}

	/// <summary>
	/// Commits the update, writing the file, and reopens it for reading.
	/// </summary>
	public void CommitUpdate()
	{
		if (!m_Updating)
			return;
		m_Archive.Dispose();
		m_Updating = false;
		m_Archive = ZipFile.OpenRead(m_Path);
	}

	/// <summary>
	/// Index of the entry called name, or -1.
	/// </summary>
	public int FindEntry(string name, bool ignoreCase)
	{
		StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
		for (int i = 0; i < m_Archive.Entries.Count; i++)
		{
			if (string.Equals(m_Archive.Entries[i].FullName, name, comparison))
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Opens the entry at index for reading its uncompressed contents.
	/// </summary>
	public Stream GetInputStream(long index)
	{
		return m_Archive.Entries[checked((int)index)].Open();
	}

	/// <summary>
	/// Closes the file. An update still open is written, as System.IO.Compression does on close.
	/// </summary>
	public void Close()
	{
		if (m_Archive == null)
			return;
		m_Archive.Dispose();
		m_Archive = null;
		m_Updating = false;
	}
}

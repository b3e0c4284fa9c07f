/*
 * Keeps one copy of each distinct byte array, keyed by its SHA-256 hash string, and counts
 * references to it. Store adds a blob or counts another reference to it. AddReference and
 * ReleaseReference change counts on keys already present, and an entry is dropped when its count
 * reaches zero. ImportBlobs loads entries with a count of zero, so references must be re-added
 * before RemoveUnreferenced or those entries are discarded. ExportBlobs writes out only blobs that
 * are still referenced.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

sealed class BlobCache
{
	Dictionary<string, BlobEntry> _info = new Dictionary<string, BlobEntry>();

	class BlobEntry
	{
		public string Hash;
		public int RefCount;
		public byte[] Data;
	}

	public string Store(byte[] data)
	{
		if (data==null)
			return null;
		
		var h = ComputeHashCode(data);
		BlobEntry info;
		// Identical content gives the same key, so storing it again only raises the count and
		// keeps the first array.
		if (_info.TryGetValue(h, out info))
		{
			info.RefCount++;
			return h;
		}
		else
		{
			_info.Add(h,new BlobEntry()
			{
				Hash = h,
				RefCount = 1,
				Data = data,
			});
			return h;
		}
	}

	public void AddReference(string hashCode)
	{
		if (hashCode==null)
			return;

		BlobEntry info;
		if (_info.TryGetValue(hashCode, out info))
		{
			info.RefCount++;
		}
		else
		{
			throw new InvalidOperationException(StringTable2.Get(-1951934445));
		}
	}

	public void ReleaseReference(string hashCode)
	{
		if (hashCode==null)
			return;

		BlobEntry info;
		if (_info.TryGetValue(hashCode, out info))
		{
			info.RefCount--;
			if (info.RefCount==0)
			{
				_info.Remove(info.Hash);
			}
		}
		else
		{
			throw new InvalidOperationException(StringTable2.Get(-1951934246));
		}
	}

	public byte[] Retrieve(string hashCode)
	{
		if (hashCode==null)
			return null;
		BlobEntry info;
		if (_info.TryGetValue(hashCode, out info))
		{
			return info.Data;
		}
		else
		{
			return null;
		}
	}

	public void RemoveUnreferenced()
	{
		foreach (var i in _info.Where(a => a.Value.RefCount == 0).Select(a => a.Key).ToList())
		{
			_info.Remove(i);
		}
	}
	
	public Dictionary<string, byte[]> ExportBlobs()
	{
		return _info.Where(a=>a.Value.RefCount > 0).ToDictionary(a=>a.Key,a=>a.Value.Data);
	}
	
	public void ImportBlobs(Dictionary<string, byte[]> data)
	{
		_info.Clear();
		foreach (var i in data)
		{
			_info.Add(i.Key, new BlobEntry()
			{
				Hash = i.Key,
				Data = i.Value,
				RefCount = 0,
			});
		}
	}

	/// <summary>
	/// Each digest byte is formatted with a format string from the table and the results are
	/// concatenated, so the key's exact form depends on that string.
	/// </summary>
	string ComputeHashCode(byte[] data)
	{
		using (var sha1 = new System.Security.Cryptography.SHA256Managed())
		{
            byte[] hash = sha1.ComputeHash(data);
            // use string builder to concatenate and format hash
            StringBuilder sb = new StringBuilder();
            // format each byte of hash
            foreach (byte b in hash)
                sb.Append(b.ToString(StringTable2.Get(-1951934305)));

            return sb.ToString();
		}
	}
}

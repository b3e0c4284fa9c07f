/*
 * Stores byte arrays under a text key built from their SHA-256 hash and counts references to each
 * entry. Acquire adds new content or counts one more use of identical content. Retain and Release
 * move the count up or down, and an entry is removed as soon as Release brings its count to zero.
 * Snapshot exports referenced entries, and Restore loads them back with counts of zero, leaving
 * callers to Retain what they still use before PurgeUnused drops the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

internal sealed class ContentCache
{
	public ContentCache()
	{
	}

	public String Acquire( Byte[] ascDat )
	{
		if( ascDat == null )
		{
			return null;
		}

		String Result = ascData( ascDat );
		CacheEntry Entry;
		// Identical content gives the same key, so a repeat only increments the count and keeps
		// the array stored first.
		if( registry.TryGetValue( Result, out Entry ) )
		{
			Entry.RefCount++;
			return Result;
		}

		Entry = new CacheEntry() { Key = Result, RefCount = 1, Data = ascDat };
		registry.Add( Entry.Key, Entry );

		return Result;
	}

	public void Retain( String oldDig )
	{
		if( oldDig == null )
		{
			return;
		}

		CacheEntry Entry;
		if( !registry.TryGetValue( oldDig, out Entry ) )
		{
			// Retain and Release ignore null but throw for a key that is not stored.
			throw new InvalidOperationException( ResourceStrings.byg( -1339225341 ) );
		}

		Entry.RefCount++;
	}

	public void Release( String oldDig )
	{
		if( oldDig == null )
		{
			return;
		}

		CacheEntry Entry;
		if( !registry.TryGetValue( oldDig, out Entry ) )
		{
			throw new InvalidOperationException( ResourceStrings.byg( -1339225254 ) );
		}

		Entry.RefCount--;

		if( Entry.RefCount == 0 )
		{
			registry.Remove( Entry.Key );
		}
	}

	public Byte[] Get( String dig )
	{
		if( dig == null )
		{
			return null;
		}

		CacheEntry Entry;
		if( !registry.TryGetValue( dig, out Entry ) )
		{
			return null;
		}

		return Entry.Data;
	}

	public void PurgeUnused()
	{
		// The keys are copied to a list first so the dictionary is not changed while it is being
		// enumerated.
		foreach( String digest in ( ( from kv in registry
									  where kv.Value.RefCount == 0
									  select kv.Key ).ToList() ) )
		{
			registry.Remove( digest );
		}
	}

	private String ascData( byte[] asc )
	{
		SHA256 shaM = new SHA256Managed();
		Byte[] hash = shaM.ComputeHash( asc );

		StringBuilder builder = new StringBuilder();
		foreach( byte b in hash )
		{
			// Each hash byte is appended using a resource-defined number format.
			builder.Append( b.ToString( ResourceStrings.byg( -1339226985 ) ) );
		}

		return builder.ToString();
	}

	public Dictionary<String, Byte[]> Snapshot()
	{
		// Entries with no references or no data are left out; the arrays themselves are shared
		// with the registry, not copied.
		return ( from kv in registry
				 where ( kv.Value.RefCount > 0 ) && ( kv.Value.Data != null )
				 select kv ).ToDictionary( kv => kv.Key, kv => kv.Value.Data );
	}

	public void Restore( Dictionary<String, Byte[]> other )
	{
		// Every existing entry is discarded, and each restored entry starts at count zero.
		registry.Clear();

		foreach( var kvp in other )
		{
			registry.Add( kvp.Key, new CacheEntry() { Key = kvp.Key, Data = kvp.Value, RefCount = 0 } );
		}
	}

	//~ Inner Types ..............................................

	private sealed class CacheEntry
	{
		public string Key;
		public int RefCount;
		public byte[] Data;
	}
	
	//~ Fields ..................................................

	private Dictionary<String, CacheEntry> registry = new Dictionary<String, CacheEntry>();
}

using System;
using System.Collections.Generic;
using System.Threading;

internal sealed class LockedCache<T0, T1>
{
	public LockedCache()
	{
	}

	/// <summary>
	/// Fast path under the read lock. On a miss the read lock is released before the write lock is
	/// taken, because ReaderWriterLockSlim does not allow entering write mode while this thread
	/// holds the read lock.
	/// </summary>
	public T1 GetOrAdd( T0 key, Func<T1> gen )
	{
		// First, try the read lock
		rwLock.EnterReadLock();
		try
		{
			T1 val;
			if( cache.TryGetValue( key, out val ) )
			{
				return val;
			}
		}
		finally
		{
			rwLock.ExitReadLock();
		}

		// Now try a writeLock:
		rwLock.EnterWriteLock();
		try
		{
			T1 val;

			// check again under the write lock, as another thread may have added it
			if( !cache.TryGetValue( key, out val ) )
			{
				// gen runs under the write lock, so it must not call back into this cache; by
				// default the lock does not allow recursion.
				val = gen();
				cache[ key ] = val;
			}

			return val;
		}
		finally
		{
			rwLock.ExitWriteLock();
		}
	}

	public bool TryGet( T0 key, out T1 val )
	{
		rwLock.EnterReadLock();
		try
		{
			return cache.TryGetValue( key, out val );
		}
		finally
		{
			rwLock.ExitReadLock();
		}
	}

	public void Set( T0 key, T1 val )
	{
		rwLock.EnterWriteLock();
		try
		{
			cache[ key ] = val;
		}
		finally
		{
			rwLock.ExitWriteLock();
		}
	}

	private Dictionary<T0, T1> cache = new Dictionary<T0, T1>();
	private ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim();
}

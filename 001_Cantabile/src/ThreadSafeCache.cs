/// <summary>
/// Caches values by key behind a reader-writer lock, so many readers can look up at once while an
/// add or a replace runs alone.
/// </summary>
internal sealed class ThreadSafeCache<TKey, TValue> {
    private System.Collections.Generic.Dictionary<TKey, TValue> _items = new System.Collections.Generic.Dictionary<TKey, TValue>();
    private System.Threading.ReaderWriterLockSlim _lock = new System.Threading.ReaderWriterLockSlim();
    public ThreadSafeCache() {
    }
    public TValue GetOrAdd(TKey key, System.Func<TValue> factory) {
        _lock.EnterReadLock();
        try {
            TValue existing;
            if (_items.TryGetValue(key, out existing)) {
                return existing;
            }
        } finally {
            _lock.ExitReadLock();
        }
        // The read lock is released before the write lock is taken, so another thread may add the
        // key in that gap. The check below stops the factory from running again in that case.
        _lock.EnterWriteLock();
        try {
            TValue value;
            if (!_items.TryGetValue(key, out value)) {
                // The factory runs while the write lock is held, which blocks every other reader
                // and writer until it returns.
                value = factory();
                _items[key] = value;
            }
            return value;
        } finally {
            _lock.ExitWriteLock();
        }
    }
    public bool TryGet(TKey key, out TValue value) {
        _lock.EnterReadLock();
        try {
            return _items.TryGetValue(key, out value);
        } finally {
            _lock.ExitReadLock();
        }
    }
    /// <summary>
    /// Replaces any existing value for the key without checking for it first.
    /// </summary>
    public void lsj(TKey key, TValue value) {
        _lock.EnterWriteLock();
        try {
            _items[key] = value;
        } finally {
            _lock.ExitWriteLock();
        }
    }
}

namespace GuiKit
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// A list that holds its items weakly; collected items drop out as the list is walked.
	/// </summary>
	public partial class WeakList<T> where T : class
	{
		List<Entry> _objects = new List<Entry>();

		public void Add(T obj)
		{
			_objects.Add(new Entry(obj));
		}

		/// <summary>
		/// Removes every entry holding obj.
		/// </summary>
		public void Remove(T obj)
		{
			_objects.RemoveAll(e => ReferenceEquals(e.Target, obj));
		}

		/// <summary>
		/// The live items, lazily; dead entries are pruned while walking.
		/// </summary>
		internal IEnumerable<T> Objects => EnumerateObjects();

		sealed class Entry : WeakReference
		{
			public Entry(T target) : base(target)
			{
			}

			public new T Target => (T)base.Target;
		}
	}
}

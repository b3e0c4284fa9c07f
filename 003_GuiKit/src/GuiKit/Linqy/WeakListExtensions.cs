using System.Collections.Generic;
using System.Linq;

namespace GuiKit.Linqy
{
	public static class WeakListExtensions
	{
		/// <summary>
		/// A snapshot of the live items, so callbacks may add or remove listeners while the result
		/// is walked.
		/// </summary>
		public static List<T> All<T>(this WeakList<T> list) where T : class
		{
			return list.Objects.ToList();
		}
	}
}

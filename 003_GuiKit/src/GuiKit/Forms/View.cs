/*
 * Walks the view tree and detaches views from their containers.
 */
namespace GuiKit.Forms
{
	using System;
	using System.Collections.Generic;

	public abstract partial class View : LayoutElement, IDisposable
	{
		/// <summary>
		/// Depth-first, with each child yielded before its descendants. A Form child is itself
		/// yielded, but when includeForms is false its own subviews are not.
		/// </summary>
		public IEnumerable<View> AllSubViews(bool includeSelf, bool includeForms)
		{
			if (includeSelf)
				yield return this;

			foreach (var v in GetSubViews())
			{
				yield return v;

				if (!includeForms && v is Form)
					continue;

				foreach (var x in v.AllSubViews(false, includeForms))
					yield return x;
			}
		}

		/// <summary>
		/// Takes this view out of its container (a no-op when it has none).
		/// </summary>
		public void RemoveFromSuperview()
		{
			var p = Parent;
			// A ViewGroup parent removes the view through its SubViews collection; any other
			// parent is asked to DetachChild.
			if (p is ViewGroup g)
				g.SubViews.Remove(this);
			else if (p != null)
				p.DetachChild(this);
		}

		IEnumerable<IntPtr> AllEventHandles()
		{
			// Yields the handle even when it is zero.
			yield return Handle;
		}

		IEnumerable<View> EmptySubViews()
		{
			yield break;
		}
	}
}

/*
 * Tracks selected positions in a list while items are inserted, deleted or moved. Explicit
 * selections are kept as a list, deselection keeps the lowest position, and each edit shifts both.
 * GetFinalSelection returns the explicit list, else that single position, else null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace GuiKit
{
	[ComVisible(false)]
    public class SelectionTracker
	{
		private List<int> _srl = new List<int>();
		private int _irStart = -1;

		public SelectionTracker()
		{

		}

		public void Select(int pos, bool select)
		{
			if (select)
				_srl.Add(pos);
			else if (_irStart == -1 || pos < _irStart)
				_irStart = pos;
		}

		public void ObjectInserted(int pos)
		{
			for (int i = 0; i < _srl.Count; i++)
				if (_srl[i] >= pos)
					_srl[i]++;

			if (pos <= _irStart)
				_irStart++;
		}

		public void ObjectDeleted(int pos)
		{
			for (int i = 0; i < _srl.Count; i++)
				if (_srl[i] == pos)
				{
					_srl.RemoveAt(i);
					i--;
				}
				else if (_srl[i] >= pos)
					_srl[i]--;

			// With no fallback yet, the deleted slot becomes it, e.g. deleting 3 sets 3.
			if (_irStart == -1)
				_irStart = pos;

			if (pos < _irStart)
				_irStart--;
		}

		public void ObjectMoved(int from, int to)
		{
			ObjectDeleted(from);
			ObjectInserted(to);
		}

		public bool SelectionChanged { get { return _srl.Count > 0 || _irStart >= 0; } }

		public IEnumerable<int> GetFinalSelection()
		{
			if (_srl.Count > 0)
				return _srl;

			if (_irStart >= 0)
				return Enumerable.Repeat(_irStart, 1);

			return null;
		}
	}
}

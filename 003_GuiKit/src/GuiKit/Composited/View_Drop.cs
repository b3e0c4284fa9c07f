/*
 * Lets a view accept drag-and-drop. The formats a view lists are registered with its host, and
 * when a drag's bundle offers one of them, the view or its delegate handler receives the drag
 * callbacks. By default drags are refused and drops report success.
 */
using System.Linq;
using GuiKit.DataTransfer;

namespace GuiKit.Composited {
	public partial class View {
		#region Drop Settings
		string[] dropFormats = null;

		/// <summary>
		/// The old list is unregistered before the new one is registered, so the host's set matches
		/// what each view lists. OnHostChanged repeats this when the host changes.
		/// </summary>
		public string[] DropFormats {
			get { return dropFormats; }
			set {
				if (GetHost() != null && dropFormats != null)
					GetHost().UpdateDropFormats(dropFormats, false);
				dropFormats = value;
				if (GetHost() != null && dropFormats != null)
					GetHost().UpdateDropFormats(dropFormats, true);
			}
		}

		/// <summary>
		/// Returns null unless at least one listed format is present in the bundle. Otherwise
		/// returns the delegate DropHandler if one is set, else this view.
		/// </summary>
		internal IDropHandler FindDropHandler(IDataBundle bundle) {
			if (dropFormats == null)
				return null;
			if (!dropFormats.Any(x => bundle.QueryFormat(x)))
				return null;
			if (DropHandler == null)
				return this;
			return DropHandler;
		}

		IDropHandler dropHandler = null;
		public IDropHandler DropHandler {
			get { return dropHandler; }
			set { dropHandler = value; }
		}

		public virtual DragAction OnDragEnter(IDragOperation op) {
			return OnDragOver(op);
		}

		public virtual DragAction OnDragOver(IDragOperation op) {
			return DragAction.None;
		}

		public virtual void OnDragLeave() {
		}

		public virtual bool OnWillDrop(IDragOperation op) {
			return true;
		}

		public virtual bool OnDrop(IDragOperation op) {
			return true;
		}

		public virtual void OnFinishDrop(IDragOperation op) {
		}

		#endregion Drop Settings
	}
}

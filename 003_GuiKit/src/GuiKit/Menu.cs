using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GuiKit.Internal;

namespace GuiKit
{
	/// <summary>
	/// A menu: a window's menu bar, a context menu, or a submenu inside another menu. The native
	/// menu is built from Items each time it opens, after OnMenuOpening, so handlers can change the
	/// items then. Entries that are hidden, submenus with nothing to show and stray separators are
	/// left out.
	/// </summary>
	public class Menu : MenuBase
	{
		const uint MIIM_STATE = 0x1, MIIM_ID = 0x2, MIIM_SUBMENU = 0x4, MIIM_STRING = 0x40, MIIM_FTYPE = 0x100;
		const uint MFT_STRING = 0x0, MFT_SEPARATOR = 0x800;
		const uint MFS_DISABLED = 0x3, MFS_CHECKED = 0x8;
		const uint MF_BYPOSITION = 0x400;
		const uint TPM_RIGHTBUTTON = 0x2, TPM_RETURNCMD = 0x100;
		const uint WM_COMMAND = 0x0111, WM_INITMENU = 0x0116, WM_INITMENUPOPUP = 0x0117, WM_UNINITMENUPOPUP = 0x0125, WM_EXITMENULOOP = 0x0212;
		const int FirstCommandId = 0x1000, LastCommandId = 0x7FFF;

		static readonly Dictionary<IntPtr, WeakReference<Menu>> s_menus = new Dictionary<IntPtr, WeakReference<Menu>>();
		static readonly Dictionary<int, MenuItem> s_commands = new Dictionary<int, MenuItem>();
		static readonly List<Menu> s_opened = new List<Menu>();
		static int s_nextCommandId = FirstCommandId;
		static Menu s_prebuilt;
		static WeakReference<Window> s_commandWindow = new WeakReference<Window>(null);

		/// <summary>
		/// Runs the command of an item that has a CommandId and no Clicked handler when the
		/// window's command target does not.
		/// </summary>
		public static Action<MenuItem> CommandHandler;

		/// <summary>
		/// The window whose menu (bar or context menu) is open or was used last.
		/// </summary>
		public static Window CommandWindow
		{
			get
			{
				Window w;
				return s_commandWindow.TryGetTarget(out w) ? w : null;
			}
			internal set { s_commandWindow.SetTarget(value); }
		}

		/// <summary>
		/// Asks the command window's target to run the item's command.
		/// </summary>
		internal static bool ExecuteCommand(MenuItem item)
		{
			var w = CommandWindow;
			var target = w == null ? null : w.GetCommandTarget();
			if (target != null && target.ExecuteCommand(item.CommandId, null))
				return true;
			if (CommandHandler == null)
				return false;
			CommandHandler(item);
			return true;
		}

		static void UpdateCommandState(MenuItem item)
		{
			var w = CommandWindow;
			var target = w == null ? null : w.GetCommandTarget();
			if (target != null)
			{
				var state = target.GetCommandState(item.CommandId);
				if (state != 0)
				{
					item.Enabled = (state & CommandState.Disabled) == 0;
					item.Checked = (state & ~CommandState.Enabled & CommandState.Checked) != 0;
					item.Hidden = (state & CommandState.Hidden) != 0;
					var text = target.GetCommandText(item.CommandId);
					if (text != null)
						item.Title = text;
				}
			}
			if (CommandStateHandler != null)
				CommandStateHandler(item);
		}

		/// <summary>
		/// Updates an item with a CommandId (Enabled, Checked, Title) when its menu opens.
		/// </summary>
		public static Action<MenuItem> CommandStateHandler;

		readonly ObservableList<MenuBase> items = new ObservableList<MenuBase>();
		readonly List<int> commandIds = new List<int>();
		IntPtr popupHandle;
		IntPtr barHandle;

		public Menu() : this(null)
		{
		}

		public Menu(string title)
		{
			Title = title;
			items.onItemAdded = (i, item) => item.Owner = this;
			items.onItemRemoved = (i, item) =>
			{
				if (item.Owner == this)
					item.Owner = null;
			};
		}

		~Menu()
		{
			var handles = new[] { popupHandle, barHandle };
			UIThread.Post(() => DestroyHandles(handles));
		}

		/// <summary>
		/// Frees the native handles now (on the UI thread) instead of at finalization.
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);
			DestroyHandles(new[] { popupHandle, barHandle });
			popupHandle = barHandle = IntPtr.Zero;
		}

		static void DestroyHandles(IntPtr[] handles)
		{
			foreach (var h in handles)
			{
				if (h == IntPtr.Zero)
					continue;
				s_menus.Remove(h);
				// Submenus belong to their own Menu objects, so they are detached before the
				// handle is destroyed.
				while (WindowNative.GetMenuItemCount(h) > 0)
					WindowNative.RemoveMenu(h, 0, MF_BYPOSITION);
				WindowNative.DestroyMenu(h);
			}
		}

		public string Title { get; set; }

		public ObservableList<MenuBase> Items
		{
			get { return items; }
		}

		/// <summary>
		/// Replaces the entries.
		/// </summary>
		public IEnumerable<MenuBase> InitItems
		{
			get { return items; }
			set
			{
				items.Clear();
				if (value != null)
					items.AddRange(value);
			}
		}

		/// <summary>
		/// Drops separators that lead, trail or follow another separator, here and in every submenu.
		/// </summary>
		public void RemoveUnnecessarySeparators()
		{
			for (int i = items.Count - 1; i >= 0; i--)
			{
				if (items[i] is Menu sub)
					sub.RemoveUnnecessarySeparators();
				else if (items[i] is MenuSeparator && (i == 0 || i == items.Count - 1 || items[i - 1] is MenuSeparator))
					items.RemoveAt(i);
			}
		}

		/// <summary>
		/// The first item of this menu or its submenus whose CommandId is id, or null.
		/// </summary>
		public MenuItem ItemById(string id)
		{
			foreach (var item in items)
			{
				var found = item is Menu sub ? sub.ItemById(id) : item as MenuItem;
				if (found != null && found.CommandId == id)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Keeps the menu, as a submenu, even when it has no entries (it may fill itself on opening).
		/// </summary>
		public bool KeepEvenIfEmpty { get; set; }

		public Action<Menu> MenuOpening;

		public Action<MenuItem> ContainedItemClicked;

		/// <summary>
		/// The native popup menu handle.
		/// </summary>
		public IntPtr Handle
		{
			get
			{
				if (popupHandle == IntPtr.Zero)
				{
					popupHandle = WindowNative.CreatePopupMenu();
					s_menus[popupHandle] = new WeakReference<Menu>(this);
				}
				return popupHandle;
			}
		}

		public virtual void OnMenuOpening()
		{
			if (MenuOpening != null)
				MenuOpening(this);
			foreach (var item in items.ToArray())
			{
				var mi = item as MenuItem;
				if (mi == null)
					continue;
				if (mi.CommandId != null)
					UpdateCommandState(mi);
				mi.NotifyMenuOpening();
			}
		}

		public virtual void OnMenuClosing()
		{
			foreach (var mi in items.OfType<MenuItem>().ToArray())
				mi.NotifyMenuClosing();
		}

		/// <summary>
		/// Called after an item of this menu, or of one of its submenus, was clicked.
		/// </summary>
		public virtual void OnContainedItemClicked(MenuItem item)
		{
			if (ContainedItemClicked != null)
				ContainedItemClicked(item);
			if (Owner != null)
				Owner.OnContainedItemClicked(item);
		}

		/// <summary>
		/// Shows the menu as a context menu at a point of the window's client area (window units)
		/// and runs the chosen item. The optional rectangle, in the same units, is kept uncovered.
		/// </summary>
		public void TrackPopup(Window window, Vector pt, Rectangle? exclude, PointerKind pointerKind)
		{
			if (window == null)
				window = Window.Active;
			CommandWindow = window;
			var h = Handle;
			Open(h);
			s_prebuilt = this;

			var screen = window != null ? window.ClientToScreenNative(pt) : Cursor.NativePosition;
			var tpm = new WinInterop.Win32.TPMPARAMS();
			tpm.size = (uint)Marshal.SizeOf(typeof(WinInterop.Win32.TPMPARAMS));
			if (exclude.HasValue && window != null)
			{
				var tl = window.ClientToScreenNative(exclude.Value.TopLeft);
				var br = window.ClientToScreenNative(exclude.Value.BottomRight);
				tpm.rcExclude = new WinInterop.Win32.RECT((int)tl.X, (int)tl.Y, (int)br.X, (int)br.Y);
			}
			var owner = window != null ? window.Handle : IntPtr.Zero;
			int id = WindowNative.TrackPopupMenuEx(h, TPM_RIGHTBUTTON | TPM_RETURNCMD, (int)Math.Round(screen.X), (int)Math.Round(screen.Y), owner, ref tpm);
			s_prebuilt = null;
			if (id != 0)
				DispatchCommand(id);
			CloseOpened(null);
		}

		#region Native menus

		/// <summary>
		/// The native menu bar handle, built from the entries.
		/// </summary>
		internal IntPtr GetMenuBarHandle()
		{
			if (barHandle == IntPtr.Zero)
			{
				barHandle = WindowNative.CreateMenu();
				s_menus[barHandle] = new WeakReference<Menu>(this);
			}
			Build(barHandle);
			return barHandle;
		}

		static Menu FromHandle(IntPtr h)
		{
			WeakReference<Menu> r;
			Menu m;
			if (h != IntPtr.Zero && s_menus.TryGetValue(h, out r) && r.TryGetTarget(out m))
				return m;
			return null;
		}

		void Open(IntPtr h)
		{
			OnMenuOpening();
			Build(h);
			if (!s_opened.Contains(this))
				s_opened.Add(this);
		}

		static void CloseOpened(Menu only)
		{
			foreach (var m in s_opened.ToArray())
			{
				if (only != null && m != only)
					continue;
				s_opened.Remove(m);
				m.OnMenuClosing();
			}
		}

		/// <summary>
		/// Handles the menu messages a window receives. Returns true for a menu command it ran.
		/// </summary>
		internal static bool ProcessMenuMessage(uint message, IntPtr wParam, IntPtr lParam, Window window)
		{
			if (window != null && message != WM_EXITMENULOOP)
				CommandWindow = window;
			switch (message)
			{
				case WM_COMMAND:
					// Menu commands have a zero lParam and a zero notification code.
					if (lParam == IntPtr.Zero && WindowNative.HiWord(wParam) == 0)
						return DispatchCommand(WindowNative.LoWord(wParam) & 0xFFFF);
					break;

				case WM_INITMENU:
					{
						var m = FromHandle(wParam);
						if (m != null && wParam == m.barHandle)
							m.Build(wParam);
						break;
					}

				case WM_INITMENUPOPUP:
					{
						var m = FromHandle(wParam);
						if (m == s_prebuilt && m != null)
							s_prebuilt = null;
						else if (m != null)
							m.Open(wParam);
						break;
					}

				case WM_UNINITMENUPOPUP:
					{
						var m = FromHandle(wParam);
						if (m != null)
							CloseOpened(m);
						break;
					}

				case WM_EXITMENULOOP:
					CloseOpened(null);
					break;
			}
			return false;
		}

		internal static bool DispatchCommand(int id)
		{
			MenuItem item;
			if (!s_commands.TryGetValue(id, out item))
				return false;
			item.PerformClick();
			return true;
		}

		static int AllocateCommandId(MenuItem item)
		{
			for (int n = 0; n <= LastCommandId - FirstCommandId; n++)
			{
				int id = s_nextCommandId++;
				if (s_nextCommandId > LastCommandId)
					s_nextCommandId = FirstCommandId;
				if (!s_commands.ContainsKey(id) || n == LastCommandId - FirstCommandId)
				{
					s_commands[id] = item;
					return id;
				}
			}
			return 0;
		}

		bool HasShownEntries()
		{
			return items.Any(i => i.IsShown && !(i is MenuSeparator));
		}

		/// <summary>
		/// The entries to show, without hidden ones, empty submenus and stray separators.
		/// </summary>
		List<MenuBase> ShownEntries()
		{
			var list = new List<MenuBase>();
			foreach (var item in items)
			{
				if (!item.IsShown)
					continue;
				var sub = item as Menu;
				if (sub != null && !sub.KeepEvenIfEmpty && !sub.HasShownEntries())
					continue;
				if (item is MenuSeparator && (list.Count == 0 || list[list.Count - 1] is MenuSeparator))
					continue;
				list.Add(item);
			}
			while (list.Count > 0 && list[list.Count - 1] is MenuSeparator)
				list.RemoveAt(list.Count - 1);
			return list;
		}

		void Build(IntPtr h)
		{
			while (WindowNative.GetMenuItemCount(h) > 0)
				WindowNative.RemoveMenu(h, 0, MF_BYPOSITION);
			foreach (var id in commandIds)
				s_commands.Remove(id);
			commandIds.Clear();

			uint pos = 0;
			foreach (var entry in ShownEntries())
			{
				var mii = new WindowNative.MENUITEMINFO();
				mii.cbSize = Marshal.SizeOf(typeof(WindowNative.MENUITEMINFO));
				if (entry is MenuSeparator)
				{
					mii.fMask = MIIM_FTYPE;
					mii.fType = MFT_SEPARATOR;
				}
				else if (entry is Menu)
				{
					var sub = (Menu)entry;
					mii.fMask = MIIM_FTYPE | MIIM_STRING | MIIM_SUBMENU | MIIM_STATE;
					mii.fType = MFT_STRING;
					mii.dwTypeData = sub.Title ?? string.Empty;
					mii.hSubMenu = sub.Handle;
					mii.fState = sub.Enabled ? 0 : MFS_DISABLED;
				}
				else
				{
					var item = (MenuItem)entry;
					int id = AllocateCommandId(item);
					commandIds.Add(id);
					mii.fMask = MIIM_FTYPE | MIIM_STRING | MIIM_ID | MIIM_STATE;
					mii.fType = MFT_STRING;
					mii.dwTypeData = item.Title ?? string.Empty;
					mii.wID = (uint)id;
					mii.fState = (item.Enabled ? 0 : MFS_DISABLED) | (item.Checked ? MFS_CHECKED : 0);
				}
				WindowNative.InsertMenuItem(h, pos++, true, ref mii);
			}
		}

		#endregion
	}
}

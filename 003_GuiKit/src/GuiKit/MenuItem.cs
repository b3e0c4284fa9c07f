using System;

namespace GuiKit
{
	/// <summary>
	/// A menu entry that can be clicked. A click runs Clicked, or else the item's command (through
	/// the window's command target, then Menu.CommandHandler); then the containing menus hear of
	/// it through OnContainedItemClicked.
	/// </summary>
	public class MenuItem : MenuBase
	{
		public MenuItem(string title) : this(title, null)
		{
		}

		public MenuItem(string title, string commandId)
		{
			Title = title;
			CommandId = commandId;
		}

		public string Title { get; set; }

		/// <summary>
		/// The command this item stands for, or null.
		/// </summary>
		public string CommandId { get; set; }

		public bool Checked { get; set; }

		public Action<MenuItem> Clicked;

		protected virtual void OnClicked()
		{
			if (Clicked != null)
				Clicked(this);
			else if (CommandId != null)
				Menu.ExecuteCommand(this);
		}

		/// <summary>
		/// Called when the containing menu opens, before it is shown (handlers can update the item).
		/// </summary>
		public Action<MenuItem> MenuOpening;

		protected virtual void OnMenuOpening()
		{
			if (MenuOpening != null)
				MenuOpening(this);
		}

		protected virtual void OnMenuClosing()
		{
		}

		public void PerformClick()
		{
			if (!Enabled)
				return;
			OnClicked();
			if (Owner != null)
				Owner.OnContainedItemClicked(this);
		}

		internal void NotifyMenuOpening()
		{
			OnMenuOpening();
		}

		internal void NotifyMenuClosing()
		{
			OnMenuClosing();
		}
	}
}

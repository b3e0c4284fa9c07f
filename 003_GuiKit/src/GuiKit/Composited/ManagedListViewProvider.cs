using System;
using System.Collections.Generic;

namespace GuiKit.Composited
{
	/// <summary>
	/// Abstract class that manages item additions/removals and generates row views
	/// </summary>
	public abstract class ManagedListViewProvider<T> : IListProvider
	{
		ListView list;
		ObservableList<T> items = new ObservableList<T>();
		int rowHeight;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="GuiKit.Composited.ManagedListViewProvider`1"/> class.
		/// </summary>
		public ManagedListViewProvider()
		{
			// The callbacks forward every insertion and removal to the attached list, so rows stay
			// in step with the items; with no list attached, changes only update the collection.
			items.onItemAdded = (int index, T item) => {
				if(List != null)
					List.InsertItem(index);
			};
			items.onItemRemoved = (int index, T item) => {
				if(List != null)
					List.DeleteItem(index);
			};
			rowHeight = 30;
		}
		
		/// <summary>
		/// Gets the item list.
		/// </summary>
		/// <value>The items.</value>
		public ObservableList<T> Items
		{
			get { return items; }
		}
		
		/// <summary>
		/// Sets the items.
		/// </summary>
		/// <value>The items.</value>
		public IEnumerable<T> LoadItems
		{
			set {
				// Appends to the existing items rather than replacing them, and each added item
				// raises the insert callback.
				items.AddRange(value);
			}
		}
		
		/// <summary>
		/// Gets or sets the height of the row.
		/// </summary>
		/// <value>The height of the row.</value>
		public int RowHeight
		{
			get { return rowHeight; }
			set {
				rowHeight = value;
				// The height reaches the list only when its layout is a VerticalListLayout; other
				// layouts keep their own row sizing and only GetItemHeight reports the value.
				if (List != null)
				{
					var layout = List.ListLayout as VerticalListLayout;
					if (layout != null)
						layout.FixedItemHeight = rowHeight;
				}
			}
		}
		
		/// <summary>
		/// Gets the list view that this provider is delegate to
		/// </summary>
		public ListView List
		{
			get { return list; }
		}
		
		/// <summary>
		/// Sets the list.
		/// </summary>
		/// <param name="list">List.</param>
		public void SetList(ListView list)
		{
			this.list = list;
			// Reassigning the stored height pushes it into the newly attached list's layout, so a
			// height set before the list existed still takes effect.
			if(this.list != null)
				RowHeight = rowHeight;
		}
		
		public abstract View GetItemView(T item);

		/// <summary>
		/// Gets the number of items in the list
		/// </summary>
		/// <returns>Items' count.</returns>
		public int GetItemCount()
		{
			return Items.Count;
		}

		/// <summary>
		/// Generates the view for the item at the specified index
		/// </summary>
		/// <returns>The view.</returns>
		/// <param name="row">The row index.</param>
		public virtual View GetItemView(int row)
		{
			// No range check here, so an out-of-range row fails in the item indexer, unlike
			// OnItemClicked.
			return GetItemView(Items[row]);
		}

		/// <summary>
		/// Gets the height of the item at the specified index
		/// </summary>
		/// <returns>The height.</returns>
		/// <param name="row">Item index.</param>
		public virtual double GetItemHeight(int row)
		{
			return rowHeight;
		}

		/// <summary>
		/// Called when a row has been clicked
		/// </summary>
		/// <param name="item">Item.</param>
		/// <param name="pointerKind">Pointer Kind.</param>
		public virtual void OnItemClicked(T item, PointerKind pointerKind)
		{
			
		}

		/// <summary>
		/// Called when a row has been clicked
		/// </summary>
		/// <param name="row">Row index.</param>
		/// <param name="pointerKind">Pointer Kind.</param>
		public virtual void OnItemClicked(int row, PointerKind pointerKind)
		{
			// Out-of-range rows are ignored, so a click on a row deleted in the meantime does
			// nothing.
			if(row < 0 || row >= items.Count)
				return;
			OnItemClicked(items[row], pointerKind);
		}

		/// <summary>
		/// Specifies that an item is a header
		/// </summary>
		/// <returns><c>true</c>, if header item was ised, <c>false</c> otherwise.</returns>
		/// <param name="item">Row index.</param>
		public virtual bool IsHeaderItem(int item)
		{
			return false;
		}

	}
}

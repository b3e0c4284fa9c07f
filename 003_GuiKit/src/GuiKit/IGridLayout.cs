using System.Collections.Generic;

namespace GuiKit
{
	/// <summary>
	/// A container whose children fill the cells of a grid in LayoutDirection order.
	/// </summary>
	public interface IGridLayout
	{
		IEnumerable<ILayoutElement> SubViews { get; }
		/// <summary>
		/// Null means the count is derived from the children.
		/// </summary>
		IEnumerable<GridMetrics> Columns { get; }
		IEnumerable<GridMetrics> Rows { get; }
		GridLayoutDirection LayoutDirection { get; }
		EdgeInsets Padding { get; }
		Gravity Gravity { get; }
		double ColumnSpacing { get; }
		double RowSpacing { get; }
		double Width { get; }
		double Height { get; }
	}
}

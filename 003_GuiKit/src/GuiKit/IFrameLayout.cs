using System.Collections.Generic;

namespace GuiKit
{
	/// <summary>
	/// A container whose children are stacked on top of each other, placed by gravity.
	/// </summary>
	public interface IFrameLayout
	{
		IEnumerable<ILayoutElement> SubViews { get; }
		EdgeInsets Padding { get; }
		Gravity Gravity { get; }
	}
}

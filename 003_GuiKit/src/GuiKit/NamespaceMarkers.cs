// The program imports these toolkit namespaces (GuiKit.Drawing, GuiKit.Util, GuiKit.Widget,
// GuiKit.Foundation, GuiKit.Styles) without using any type from them; a namespace exists for an importing
// assembly only while it holds a type, so each keeps one empty marker.

namespace GuiKit.Drawing
{
	internal static class NamespaceMarker
	{
	}
}

namespace GuiKit.Util
{
	internal static class NamespaceMarker
	{
	}
}

namespace GuiKit.Widget
{
	internal static class NamespaceMarker
	{
	}
}

namespace GuiKit.Foundation
{
	internal static class NamespaceMarker
	{
	}
}

namespace GuiKit.Styles
{
	internal static class NamespaceMarker
	{
	}
}

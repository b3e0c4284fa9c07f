using System.Text;
using GuiKit.Composited;

namespace GuiKit.Debug
{
	/// <summary>
	/// Debugging aid: the view tree under a view as indented text, one view per line.
	/// </summary>
	public static class ViewTreeDump
	{
		public static string Dump(View root)
		{
			var sb = new StringBuilder();
			Append(sb, root, 0);
			return sb.ToString();
		}

		static void Append(StringBuilder sb, View view, int depth)
		{
			sb.Append(' ', depth * 2).AppendLine(view.ToString());
			foreach (var child in view.SubViews)
				Append(sb, child, depth + 1);
		}
	}
}

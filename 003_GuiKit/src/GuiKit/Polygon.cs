using System.Collections.Generic;
using System.Linq;

namespace GuiKit
{
	/// <summary>
	/// A closed polygon given by its corner points.
	/// </summary>
	public class Polygon
	{
		public Polygon(IEnumerable<Vector> points)
		{
			Points = points == null ? new Vector[0] : points.ToArray();
		}

		public Polygon(params Vector[] points)
			: this((IEnumerable<Vector>)points)
		{
		}

		public Vector[] Points { get; }

		/// <summary>
		/// Fewer than three points enclose no area.
		/// </summary>
		public bool IsEmpty => Points.Length < 3;
	}
}

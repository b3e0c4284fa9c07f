/*
 * A value type that holds four edge distances, with helpers for total size, scaling and snapping,
 * and member-wise equality. The constructors and scaling methods take and return edges in left,
 * top, right, bottom order, even though the fields are declared left, right, top, bottom. A plain
 * double converts implicitly into insets that are equal on all four edges.
 */
namespace GuiKit
{
	public struct EdgeInsets
	{
		public double Left;
		public double Right;
		public double Top;
		public double Bottom;

		public static EdgeInsets Zero = new EdgeInsets(0, 0, 0, 0);

		public EdgeInsets(double left, double top, double right, double bottom)
		{
			this.Left = left;
			this.Top = top;
			this.Right = right;
			this.Bottom = bottom;
		}

		public EdgeInsets(double allEdges)
		{
			this.Left = this.Top = this.Right = this.Bottom = allEdges;
		}

		/// <summary>
		/// Lets a number stand in for insets, e.g. assigning 10 means 10 on every edge.
		/// </summary>
		public static implicit operator EdgeInsets(double allEdges) => new EdgeInsets(allEdges);

		public double TotalWidth{
			get{
				return this.Left + this.Right;
			}
		}

		public double TotalHeight
		{
			get
			{
				return this.Top + this.Bottom;
			}
		}

		public Size TotalSize
		{
			get
			{
				return new Size(TotalWidth, TotalHeight);
			}
		}

		/// <summary>
		/// Gives the leading offset as a Size, with width Left and height Top.
		/// </summary>
		public Size TopLeft
		{
			get
			{
				return new Size(this.Left, this.Top);
			}
		}

		public EdgeInsets Scale(double scale)
		{
			return new EdgeInsets(this.Left * scale, this.Top * scale, this.Right * scale, this.Bottom * scale);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			if (!(obj is EdgeInsets))
				return false;

			// Equality compares each edge exactly as a double. An edge holding NaN never compares
			// equal, not even to itself.
			return (this == (EdgeInsets)obj);
		}

		public override int GetHashCode()
		{
			// XOR of the edge hashes keeps equal insets hashing alike. Insets with the same values
			// on different edges, such as (1,2,3,4) and (4,3,2,1), collide.
			return Left.GetHashCode() ^ Top.GetHashCode() ^ Right.GetHashCode() ^ Bottom.GetHashCode();
		}

		public static bool operator ==(EdgeInsets a, EdgeInsets b)
		{
			return a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
		}

		public static bool operator !=(EdgeInsets a, EdgeInsets b)
		{
			return !(a == b);
		}

		/// <summary>
		/// Gives the same result as Scale.
		/// </summary>
		public static EdgeInsets operator *(EdgeInsets ei, double scale)
		{
			return new EdgeInsets(ei.Left * scale, ei.Top * scale, ei.Right * scale, ei.Bottom * scale);
		}

		public EdgeInsets Snap(double scale)
		{
			// Each edge is snapped on its own with the double Snap extension at the given scale.
			return new EdgeInsets(
				Left.Snap(scale),
				Top.Snap(scale),
				Right.Snap(scale),
				Bottom.Snap(scale));
		}
	}
}

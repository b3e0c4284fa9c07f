namespace GuiKit.Game
{
	/// <summary>
	/// An image placed in the game view: Anchor (in image points) lands on Position, rotated by
	/// Rotation radians and scaled by Scale around it. Update moves it by Velocity (points per
	/// second) and expires it once Age reaches Lifetime (a negative Lifetime never expires).
	/// </summary>
	public class Sprite
	{
		public Sprite(Image image)
		{
			Image = image;
		}

		public Image Image;
		public Vector Position;
		public Vector Anchor;
		public double Rotation;
		public double Scale = 1;
		public float Alpha = 1f;
		public Vector Velocity;
		public double Lifetime = -1;
		public double Age;

		public Affine Transform
		{
			get { return Affine.Make(Position, Anchor, Rotation, Scale); }
		}

		public virtual void Draw(DrawingContext ctx)
		{
			if (Image != null)
				ctx.DrawImage(Image, Transform, Alpha);
		}

		/// <summary>
		/// Advances the sprite by elapsedTime seconds; returns false once it has expired.
		/// </summary>
		public virtual bool Update(double elapsedTime)
		{
			Position = Position + Velocity * elapsedTime;
			Age += elapsedTime;
			return Lifetime < 0 || Age < Lifetime;
		}

		/// <summary>
		/// The convex collision outline in image points; the image bounds unless overridden.
		/// </summary>
		public virtual Vector[] GetOutline()
		{
			var size = Image != null ? Image.PointSize : new Size(0, 0);
			return new[] {
				new Vector(0, 0),
				new Vector(size.Width, 0),
				new Vector(size.Width, size.Height),
				new Vector(0, size.Height),
			};
		}

		/// <summary>
		/// Returns null when the two placed outlines are apart, else the smallest vector that
		/// separates them.
		/// </summary>
		public Vector? TestCollision(Sprite other)
		{
			return PolygonCollision.Calculate(GetPlacedOutline(), other.GetPlacedOutline());
		}

		Vector[] GetPlacedOutline()
		{
			var t = Transform;
			var points = GetOutline();
			for (int i = 0; i < points.Length; i++)
			{
				var p = points[i];
				points[i] = new Vector(p.X * t.M11 + p.Y * t.M21 + t.M31, p.X * t.M12 + p.Y * t.M22 + t.M32);
			}
			return points;
		}
	}
}

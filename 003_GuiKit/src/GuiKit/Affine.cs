using System;

namespace GuiKit
{
    /// <summary>
    /// An immutable representation of a 2D affine transformation matrix.
    /// </summary>
    /// <remarks>
    /// The <see cref="Affine"/> matrix is represented as a 3x3 matrix in the form:
    /// <code>
    /// |m11 m12 0|
    /// |m21 m22 0|
    /// |m31 m32 1|
    /// </code>
    /// </remarks>
    public struct Affine
    {
        public double M11;
        public double M12;
        public double M21;
        public double M22;
        public double M31;
        public double M32;

        #region Constructors

        /// <summary>
        /// Creates a transformation.
        /// </summary>
        public Affine (double m11, double m12, double m21, double m22, double m31, double m32)
        {
            this.M11 = m11;
            this.M12 = m12;
            this.M21 = m21;
            this.M22 = m22;
            this.M31 = m31;
            this.M32 = m32;
        }

        #endregion


        /// <summary>
        /// Creates an identity matrix.
        /// </summary>
        public static Affine Identity = new Affine (1, 0, 0, 1, 0, 0);

        /// <summary>
        /// Applied right to left in point terms: the anchor moves to the origin, then rotation,
        /// scale, and the move to position.
        /// </summary>
        public static Affine Make (Vector position, Vector anchor, double rotation, double scale)
        {
            // Row-vector convention: the left factor of * is applied first.
            return Translate (-anchor.X, -anchor.Y) * Rotate (rotation) * Scale (scale) * Translate (position.X, position.Y);
        }

        /// <summary>
        /// Creates a translation matrix.
        /// </summary>
        public static Affine Translate (double x, double y)
        {
            return new Affine (1, 0, 0, 1, x, y);
        }

        /// <summary>
        /// Creates a translation matrix.
        /// </summary>
        public static Affine Translate (Vector vec)
        {
            return new Affine (1, 0, 0, 1, vec.X, vec.Y);
        }

        /// <summary>
        /// Creates a rotation around z-axis
        /// </summary>
        /// <remarks>
        /// Counter-clockwise rotation is taken to be positive.
        /// </remarks>
        ///<param name="rads">Angle of rotation specified in radians</param>
        public static Affine Rotate (double rads)
        {
            double m11 = Math.Cos (rads);
            double m21 = Math.Sin (rads);

            // M21 is -sin, matching the row-vector form described above.
            return new Affine (m11, m21, -m21, m11, 0, 0);
        }

        /// <summary>
        /// Creates a scale.
        /// </summary>
        public static Affine Scale (double scale)
        {
            return new Affine (scale, 0, 0, scale, 0, 0);
        }

        /// <summary>
        /// Creates a scale.
        /// </summary>
        public static Affine Scale (double scaleX, double scaleY)
        {
            return new Affine (scaleX, 0, 0, scaleY, 0, 0);
        }

        /// <summary>
        /// Creates a skew.
        /// </summary>
        public static Affine Skew (double skew)
        {
            return new Affine (1, 0, skew, 1, 0, 0);
        }

        /// <summary>
        /// Gets the Inverse matrix.
        /// </summary>
        public Affine Inverse ()
        {
            // Only the 2x2 part decides invertibility; translation has no effect on it.
            double det = M11 * M22 - M12 * M21;

            if (det == 0)
                throw new ArithmeticException ("Singular matrix; cannot obtain affine inverse.");

            double invDet = 1 / det;
            return new Affine (
                invDet * M22,
                invDet * -M12,
                invDet * -M21,
                invDet * M11,
                invDet * (M21 * M32 - M22 * M31),
                invDet * (M12 * M31 - M11 * M32));
        }

        /// <summary>
        /// Multiplies two transforms together and returns the resultant transformation.
        /// </summary>
        /// <param name="a">A, the transform on the left.</param>
        /// <param name="b">B, the transform on the right to multiply by.</param>
        /// <returns>Transform Multiplication result.</returns>
        public static Affine operator* (Affine a, Affine b)
        {
            return new Affine (
                a.M11 * b.M11 + a.M12 * b.M21,
                a.M11 * b.M12 + a.M12 * b.M22,
                a.M21 * b.M11 + a.M22 * b.M21,
                a.M21 * b.M12 + a.M22 * b.M22,
                a.M31 * b.M11 + a.M32 * b.M21 + b.M31,
                a.M31 * b.M12 + a.M32 * b.M22 + b.M32);
        }

        public bool IsEqual (Affine other)
        {
            return M11 == other.M11 && M12 == other.M12 &&
                M21 == other.M21 && M22 == other.M22 &&
                M31 == other.M31 && M32 == other.M32;
        }

        public override bool Equals (object obj)
        {
            return obj is Affine && IsEqual ((Affine)obj);
        }

        /// <summary>
        /// Equality compares fields, so equal transforms must hash equal for use as dictionary
        /// keys.
        /// </summary>
        public override int GetHashCode ()
        {
            unchecked {
                int h = HashOf (M11);
                h = h * 31 + HashOf (M12);
                h = h * 31 + HashOf (M21);
                h = h * 31 + HashOf (M22);
                h = h * 31 + HashOf (M31);
                h = h * 31 + HashOf (M32);
                return h;
            }
        }

        private static int HashOf (double v)
        {
            // Positive and negative zero compare equal, so they share a hash.
            return v == 0 ? 0 : v.GetHashCode ();
        }

        public static bool operator== (Affine a, Affine b)
        {
            return a.IsEqual (b);
        }

        public static bool operator!= (Affine a, Affine b)
        {
            return !a.IsEqual (b);
        }

        /// <summary>
        /// Returns the current matrix as a <see cref="GuiKit.Matrix4"/>.
        ///
        /// Useful for OpenGL layers.
        /// </summary>
        public Matrix4 ToMatrix4 ()
        {
            return new Matrix4 (
                M11, M12, 0, 0,
                M21, M22, 0, 0,
                0,   0, 1, 0,
                M31, M32, 0, 1);
        }

        public override string ToString ()
        {
            return string.Format ("[Affine {0}, {1}\n{2}, {3}\n{4}, {5}]",
                 M11, M12, M21, M22, M31, M32);
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="Affine"/> maintains rectangular coordinate systems.
        ///
        /// Many <see cref="ICanvas"/> functions will apply this matrix to geometric forms, but many will also have an
        /// overload which will transform the rectangle bounding the form by this matrix prior to computing the geometry
        /// of the transformed form, resulting in a much simpler computation and path output.
        ///
        /// The path will still be transformed which can introduce cracking (blurring the original rectangle using a <see cref="Filter"/>
        /// of any kind before applying the transform may help).
        /// </summary>
        public bool MaintainsRectangles {
            // Only true for pure scale and translation; a 90-degree rotation also keeps rectangles
            // but fails this test.
            get { return M12 == 0 && M21 == 0; }
        }
    }
}

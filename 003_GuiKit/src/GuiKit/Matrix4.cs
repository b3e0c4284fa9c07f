namespace GuiKit
{
    /// <summary>
    /// A 4x4 matrix in the row-vector convention of Affine (translation in the fourth row). Its
    /// row-major fields are the column-major layout GL expects, so it uploads untransposed.
    /// </summary>
    public struct Matrix4
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public Matrix4(
            double m11, double m12, double m13, double m14,
            double m21, double m22, double m23, double m24,
            double m31, double m32, double m33, double m34,
            double m41, double m42, double m43, double m44)
        {
            M11 = (float)m11; M12 = (float)m12; M13 = (float)m13; M14 = (float)m14;
            M21 = (float)m21; M22 = (float)m22; M23 = (float)m23; M24 = (float)m24;
            M31 = (float)m31; M32 = (float)m32; M33 = (float)m33; M34 = (float)m34;
            M41 = (float)m41; M42 = (float)m42; M43 = (float)m43; M44 = (float)m44;
        }
    }
}

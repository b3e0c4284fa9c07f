namespace OpenGL
{
    /// <summary>
    /// Layout of client pixel data; Bgra matches SkiaSharp's native 32-bit format on Windows.
    /// </summary>
    public enum PixelFormat
    {
        Red = 0x1903,
        Alpha = 0x1906,
        Rgb = 0x1907,
        Rgba = 0x1908,
        Bgr = 0x80E0,
        Bgra = 0x80E1,
    }
}

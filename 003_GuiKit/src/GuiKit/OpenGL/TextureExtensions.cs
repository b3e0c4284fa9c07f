/*
 * Extension methods that move pixel data between Skia bitmaps and OpenGL 2D textures. They load an
 * embedded resource into a texture, read level 0 back into a bitmap, and upload whole or partial
 * bitmaps as BGRA bytes. They can also write a one-texel border that copies a region's own edge
 * colours. The Bitmap overloads unwrap to the SKBitmap overloads, which hand raw pixel pointers to
 * Texture.SetBits. GetBitmap and SetPadding bind the texture to Texture2d themselves, so they
 * change the current binding.
 */
using SkiaSharp;
using OpenGL;
using System;

namespace GuiKit.OpenGL
{
    /// <summary>
    /// 纹理扩展
    /// </summary>
    public static class TextureExtensions
    {
        /// <summary>
        /// 从内嵌资源加载
        /// </summary>
        /// <param name="This"></param>
        /// <param name="resourceName"></param>
        public static void LoadResource(this Texture This, string resourceName)
        {
            using (var stream = ResourceManager.OpenResourceStream(null, resourceName))
            {
                var bitmap = new Bitmap(stream, 1d);
                try
                {
                    // The finally block disposes the bitmap even if SetBits throws, and DebugName
                    // is set only when the upload succeeds.
                    This.SetBits(bitmap);  
                    // 设置调试名
                    This.DebugName = resourceName;
                }
                finally
                {
                    bitmap.Dispose();
                }
            }
        }
        /// <summary>
        /// 获取位图
        /// </summary>
        /// <param name="This"></param>
        /// <returns></returns>
        public static Bitmap GetBitmap(this Texture This)
        {
            Gl.BindTexture(TextureTarget.Texture2d, This.Handle);

            // Width and height come from mip level 0 of the texture bound just above.
            Gl.GetTexLevelParameter(TextureTarget.Texture2d, 0, GetTextureParameter.TextureWidth, out int width);
            Gl.GetTexLevelParameter(TextureTarget.Texture2d, 0, GetTextureParameter.TextureHeight, out int height);

            var bitmap = new Bitmap(width, height, ColorFormat.Platform);
            var pixels = bitmap.SKBitmap.GetPixels();

            // GetTexImage writes straight into the bitmap's pixel memory. That memory must hold
            // width * height * 4 bytes, because it is read back as BGRA unsigned bytes.
            Gl.GetTexImage(TextureTarget.Texture2d, 0, PixelFormat.Bgra, PixelType.UnsignedByte, pixels);
            return bitmap;
        }
        /// <summary>
        /// 设置颜色数据
        /// </summary>
        /// <param name="This"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="bitmap"></param>
        /// <param name="xSrc"></param>
        /// <param name="ySrc"></param>
        /// <param name="wSrc"></param>
        /// <param name="hSrc"></param>
        public static void SetBits(this Texture This, int x, int y, SKBitmap bitmap, int xSrc, int ySrc, int wSrc, int hSrc)    // x, y 目标坐标
        {
            // We have to shift the address by (((xSrc) + (ySrc) * bitmap.Width) << 2)
            var ptr = bitmap.GetPixels(out _);
            // Each pixel is 4 bytes and rows are assumed to be exactly bitmap.Width pixels apart.
            // For example, xSrc=3, ySrc=2 and Width=10 give (3 + 20) << 2 = 92 bytes.
            var srcOffset = ptr + (((xSrc) + (ySrc) * bitmap.Width) << 2);
            // Passing bitmap.Width as the row length lets GL skip the rest of each source row
            // outside the wSrc-wide sub-rectangle.
            This.SetBits(x, y, wSrc, hSrc, srcOffset, bitmap.Width, PixelFormat.Bgra);
        }
        /// <summary>
        /// 设置纹理边界为该纹理颜色
        /// </summary>
        /// <param name="This">纹理</param>
        public static unsafe void SetPadding(this Texture This, int x, int y, SKBitmap bitmap)
        {
            int width = bitmap.Width, height = bitmap.Height;
            uint* srcSKData6, srcSKData6Temp;
            // The buffer is sized to hold either a top or bottom row plus two corner texels (width
            // + 2), or a full column (height).
            uint[] buffer = new uint[Math.Max(width + 2, bitmap.Height)];
            int i;
            var ptr = bitmap.GetPixels(out _);
            Gl.BindTexture(TextureTarget.Texture2d, This.Handle); fixed (uint* bufferPtr = buffer)
            {
                srcSKData6 = (uint*)ptr;
                // The corner texels repeat the first and last pixel of the row. For example,
                // width=4 at x=10, y=20 writes texels 9 through 14 on row 19.
                buffer[0] = *srcSKData6;
                buffer[width + 1] = srcSKData6[width - 1];
                Memory.Copy((IntPtr)(bufferPtr + 1), (IntPtr)srcSKData6, (IntPtr)(width * 4));
                Gl.TexSubImage2D(TextureTarget.Texture2d, 0, x - 1, y - 1,
                    width + 2, 1, PixelFormat.Bgra, PixelType.UnsignedByte, (IntPtr)bufferPtr);
                srcSKData6 = (uint*)ptr;
                // This points to the start of the last row. The result is written one row below
                // the region, at y + height.
                srcSKData6Temp = srcSKData6 + width * (height - 1);
                buffer[0] = *srcSKData6Temp;
                buffer[width + 1] = srcSKData6Temp[width - 1];
                Memory.Copy((IntPtr)(bufferPtr + 1), (IntPtr)srcSKData6Temp, (IntPtr)(width * 4));
                Gl.TexSubImage2D(TextureTarget.Texture2d, 0, x - 1, y + height,
                    width + 2, 1, PixelFormat.Bgra, PixelType.UnsignedByte, (IntPtr)bufferPtr);
                srcSKData6 = (uint*)ptr;
                for (i = 0; i < height; i++)
                {
                    // Stepping by width pixels collects the first column into the buffer, which is
                    // then uploaded as a 1 × height strip at x - 1.
                    buffer[i] = *srcSKData6;
                    srcSKData6 += width;
                }
                Gl.TexSubImage2D(TextureTarget.Texture2d, 0, x - 1, y,
                    1, height, PixelFormat.Bgra, PixelType.UnsignedByte, (IntPtr)bufferPtr);
                // Starting at offset width - 1 collects the last column, which is written just to
                // the right of the region, at x + width.
                srcSKData6 = (uint*)ptr + (width - 1);
                for (i = 0; i < height; i++)
                {
                    buffer[i] = *srcSKData6;
                    srcSKData6 += width;
                }
                Gl.TexSubImage2D(TextureTarget.Texture2d, 0, x + width, y,
                    1, height, PixelFormat.Bgra, PixelType.UnsignedByte, (IntPtr)bufferPtr);
            }
        }
        /// <summary>
        /// 设置颜色数据
        /// </summary>
        /// <param name="This"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="bitmap"></param>
        public static void SetBits(this Texture This, int x, int y, SKBitmap bitmap)
        {
            var ptr = bitmap.GetPixels(out _);
            // This overload uploads the whole bitmap at (x, y) with no row-length argument, so the
            // rows are taken as tightly packed.
            This.SetBits(x, y, bitmap.Width, bitmap.Height, ptr, PixelFormat.Bgra);
        }
        /// <summary>
        /// 设置颜色数据
        /// </summary>
        /// <param name="This"></param>
        /// <param name="bitmap"></param>
        public static void SetBits(this Texture This, SKBitmap bitmap)
        {
            // This overload passes only the size and pointer, without an offset, for the whole
            // texture.
            var ptr = bitmap.GetPixels(out _);
            This.SetBits(bitmap.Width, bitmap.Height, ptr, PixelFormat.Bgra);
        }
        /// <summary>
        /// 设置颜色数据
        /// </summary>
        /// <param name="This"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="bitmap"></param>
        public static void SetBits(this Texture This, int x, int y, Bitmap bitmap)
        {
            // This simply forwards the wrapped SKBitmap to the positioned SKBitmap overload.
            This.SetBits(x, y, bitmap.SKBitmap);
        }
        /// <summary>
        /// 设置颜色数据
        /// </summary>
        /// <param name="This"></param>
        /// <param name="bitmap"></param>
        public static void SetBits(this Texture This, Bitmap bitmap)
        {
            // This forwards to the SKBitmap overload that uploads without an offset.
            This.SetBits(bitmap.SKBitmap);
        }
    }
}

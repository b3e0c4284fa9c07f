using System;
using OpenGL;

namespace GuiKit.OpenGL
{
    /// <summary>
    /// A 2D texture (RGBA8 storage, linear filtering, clamped edges). Pixel uploads bind it and
    /// leave it bound.
    /// </summary>
    public class Texture : GlContextObject
    {
        /// <summary>
        /// A non-zero size allocates uninitialised storage, e.g. for an atlas filled by the
        /// SetBits(x, y, ...) overloads.
        /// </summary>
        public Texture(int width = 0, int height = 0)
        {
            m_handle = Gl.GenTexture();
            Gl.BindTexture(TextureTarget.Texture2d, m_handle);
            Gl.TexParameter(TextureTarget.Texture2d, Gl.TEXTURE_MIN_FILTER, Gl.LINEAR);
            Gl.TexParameter(TextureTarget.Texture2d, Gl.TEXTURE_MAG_FILTER, Gl.LINEAR);
            Gl.TexParameter(TextureTarget.Texture2d, Gl.TEXTURE_WRAP_S, Gl.CLAMP_TO_EDGE);
            Gl.TexParameter(TextureTarget.Texture2d, Gl.TEXTURE_WRAP_T, Gl.CLAMP_TO_EDGE);
            if (width > 0 && height > 0)
                SetBits(width, height, IntPtr.Zero, PixelFormat.Bgra);
        }

        public uint Handle
        {
            get { return m_handle; }
        }

        public int Width
        {
            get { return m_width; }
        }

        public int Height
        {
            get { return m_height; }
        }

        /// <summary>
        /// Name shown by ToString, e.g. the resource it was loaded from.
        /// </summary>
        public string DebugName { get; set; }

        /// <summary>
        /// Replaces the whole image with width x height pixels of 8-bit channels (zero pixels
        /// leaves the content undefined). Storage is reallocated only when the size changes.
        /// </summary>
        public void SetBits(int width, int height, IntPtr pixels, PixelFormat format)
        {
            Gl.BindTexture(TextureTarget.Texture2d, m_handle);
            Gl.PixelStore(Gl.UNPACK_ROW_LENGTH, 0);
            if (width != m_width || height != m_height || pixels == IntPtr.Zero)
            {
                Gl.TexImage2D(TextureTarget.Texture2d, 0, Gl.RGBA8, width, height, 0, format, PixelType.UnsignedByte, pixels);
                m_width = width;
                m_height = height;
            }
            else
            {
                Gl.TexSubImage2D(TextureTarget.Texture2d, 0, 0, 0, width, height, format, PixelType.UnsignedByte, pixels);
            }
        }

        /// <summary>
        /// Writes a width x height block at (x, y) of the existing image.
        /// </summary>
        public void SetBits(int x, int y, int width, int height, IntPtr pixels, PixelFormat format)
        {
            SetBits(x, y, width, height, pixels, 0, format);
        }

        /// <summary>
        /// Like the above, with source rows rowLength pixels apart (0: rows are width apart).
        /// </summary>
        public void SetBits(int x, int y, int width, int height, IntPtr pixels, int rowLength, PixelFormat format)
        {
            Gl.BindTexture(TextureTarget.Texture2d, m_handle);
            Gl.PixelStore(Gl.UNPACK_ROW_LENGTH, rowLength);
            Gl.TexSubImage2D(TextureTarget.Texture2d, 0, x, y, width, height, format, PixelType.UnsignedByte, pixels);
            Gl.PixelStore(Gl.UNPACK_ROW_LENGTH, 0);
        }

        public override void Dispose()
        {
            if (m_handle != 0)
            {
                Gl.DeleteTexture(m_handle);
                m_handle = 0;
            }
            base.Dispose();
        }

        public override string ToString()
        {
            return string.Format("Texture {0} ({1}x{2}) {3}", m_handle, m_width, m_height, DebugName);
        }

        private uint m_handle;
        private int m_width;
        private int m_height;
    }
}

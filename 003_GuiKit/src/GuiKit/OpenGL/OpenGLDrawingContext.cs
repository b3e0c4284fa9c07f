/*
 * Each frame goes through Reset, which rebuilds the Skia surface and its wrapping
 * SkiaDrawingContext only when the pixel size changes, then through the drawing overrides, which
 * all forward to that inner context, and finally through Flush. The GL side (texture, shader
 * program, vertex array and buffer) is built on the first Flush and reused after that. Reset has
 * to come before any drawing call, because the inner context is null until then. Dispose releases
 * the Skia objects and, when a context is current, the GL names.
 */
using System;
using OpenGL;
using SkiaSharp;

namespace GuiKit.OpenGL
{
    /// <summary>
    /// DrawingContext for a GL window. A frame is drawn with Skia into a raster surface of the
    /// window's pixel size; Flush uploads it to a texture and draws that over the whole viewport.
    /// Create and use it only while the window's GL context is current.
    /// </summary>
    public class OpenGLDrawingContext : DrawingContext
    {
        /// <summary>
        /// Passes clip-space positions straight through and hands the texture coordinates on to the
        /// fragment shader; version 130 is what allows the in/out qualifiers.
        /// </summary>
        private const string VertexSource =
            "#version 130\n" +
            "in vec2 position;\n" +
            "in vec2 texCoord;\n" +
            "out vec2 uv;\n" +
            "void main() { uv = texCoord; gl_Position = vec4(position, 0.0, 1.0); }\n";

        private const string FragmentSource =
            "#version 130\n" +
            "uniform sampler2D image;\n" +
            "in vec2 uv;\n" +
            "out vec4 color;\n" +
            "void main() { color = texture(image, uv); }\n";

        /// <summary>
        /// Starts a frame of size points at scale pixels per point: the surface follows the
        /// pixel size, and the transform and clip are reset to scale alone.
        /// </summary>
        public void Reset(Size size, double scale)
        {
            // For example, 100.5 points at scale 1.5 gives ceil(150.75) = 151 pixels; Math.Max
            // keeps a zero-sized window at 1 pixel so that SKSurface.Create gets a valid size.
            int width = Math.Max(1, (int)Math.Ceiling(size.Width * scale));
            int height = Math.Max(1, (int)Math.Ceiling(size.Height * scale));
            // At an unchanged size the surface is reused, so the last frame's pixels stay until
            // OnDraw draws over them.
            if (m_surface == null || width != m_width || height != m_height)
            {
                // The inner context is disposed before the surface it wraps.
                DisposeSurface();
                // BGRA byte order matches the PixelFormat.Bgra upload in Flush; blending is off
                // there, so alpha does not affect the result.
                m_surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
                m_inner = new SkiaDrawingContext(m_surface);
                m_width = width;
                m_height = height;
            }

            var canvas = m_surface.Canvas;
            // Undoes any saves the previous frame left open, along with the clips and transforms
            // inside them; the matrix is then rebuilt so that drawing is in points.
            canvas.RestoreToCount(1);
            canvas.ResetMatrix();
            canvas.Scale((float)scale);
        }

        /// <summary>
        /// Shows the frame drawn since Reset on the current GL framebuffer.
        /// </summary>
        public void Flush()
        {
            // Flush before the first Reset does nothing.
            if (m_surface == null)
                return;

            // Built lazily here, which needs the window's GL context to be current during Flush.
            if (m_program == 0)
                CreateBlitter();

            // The whole raster is uploaded every frame; Texture.SetBits reallocates its storage
            // only when the size differs from the last upload.
            using (var pixmap = m_surface.PeekPixels())
                m_texture.SetBits(m_width, m_height, pixmap.GetPixels(), PixelFormat.Bgra);

            Gl.Viewport(0, 0, m_width, m_height);
            // Blend, depth or scissor state left behind by other GL code would alter or clip the
            // copy.
            Gl.Disable(Gl.BLEND);
            Gl.Disable(Gl.DEPTH_TEST);
            Gl.Disable(Gl.SCISSOR_TEST);
            Gl.UseProgram(m_program);
            Gl.ActiveTexture(Gl.TEXTURE0);
            Gl.BindTexture(TextureTarget.Texture2d, m_texture.Handle);
            // Points the sampler at unit 0, the unit activated just above.
            Gl.Uniform1(m_imageLocation, 0);
            Gl.BindVertexArray(m_vertexArray);
            // Four vertices of the strip form the two triangles.
            Gl.DrawArrays(Gl.TRIANGLE_STRIP, 0, 4);
            // Unbinding stops later GL code from changing this vertex array's state.
            Gl.BindVertexArray(0);
            Gl.UseProgram(0);
        }

        private unsafe void CreateBlitter()
        {
            m_texture = new Texture();
            // The Texture constructor leaves the texture bound, so these settings apply to it;
            // nearest filtering fits because each texel maps to exactly one pixel.
            Gl.TexParameter(TextureTarget.Texture2d, Gl.TEXTURE_MIN_FILTER, Gl.NEAREST);
            Gl.TexParameter(TextureTarget.Texture2d, Gl.TEXTURE_MAG_FILTER, Gl.NEAREST);

            uint program = Gl.CreateProgram();
            using (var vertexShader = new GlShader(ShaderType.VertexShader, VertexSource))
            using (var fragmentShader = new GlShader(ShaderType.FragmentShader, FragmentSource))
            {
                Gl.AttachShader(program, vertexShader.GetShaderId());
                Gl.AttachShader(program, fragmentShader.GetShaderId());
                // Attribute and output locations take effect only if bound before LinkProgram; 0
                // and 1 match the VertexAttribPointer indices below.
                Gl.BindAttribLocation(program, 0, "position");
                Gl.BindAttribLocation(program, 1, "texCoord");
                Gl.BindFragDataLocation(program, 0, "color");
                Gl.LinkProgram(program);
                // The linked program keeps its code, so the shaders can be detached and then
                // disposed at the end of the using block.
                Gl.DetachShader(program, vertexShader.GetShaderId());
                Gl.DetachShader(program, fragmentShader.GetShaderId());
            }

            int linked;
            Gl.GetProgram(program, Gl.LINK_STATUS, out linked);
            if (linked == 0)
            {
                int length;
                Gl.GetProgram(program, Gl.INFO_LOG_LENGTH, out length);
                // The buffer is made 10 characters larger than the reported log length.
                var log = new System.Text.StringBuilder(length + 10);
                Gl.GetProgramInfoLog(program, length + 10, out length, log);
                Gl.DeleteProgram(program);
                throw new InvalidOperationException(string.Format("OpenGL program link failed: {0}", log));
            }
            m_program = program;
            m_imageLocation = Gl.GetUniformLocation(program, "image");

            // Two triangles covering the viewport: x, y, u, v. v = 0 is the first (top) row.
            float[] quad = { -1, 1, 0, 0, -1, -1, 0, 1, 1, 1, 1, 0, 1, -1, 1, 1 };
            // The vertex array records the attribute layout and the buffer bound below, so Flush
            // only needs to bind it.
            m_vertexArray = Gl.GenVertexArray();
            Gl.BindVertexArray(m_vertexArray);
            m_vertexBuffer = Gl.GenBuffer();
            Gl.BindBuffer(Gl.ARRAY_BUFFER, m_vertexBuffer);
            fixed (float* data = quad)
                Gl.BufferData(Gl.ARRAY_BUFFER, (uint)(quad.Length * sizeof(float)), (IntPtr)data, Gl.STATIC_DRAW);
            Gl.EnableVertexAttribArray(0);
            // Each vertex is 16 bytes: the position is at offset 0 and the texture coordinate at
            // offset 8.
            Gl.VertexAttribPointer(0, 2, Gl.FLOAT, false, 4 * sizeof(float), IntPtr.Zero);
            Gl.EnableVertexAttribArray(1);
            Gl.VertexAttribPointer(1, 2, Gl.FLOAT, false, 4 * sizeof(float), (IntPtr)(2 * sizeof(float)));
            Gl.BindVertexArray(0);
        }

        /// <summary>
        /// Null until the first Reset creates the inner context.
        /// </summary>
        public override SKCanvas Canvas
        {
            get { return m_inner.Canvas; }
        }

        public override double PixelScale
        {
            get { return m_inner.PixelScale; }
        }

        public override void ClipRect(Rectangle r) { m_inner.ClipRect(r); }
        public override void Scale(double scale) { m_inner.Scale(scale); }
        public override void Translate(Vector offset) { m_inner.Translate(offset); }
        public override void Save() { m_inner.Save(); }
        public override void Restore() { m_inner.Restore(); }
        public override void Clear(Color color) { m_inner.Clear(color); }
        public override void FillRectangle(Rectangle rect, Color color) { m_inner.FillRectangle(rect, color); }
        public override void FillPolygon(Polygon poly, Color color) { m_inner.FillPolygon(poly, color); }

        public override void FillGradient(Rectangle rect, Color colorA, Color colorB, bool vertical = true)
        {
            m_inner.FillGradient(rect, colorA, colorB, vertical);
        }

        public override void DrawBitmap(Bitmap bmp, Rectangle rcSrc, Affine transform, float alpha = 1f)
        {
            m_inner.DrawBitmap(bmp, rcSrc, transform, alpha);
        }

        public override void DrawBitmap(Bitmap bmp, Rectangle rcDest, Rectangle rcSrc, float alpha = 1f)
        {
            m_inner.DrawBitmap(bmp, rcDest, rcSrc, alpha);
        }

        public override void DrawNineSlice(Bitmap bitmp, Rectangle rect, EdgeInsets fixedEdgesIn, float alpha = 1f)
        {
            m_inner.DrawNineSlice(bitmp, rect, fixedEdgesIn, alpha);
        }

        public override void DrawText(string text, Vector point, Font font, Color color)
        {
            m_inner.DrawText(text, point, font, color);
        }

        public override void DrawText(string text, Rectangle rect, Font font, Color color, LineBreakMode mode, Gravity align)
        {
            m_inner.DrawText(text, rect, font, color, mode, align);
        }

        private void DisposeSurface()
        {
            if (m_inner != null)
            {
                m_inner.Dispose();
                m_inner = null;
            }
            if (m_surface != null)
            {
                m_surface.Dispose();
                m_surface = null;
            }
        }

        /// <summary>
        /// GL names are deleted only if a context is current; otherwise they go with it.
        /// </summary>
        public override void Dispose()
        {
            DisposeSurface();
            if (GlContext.Current != null)
            {
                if (m_program != 0)
                    Gl.DeleteProgram(m_program);
                if (m_vertexBuffer != 0)
                    Gl.DeleteBuffer(m_vertexBuffer);
                if (m_vertexArray != 0)
                    Gl.DeleteVertexArray(m_vertexArray);
                if (m_texture != null)
                    m_texture.Dispose();
            }
            // Zeroing means a second Dispose deletes nothing twice.
            m_program = m_vertexBuffer = m_vertexArray = 0;
            m_texture = null;
            base.Dispose();
        }

        private SKSurface m_surface;
        private SkiaDrawingContext m_inner;
        /// <summary>
        /// Pixel size of the current surface, which Reset compares against and Flush uses for the
        /// upload and the viewport.
        /// </summary>
        private int m_width;
        private int m_height;
        private Texture m_texture;
        private uint m_program;
        private int m_imageLocation;
        private uint m_vertexArray;
        private uint m_vertexBuffer;
    }
}

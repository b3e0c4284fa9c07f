using System;
using GuiKit.Generic;
using OpenGL;

namespace GuiKit.OpenGL
{
    /// <summary>
    /// A window client painted through OpenGL. Its GL context is created on the first paint and
    /// destroyed with the window; each paint draws OnDraw through an OpenGLDrawingContext and
    /// swaps buffers.
    /// </summary>
    public class OpenGLDrawingClient : GenericClient, IOpenGLClientRendererSite
    {
        private const uint WM_DESTROY = 0x0002;
        private const uint WM_PAINT = 0x000F;
        private const uint WM_ERASEBKGND = 0x0014;

        /// <summary>
        /// When true the context stays current on the UI thread between frames, so GL objects
        /// (textures, shaders) can be made outside OnDraw.
        /// </summary>
        public bool KeepOpenGLContextCurrent { get; set; }

        /// <summary>
        /// Asks for a new frame.
        /// </summary>
        public void Redraw()
        {
            Invalidate();
        }

        protected virtual void OnDraw(DrawingContext ctx)
        {
        }

        public virtual void OnDidCreateOpenGLContext()
        {
            m_drawingContext = new OpenGLDrawingContext();
        }

        public virtual void OnWillDestroyOpenGLContext()
        {
            if (m_drawingContext != null)
            {
                m_drawingContext.Dispose();
                m_drawingContext = null;
            }
        }

        void IOpenGLClientRendererSite.OnHandleRender()
        {
            m_drawingContext.Reset(this.Size, this.WindowScale);
            OnDraw(m_drawingContext);
            m_drawingContext.Flush();
        }

        private void Render()
        {
            if (m_glContext == null)
            {
                m_glContext = new GlContext(this.Handle, new DevicePixelFormat(24));
                OnDidCreateOpenGLContext();
            }
            m_glContext.MakeCurrent();
            ((IOpenGLClientRendererSite)this).OnHandleRender();
            m_glContext.SwapBuffers();
            if (!KeepOpenGLContextCurrent)
                GlContext.ClearCurrent();
        }

        private void DestroyGlContext()
        {
            if (m_glContext == null)
                return;
            m_glContext.MakeCurrent();
            OnWillDestroyOpenGLContext();
            m_glContext.Dispose();
            m_glContext = null;
        }

        protected override IntPtr WndProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
        {
            switch (message)
            {
                case WM_ERASEBKGND:
                    // GL covers the whole client area; erasing would only flicker.
                    return (IntPtr)1;

                case WM_PAINT:
                    Render();
                    Win32.ValidateRect(hWnd, IntPtr.Zero);
                    return IntPtr.Zero;

                case WM_DESTROY:
                    DestroyGlContext();
                    break;
            }
            return base.WndProc(hWnd, message, wParam, lParam);
        }

        protected override void OnDetachWindow()
        {
            DestroyGlContext();
            base.OnDetachWindow();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DestroyGlContext();
            base.Dispose(disposing);
        }

        private GlContext m_glContext;
        private OpenGLDrawingContext m_drawingContext;
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenGL;

namespace GuiKit.OpenGL
{
    /// <summary>
    /// A WGL rendering context on one window's device context. Making it current also points
    /// Gl at its entry points on this thread.
    /// </summary>
    internal sealed class GlContext : IDisposable
    {
        [ThreadStatic]
        private static GlContext s_current;

        /// <summary>
        /// The context current on this thread, if it was made current through this class.
        /// </summary>
        public static GlContext Current
        {
            get { return s_current; }
        }

        public GlContext(IntPtr hwnd, DevicePixelFormat format)
        {
            m_hwnd = hwnd;
            m_hdc = Win32.GetDC(hwnd);
            try
            {
                var pfd = new Win32.PIXELFORMATDESCRIPTOR
                {
                    nSize = (ushort)Marshal.SizeOf<Win32.PIXELFORMATDESCRIPTOR>(),
                    nVersion = 1,
                    dwFlags = Win32.PFD_DRAW_TO_WINDOW | Win32.PFD_SUPPORT_OPENGL | Win32.PFD_DOUBLEBUFFER,
                    cColorBits = (byte)format.ColorBits,
                    cDepthBits = (byte)format.DepthBits,
                };
                // A window's pixel format can be set only once, so one already set is kept.
                if (Win32.GetPixelFormat(m_hdc) == 0)
                {
                    int index = Win32.ChoosePixelFormat(m_hdc, ref pfd);
                    if (index == 0 || !Win32.SetPixelFormat(m_hdc, index, ref pfd))
                        throw new GLException(Marshal.GetLastWin32Error(), "No OpenGL pixel format for the window");
                }

                m_hglrc = Win32.wglCreateContext(m_hdc);
                if (m_hglrc == IntPtr.Zero)
                    throw new GLException(Marshal.GetLastWin32Error(), "wglCreateContext failed");

                if (!Win32.wglMakeCurrent(m_hdc, m_hglrc))
                    throw new GLException(Marshal.GetLastWin32Error(), "wglMakeCurrent failed");
                // Entry points can be resolved only while the context is current.
                m_bindings = new Bindings();
                s_current = this;
                Gl.CurrentBindings = m_bindings;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void MakeCurrent()
        {
            if (s_current == this && Win32.wglGetCurrentContext() == m_hglrc)
                return;
            if (!Win32.wglMakeCurrent(m_hdc, m_hglrc))
                throw new GLException(Marshal.GetLastWin32Error(), "wglMakeCurrent failed");
            s_current = this;
            Gl.CurrentBindings = m_bindings;
        }

        /// <summary>
        /// Leaves no context current on this thread.
        /// </summary>
        public static void ClearCurrent()
        {
            Win32.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
            s_current = null;
            Gl.CurrentBindings = null;
        }

        public void SwapBuffers()
        {
            Win32.SwapBuffers(m_hdc);
        }

        internal void Register(GlContextObject obj)
        {
            m_objects.Add(obj);
        }

        internal void Unregister(GlContextObject obj)
        {
            m_objects.Remove(obj);
        }

        /// <summary>
        /// Disposes the objects still registered (with this context current), then deletes the
        /// context and releases the device context.
        /// </summary>
        public void Dispose()
        {
            if (m_hglrc != IntPtr.Zero)
            {
                if (m_bindings != null)
                {
                    MakeCurrent();
                    foreach (var obj in m_objects.ToArray())
                        obj.Dispose();
                }
                m_objects.Clear();
                if (Win32.wglGetCurrentContext() == m_hglrc || s_current == this)
                    ClearCurrent();
                Win32.wglDeleteContext(m_hglrc);
                m_hglrc = IntPtr.Zero;
            }
            if (m_hdc != IntPtr.Zero)
            {
                Win32.ReleaseDC(m_hwnd, m_hdc);
                m_hdc = IntPtr.Zero;
            }
        }

        private IntPtr m_hwnd;
        private IntPtr m_hdc;
        private IntPtr m_hglrc;
        private Bindings m_bindings;
        private List<GlContextObject> m_objects = new List<GlContextObject>();
    }
}

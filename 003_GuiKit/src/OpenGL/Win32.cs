/*
 * Holds only stateless P/Invoke declarations into kernel32, opengl32, gdi32 and user32. Entry
 * points come either from GetProcAddress on a module handle returned by LoadLibrary, or from
 * wglGetProcAddress, which only answers while a context is current. A window's device context must
 * get its pixel format before wglCreateContext. The pixel format can be set only once, so
 * GetPixelFormat returning nonzero shows it is already set.
 */
using System;
using System.Runtime.InteropServices;

namespace OpenGL
{
    /// <summary>
    /// The Win32 and WGL calls the GL layer needs: module lookup for Bindings, and pixel format,
    /// context and buffer-swap calls for a window's device context.
    /// </summary>
    internal static class Win32
    {
        /// <summary>
        /// Marshals the name as UTF-16 for the W export and returns 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryW")]
        public static extern nint LoadLibrary(string fileName);

        /// <summary>
        /// kernel32 exports only an ANSI GetProcAddress, so ExactSpelling prevents a search for a W
        /// variant.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern nint GetProcAddress(nint module, string procName);

        /// <summary>
        /// Returns 0 for unknown names or when no context is current.
        /// </summary>
        [DllImport("opengl32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern nint wglGetProcAddress(string procName);

        /// <summary>
        /// After a zero result, Marshal.GetLastWin32Error gives the reason.
        /// </summary>
        [DllImport("opengl32.dll", SetLastError = true)]
        public static extern nint wglCreateContext(nint hdc);

        [DllImport("opengl32.dll")]
        public static extern bool wglDeleteContext(nint hglrc);

        /// <summary>
        /// Passing 0 for both handles releases the thread's current context.
        /// </summary>
        [DllImport("opengl32.dll", SetLastError = true)]
        public static extern bool wglMakeCurrent(nint hdc, nint hglrc);

        [DllImport("opengl32.dll")]
        public static extern nint wglGetCurrentContext();

        /// <summary>
        /// Returns a 1-based format index, or 0 when nothing matches.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int ChoosePixelFormat(nint hdc, ref PIXELFORMATDESCRIPTOR pfd);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern bool SetPixelFormat(nint hdc, int format, ref PIXELFORMATDESCRIPTOR pfd);

        [DllImport("gdi32.dll")]
        public static extern int GetPixelFormat(nint hdc);

        [DllImport("gdi32.dll")]
        public static extern bool SwapBuffers(nint hdc);

        [DllImport("user32.dll")]
        public static extern nint GetDC(nint hwnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(nint hwnd, nint hdc);

        [DllImport("user32.dll")]
        public static extern bool ValidateRect(nint hwnd, nint rect);

        /// <summary>
        /// These are OR-ed into dwFlags: a double-buffered OpenGL window format uses all three.
        /// </summary>
        public const uint PFD_DOUBLEBUFFER = 0x1;
        public const uint PFD_DRAW_TO_WINDOW = 0x4;
        public const uint PFD_SUPPORT_OPENGL = 0x20;

        /// <summary>
        /// Field order mirrors the native descriptor, so nSize must equal Marshal.SizeOf of this
        /// struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PIXELFORMATDESCRIPTOR
        {
            public ushort nSize;
            public ushort nVersion;
            public uint dwFlags;
            public byte iPixelType;
            public byte cColorBits;
            public byte cRedBits;
            public byte cRedShift;
            public byte cGreenBits;
            public byte cGreenShift;
            public byte cBlueBits;
            public byte cBlueShift;
            public byte cAlphaBits;
            public byte cAlphaShift;
            public byte cAccumBits;
            public byte cAccumRedBits;
            public byte cAccumGreenBits;
            public byte cAccumBlueBits;
            public byte cAccumAlphaBits;
            public byte cDepthBits;
            public byte cStencilBits;
            public byte cAuxBuffers;
            public byte iLayerType;
            public byte bReserved;
            public uint dwLayerMask;
            public uint dwVisibleMask;
            public uint dwDamageMask;
        }
    }
}

/*
 * Defines a pixel-format request with color and depth bit counts, and an exception carrying a GL
 * error code.
 */
using SkiaSharp;
using System;

namespace OpenGL
{
    public class DevicePixelFormat
    {
        public int ColorBits = 24;
        public int DepthBits = 32;
        public DevicePixelFormat(int colorBits)
        {
            ColorBits = colorBits;
        }
    }

    public class GLException : Exception
    {        
        public int GLError;

        public GLException(int code, string message) 
            : base(message)
        {
            this.GLError = code;
        }
    }
}

/*
 * Forwards each GL call to the Bindings object held for the calling thread, casting the typed enum
 * arguments to the raw integers the entry points take. The single-name helpers wrap the
 * array-based gen and delete calls. Generation passes a one-element array and returns its first
 * slot. Deletion passes the address of the by-value argument. The bindings field is thread-static,
 * so a context made current on one thread is invisible to other threads, where every call fails in
 * B.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OpenGL
{
    /// <summary>
    /// Static front for the GL entry points of the context current on this thread. Whoever makes
    /// a context current (GuiKit.OpenGL.GlContext) sets CurrentBindings; a call without one
    /// throws InvalidOperationException.
    /// </summary>
    public static class Gl
    {
        /// <summary>
        /// Each thread has its own slot, and it starts as null until that thread sets it.
        /// </summary>
        [ThreadStatic]
        private static Bindings s_bindings;

        /// <summary>
        /// The setter does no checks: assigning null detaches the thread, after which every call
        /// throws again.
        /// </summary>
        internal static Bindings CurrentBindings
        {
            get { return s_bindings; }
            set { s_bindings = value; }
        }

        /// <summary>
        /// Every public method reaches the native code through this getter. A missing context
        /// therefore surfaces as a clear InvalidOperationException rather than a null reference
        /// inside a call.
        /// </summary>
        private static Bindings B
        {
            get
            {
                var b = s_bindings;
                if (b == null)
                    throw new InvalidOperationException("No OpenGL context is current on this thread");
                return b;
            }
        }

        /// <summary>
        /// Raw GL enum values for the calls that take plain integers. Each is typed uint or int to
        /// match the parameter it is passed to: BLEND goes to Disable(uint), LINEAR to the int
        /// param of TexParameter, and ARRAY_BUFFER to BindBuffer(int).
        /// </summary>
        public const uint BLEND = 0x0BE2;
        public const uint DEPTH_TEST = 0x0B71;
        public const uint SCISSOR_TEST = 0x0C11;
        public const uint TEXTURE_MAG_FILTER = 0x2800;
        public const uint TEXTURE_MIN_FILTER = 0x2801;
        public const uint TEXTURE_WRAP_S = 0x2802;
        public const uint TEXTURE_WRAP_T = 0x2803;
        public const int NEAREST = 0x2600;
        public const int LINEAR = 0x2601;
        public const int CLAMP_TO_EDGE = 0x812F;
        public const uint UNPACK_ROW_LENGTH = 0x0CF2;
        public const int RGBA8 = 0x8058;
        public const int TEXTURE0 = 0x84C0;
        public const int LINK_STATUS = 0x8B82;
        public const int INFO_LOG_LENGTH = 0x8B84;
        public const int ARRAY_BUFFER = 0x8892;
        public const int STATIC_DRAW = 0x88E4;
        public const int FLOAT = 0x1406;
        public const int TRIANGLE_STRIP = 0x0005;

        public static string GetString(StringName name)
        {
            // A zero pointer from the driver becomes null instead of throwing. The text is copied
            // into a managed string, and the driver keeps its own memory.
            return Marshal.PtrToStringAnsi(B.glGetString((uint)name));
        }

        public static void Viewport(int x, int y, int width, int height)
        {
            B.glViewport(x, y, width, height);
        }

        public static void Disable(uint cap)
        {
            B.glDisable(cap);
        }

        public static void PixelStore(uint pname, int param)
        {
            B.glPixelStorei(pname, param);
        }

        public static uint GenTexture()
        {
            // With a count of 1 the driver fills only slot 0.
            var names = new uint[1];
            B.glGenTextures(1, names);
            return names[0];
        }

        public static unsafe void DeleteTexture(uint texture)
        {
            // The address of the value parameter lives on the stack and stays fixed for the
            // duration of the native call.
            B.glDeleteTextures(1, (nint)(&texture));
        }

        public static void ActiveTexture(int texture)
        {
            B.glActiveTexture(texture);
        }

        public static void BindTexture(TextureTarget target, uint texture)
        {
            B.glBindTexture((uint)target, texture);
        }

        public static void TexParameter(TextureTarget target, uint pname, int param)
        {
            B.glTexParameteri((uint)target, pname, param);
        }

        public static void TexImage2D(TextureTarget target, int level, int internalFormat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels)
        {
            // Passing IntPtr.Zero as pixels allocates the level without uploading data, and
            // TexSubImage2D can fill it later.
            B.glTexImage2D((uint)target, level, internalFormat, width, height, border, (int)format, (int)type, pixels);
        }

        public static void TexSubImage2D(TextureTarget target, int level, int xoffset, int yoffset, int width, int height, PixelFormat format, PixelType type, IntPtr pixels)
        {
            // With UNPACK_ROW_LENGTH set through PixelStore to 100, a 20-pixel-wide region is read
            // using a 100-pixel source stride. This lets a sub-rectangle be uploaded from a wider
            // bitmap.
            B.glTexSubImage2D((uint)target, level, xoffset, yoffset, width, height, (int)format, (int)type, pixels);
        }

        public static void GetTexLevelParameter(TextureTarget target, int level, GetTextureParameter pname, out int value)
        {
            B.glGetTexLevelParameteriv((uint)target, level, (int)pname, out value);
        }

        public static void GetTexImage(TextureTarget target, int level, PixelFormat format, PixelType type, IntPtr pixels)
        {
            // The buffer must hold the whole level. For example, a 64x32 Bgra/UnsignedByte level
            // needs 64*32*4 = 8192 bytes, and the size can be read first through
            // GetTexLevelParameter.
            B.glGetTexImage((uint)target, level, (int)format, (int)type, pixels);
        }

        public static uint CreateShader(ShaderType type)
        {
            return B.glCreateShader((uint)type);
        }

        public static void ShaderSource(uint shader, string[] sources)
        {
            // A lengths argument of 0 makes GL treat each string as null-terminated. A null array
            // fails on Length before reaching the driver.
            B.glShaderSource(shader, sources.Length, sources, 0);
        }

        public static void CompileShader(uint shader)
        {
            B.glCompileShader(shader);
        }

        public static void GetShader(uint shader, ShaderParameterName pname, out int value)
        {
            B.glGetShaderiv(shader, (int)pname, out value);
        }

        public static void GetShaderInfoLog(uint shader, int bufSize, out int length, StringBuilder infoLog)
        {
            // The StringBuilder needs room for bufSize characters, because the driver may write up
            // to that many. length receives the count written, excluding the terminator.
            B.glGetShaderInfoLog(shader, bufSize, out length, infoLog);
        }

        public static void DeleteShader(uint shader)
        {
            B.glDeleteShader(shader);
        }

        public static uint CreateProgram()
        {
            return B.glCreateProgram();
        }

        public static void AttachShader(uint program, uint shader)
        {
            B.glAttachShader(program, shader);
        }

        public static void DetachShader(uint program, uint shader)
        {
            B.glDetachShader(program, shader);
        }

        public static void BindAttribLocation(uint program, uint index, string name)
        {
            // Takes effect only at the next LinkProgram, so it must be called before linking.
            B.glBindAttribLocation(program, index, name);
        }

        public static void BindFragDataLocation(uint program, uint colorNumber, string name)
        {
            B.glBindFragDataLocation(program, colorNumber, name);
        }

        public static void LinkProgram(uint program)
        {
            B.glLinkProgram(program);
        }

        /// <summary>
        /// Unlike GetShader, pname here is a raw int, such as LINK_STATUS or INFO_LOG_LENGTH above.
        /// </summary>
        public static void GetProgram(uint program, int pname, out int value)
        {
            B.glGetProgramiv(program, pname, out value);
        }

        public static void GetProgramInfoLog(uint program, int bufSize, out int length, StringBuilder infoLog)
        {
            B.glGetProgramInfoLog(program, bufSize, out length, infoLog);
        }

        public static void UseProgram(uint program)
        {
            B.glUseProgram(program);
        }

        public static void DeleteProgram(uint program)
        {
            B.glDeleteProgram(program);
        }

        /// <summary>
        /// Returns -1 when the name is not an active uniform, and GL ignores Uniform1 calls made
        /// with -1.
        /// </summary>
        public static int GetUniformLocation(uint program, string name)
        {
            return B.glGetUniformLocation(program, name);
        }

        public static void Uniform1(int location, int value)
        {
            // Applies to the program currently in use, so UseProgram must come first. A sampler
            // set to 0 reads from the TEXTURE0 unit.
            B.glUniform1i(location, value);
        }

        public static uint GenBuffer()
        {
            var names = new uint[1];
            B.glGenBuffers(1, names);
            return names[0];
        }

        public static unsafe void DeleteBuffer(uint buffer)
        {
            B.glDeleteBuffers(1, (nint)(&buffer));
        }

        public static void BindBuffer(int target, uint buffer)
        {
            B.glBindBuffer(target, buffer);
        }

        public static void BufferData(int target, uint size, IntPtr data, int usage)
        {
            // size is in bytes: four 2D float vertices take 4*2*4 = 32 bytes. GL copies the data
            // during the call.
            B.glBufferData(target, size, data, usage);
        }

        public static uint GenVertexArray()
        {
            var names = new uint[1];
            B.glGenVertexArrays(1, names);
            return names[0];
        }

        public static unsafe void DeleteVertexArray(uint vertexArray)
        {
            B.glDeleteVertexArrays(1, (nint)(&vertexArray));
        }

        /// <summary>
        /// EnableVertexAttribArray and VertexAttribPointer record into the bound vertex array, so
        /// it must be bound before them.
        /// </summary>
        public static void BindVertexArray(uint vertexArray)
        {
            B.glBindVertexArray(vertexArray);
        }

        public static void EnableVertexAttribArray(uint index)
        {
            B.glEnableVertexAttribArray(index);
        }

        public static void VertexAttribPointer(uint index, int size, int type, bool normalized, int stride, IntPtr offset)
        {
            // offset is a byte offset into the bound ARRAY_BUFFER. For interleaved 2-float
            // positions and 2-float texture coordinates, stride is 16 and the coordinate offset is
            // 8.
            B.glVertexAttribPointer(index, size, type, normalized, stride, offset);
        }

        public static void DrawArrays(int mode, int first, int count)
        {
            // With TRIANGLE_STRIP, a count of 4 draws two triangles that cover a quad.
            B.glDrawArrays(mode, first, count);
        }
    }
}

/*
 * Resolves OpenGL entry points at run time and exposes each as a public delegate field on a
 * Bindings instance. Each field's type is a nested delegate that fixes the native signature, and
 * the field's name is the exact exported function name. The constructor reflects over the fields
 * and looks each name up first through wglGetProcAddress, then in a module loaded with
 * LoadLibrary. It stores a delegate built from the address, so callers invoke the fields directly.
 */
#pragma warning disable 1591, 0169

using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;


namespace OpenGL
{
    /// <summary>
    /// Every delegate field is null until the constructor fills it, so an instance is usable only
    /// after construction returns without throwing.
    /// </summary>
    public class Bindings
    {
        /// <summary>
        /// Returns one recorded error flag and clears it, and zero means no error, so callers loop
        /// until zero to drain all flags.
        /// </summary>
        public delegate int del_glGetError();
        public del_glGetError glGetError;

        /// <summary>
        /// Returns a pointer to a NUL-terminated string owned by the driver, which callers read
        /// with Marshal.PtrToStringAnsi and never free.
        /// </summary>
        public delegate nint del_glGetString(uint name);
        public del_glGetString glGetString;

        public delegate void del_glFlush();
        public del_glFlush glFlush;

        public delegate void del_glClearColor(float red, float green, float blue, float alpha);
        public del_glClearColor glClearColor;

        public delegate void del_glClear(uint mask);
        public del_glClear glClear;

        /// <summary>
        /// One delegate shape serves the three clear-buffer variants; value must point to values of
        /// the type the field's suffix names, kept pinned for the call.
        /// </summary>
        public delegate void del_glClearBuffer(uint buffer, int drawBuffer, nint value);
        public del_glClearBuffer glClearBufferuiv;
        public del_glClearBuffer glClearBufferiv;
        public del_glClearBuffer glClearBufferfv;

        public delegate void del_glViewport(int x, int y, int width, int height);
        public del_glViewport glViewport;

        public delegate void del_glEnable(uint cap);
        public del_glEnable glEnable;

        public delegate void del_glDisable(uint cap);
        public del_glEnable glDisable;

        public delegate void del_glBlendFunc(uint sfactor, uint dfactor);
        public del_glBlendFunc glBlendFunc;

        public delegate void del_glDepthFunc(uint func);
        public del_glDepthFunc glDepthFunc;

        public delegate void del_glDepthRange(double near, double far);
        public del_glDepthRange glDepthRange;

        public delegate void del_glPolygonMode(int face, int mode);
        public del_glPolygonMode glPolygonMode;

        public delegate void del_glCullFace(int mode);
        public del_glCullFace glCullFace;

        public delegate void del_glFrontFace(int mode);
        public del_glFrontFace glFrontFace;

        public delegate void del_glGetIntegerv(uint pname, out int params_notkeyword);
        public del_glGetIntegerv glGetIntegerv;

        public delegate void del_glPixelStorei(uint pname, int param);
        public del_glPixelStorei glPixelStorei;

        public delegate void del_glBindTexture(uint target, uint texture);
        public del_glBindTexture glBindTexture;

        public delegate void del_glTexParameteri(uint target, uint pname, int param);
        public del_glTexParameteri glTexParameteri;

        /// <summary>
        /// pixels may be zero to allocate storage without uploading, or point to pixel data laid
        /// out per format, type and the unpack alignment set through glPixelStorei.
        /// </summary>
        public delegate void del_glTexImage2D(uint target, int level, int internalformat, nint width, nint height, int border, int format, int type, nint pixels);
        public del_glTexImage2D glTexImage2D;

        public delegate void del_glTexSubImage2D(uint target, int level, int xoffset, int yoffset, nint width, nint height, int format, int type, nint pixels);
        public del_glTexSubImage2D glTexSubImage2D;

        /// <summary>
        /// pixels must point to a buffer large enough for the result; for example 4 × 3 RGBA
        /// unsigned-byte pixels need 48 bytes before pack-alignment padding.
        /// </summary>
        public delegate void del_glReadPixels(int x, int y, int width, int height, int format, int type, nint pixels);
        public del_glReadPixels glReadPixels;

        public delegate void del_glGetTexImage(uint target, int level, int format, int type, nint pixels);
        public del_glGetTexImage glGetTexImage;

        public delegate void del_glGetTexLevelParameteriv(uint target, int level, int pname, out int val);
        public del_glGetTexLevelParameteriv glGetTexLevelParameteriv;

        public delegate uint del_glCreateShader(uint type);
        public del_glCreateShader glCreateShader;

        /// <summary>
        /// srcs is marshalled as an array of native strings; passing zero for lengths makes GL
        /// treat each as NUL-terminated, and count must equal srcs.Length.
        /// </summary>
        public delegate void del_glShaderSource(uint shader, int count, string[] srcs, nint lengths);
        public del_glShaderSource glShaderSource;

        /// <summary>
        /// The StringBuilder's capacity should be at least bufSize, since the native side writes up
        /// to bufSize characters including the terminator.
        /// </summary>
        public delegate void del_glGetShaderInfoLog(uint shader, int bufSize, out int length, StringBuilder infoLog);
        public del_glGetShaderInfoLog glGetShaderInfoLog;

        public delegate void del_glGetProgramInfoLog(uint shader, int bufSize, out int length, StringBuilder infoLog);
        public del_glGetProgramInfoLog glGetProgramInfoLog;

        public delegate void del_glDeleteShader(uint shader);
        public del_glDeleteShader glDeleteShader;

        public delegate void del_glGetShaderiv(uint shader, int pname, out int valOut);
        public del_glGetShaderiv glGetShaderiv;

        public delegate void del_glGetProgramiv(uint program, int pname, out int valOut);
        public del_glGetProgramiv glGetProgramiv;

        public delegate void del_glCompileShader(uint shader);
        public del_glCompileShader glCompileShader;

        /// <summary>
        /// Returns -1 when the name is not an active uniform, and the glUniform setters silently
        /// ignore location -1.
        /// </summary>
        public delegate int del_glGetUniformLocation(uint program, string name);
        public del_glGetUniformLocation glGetUniformLocation;

        public delegate int del_glGetAttribLocation(uint program, string name);
        public del_glGetAttribLocation glGetAttribLocation;

        public delegate void del_glBindAttribLocation(uint program, uint index, string name);
        public del_glBindAttribLocation glBindAttribLocation;

        public delegate uint del_glCreateProgram();
        public del_glCreateProgram glCreateProgram;

        public delegate void del_glAttachShader(uint program, uint shader);
        public del_glAttachShader glAttachShader;

        public delegate void del_glBindFragDataLocation(uint program, uint colorNumber, string name);
        public del_glBindFragDataLocation glBindFragDataLocation;

        public delegate void del_glLinkProgram(uint program);
        public del_glLinkProgram glLinkProgram;

        /// <summary>
        /// value points to count consecutive 4×4 float matrices, so count 2 reads 32 floats.
        /// </summary>
        public delegate void del_glUniformMatrix4fv(int location, int count, bool transpose, nint value);
        public del_glUniformMatrix4fv glUniformMatrix4fv;

        public delegate void del_glUniform1i(int location, int x);
        public del_glUniform1i glUniform1i;

        public delegate void del_glUniform1f(int location, float x);
        public del_glUniform1f glUniform1f;

        public delegate void del_glUniform3fv(int location, int count, nint value);
        public del_glUniform3fv glUniform3fv;

        public delegate void del_glUniform3f(int location, float x, float y, float p);
        public del_glUniform3f glUniform3f;

        public delegate void del_glUniform4f(int location, float x, float y, float p, float q);
        public del_glUniform4f glUniform4f;

        public delegate void del_glUseProgram(uint program);
        public del_glUseProgram glUseProgram;

        public delegate void del_glDrawArrays(int mode, int first, int count);
        public del_glDrawArrays glDrawArrays;

        public delegate void del_glEnableVertexAttribArray(uint index);
        public del_glEnableVertexAttribArray glEnableVertexAttribArray;

        public delegate void del_glDisableVertexAttribArray(uint index);
        public del_glDisableVertexAttribArray glDisableVertexAttribArray;

        /// <summary>
        /// While a buffer is bound to the array target, ptr is a byte offset into that buffer, not
        /// a client address.
        /// </summary>
        public delegate void del_glVertexAttribPointer(uint indx, int size, int type, bool normalized, int stride, nint ptr);
        public del_glVertexAttribPointer glVertexAttribPointer;

        public delegate void del_glDetachShader(uint program, uint shader);
        public del_glDetachShader glDetachShader;

        public delegate void del_glValidateProgram(uint program);
        public del_glValidateProgram glValidateProgram;

        public delegate void del_glDeleteProgram(uint program);
        public del_glDeleteProgram glDeleteProgram;

        /// <summary>
        /// GL writes count new names into buffers, so the array needs at least count elements; the
        /// delete calls instead take a raw pointer that must stay pinned.
        /// </summary>
        public delegate void del_glGenBuffers(int count, uint[] buffers);
        public del_glGenBuffers glGenBuffers;

        public delegate void del_glDeleteBuffers(int count, nint buffers);
        public del_glDeleteBuffers glDeleteBuffers;

        public delegate void del_glBindBuffer(int count, uint buffer);
        public del_glBindBuffer glBindBuffer;

        public delegate void del_glBufferData(int target, uint size, nint data, int usage);
        public del_glBufferData glBufferData;

        public delegate void del_glBufferSubData(int target, nint offset, uint size, nint data);
        public del_glBufferSubData glBufferSubData;

        public delegate void del_glGenTextures(int count, uint[] Textures);
        public del_glGenTextures glGenTextures;

        public delegate void del_glDeleteTextures(int count, nint Textures);
        public del_glDeleteTextures glDeleteTextures;

        public delegate void del_glGenVertexArrays(int count, uint[] VertexArrays);
        public del_glGenVertexArrays glGenVertexArrays;

        public delegate void del_glDeleteVertexArrays(int count, nint VertexArrays);
        public del_glDeleteVertexArrays glDeleteVertexArrays;

        public delegate void del_glBindVertexArray(uint VertexArray);
        public del_glBindVertexArray glBindVertexArray;

        public delegate void del_glActiveTexture(int texture);
        public del_glActiveTexture glActiveTexture;

        public delegate void del_glGenFramebuffers(int count, uint[] Framebuffers);
        public del_glGenFramebuffers glGenFramebuffers;

        public delegate void del_glDeleteFramebuffers(int count, nint Framebuffers);
        public del_glDeleteFramebuffers glDeleteFramebuffers;

        public delegate void del_glBindFramebuffer(int target, uint VertexArray);
        public del_glBindFramebuffer glBindFramebuffer;

        public delegate void del_glFramebufferTexture2D(int target, int attachment, int textarget, uint texture, int level);
        public del_glFramebufferTexture2D glFramebufferTexture2D;

        public delegate int del_glCheckFramebufferStatus(int target);
        public del_glCheckFramebufferStatus glCheckFramebufferStatus;

        public delegate int del_glGenRenderbuffers(int count, uint[] buffers);
        public del_glGenRenderbuffers glGenRenderbuffers;

        public delegate void del_glDeleteRenderbuffers(int n, nint renderbuffers);
        public del_glDeleteRenderbuffers glDeleteRenderbuffers;

        public delegate int del_glBindRenderbuffer(int target, uint renderbuffer);
        public del_glBindRenderbuffer glBindRenderbuffer;

        public delegate void del_glRenderbufferStorage(int target, int internalformat, int width, int height);
        public del_glRenderbufferStorage glRenderbufferStorage;

        public delegate void del_glFramebufferRenderbuffer(int target, int attachment, int renderbuffertarget, uint renderbuffer);
        public del_glFramebufferRenderbuffer glFramebufferRenderbuffer;

        public delegate void del_glDrawBuffers(int n, nint bufs);
        public del_glDrawBuffers glDrawBuffers;


        /// <summary>
        /// Binding is eager, so a name that cannot be resolved fails the constructor rather than a
        /// later call.
        /// </summary>
        public Bindings()
        {
            impl_Bindings();
        }


        void impl_Bindings()
        {
            // The module name comes from ResourceStrings.kz, and the handle serves as the fallback
            // for names that wglGetProcAddress does not resolve.
            nint lib = Win32.LoadLibrary(ResourceStrings.kz(65671608));

            // GetFields returns public fields and the IsLiteral filter drops const ones; nested
            // delegate types are not fields, so any added public field is looked up as a GL
            // function by its name.
            foreach (var field in typeof(Bindings).GetFields().Where(x => !x.IsLiteral))
            {
                // wglGetProcAddress resolves against the rendering context current on the calling
                // thread, so construction should follow making a context current.
                nint funcAddress = Win32.wglGetProcAddress(field.Name);
                // Besides zero, the values 1, 2, 3 and -1 count as failure, since some drivers
                // return them for unknown names; any of them sends the lookup to the module's
                // export table.
                if (funcAddress == System.IntPtr.Zero || funcAddress == 1 || funcAddress == 2 || funcAddress == 3 || funcAddress == -1)
                {
                    // Functions the module exports directly are found here when wglGetProcAddress
                    // does not return them.
                    funcAddress = Win32.GetProcAddress(lib, field.Name);
                    if (funcAddress == System.IntPtr.Zero)
                    {
                        // The message format comes from ResourceStrings.kz with the field name as
                        // its argument; fields bound earlier in the loop stay assigned.
                        throw new InvalidOperationException(string.Format(ResourceStrings.kz(65671563), field.Name));
                    }
                }

                // The address is wrapped in the field's own delegate type with the platform
                // default calling convention, so each delegate's parameter list must match the
                // native signature exactly.
                field.SetValue(this, Marshal.GetDelegateForFunctionPointer(funcAddress, field.FieldType));
            }
        }

    }
}

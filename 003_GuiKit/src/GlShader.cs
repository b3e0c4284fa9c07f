/*
 * Compiles one shader in the current OpenGL context and owns its handle until disposal. The
 * constructor rewrites the source when the platform id is MacOSX, compiles it, and prints any
 * nonempty info log. On a failed compile it deletes the shader and throws with that log, so a
 * successfully constructed instance holds a handle whose compile status was nonzero.
 */
using System;
using System.Text;
using OpenGL;

internal sealed class GlShader : GuiKit.OpenGL.GlContextObject
{
    private ShaderType m_type;
    private string m_code;
    private uint m_handle;

    public GlShader(ShaderType type, string code)
    {
        string version = Gl.GetString(StringName.ShadingLanguageVersion);

        if (System.Environment.OSVersion.Platform == PlatformID.MacOSX)
            code = string.Format("#version 120\n{0}", code.Replace("#version 150", string.Empty));

        m_type = type;
        m_code = code;

        // Create the shader.

        m_handle = Gl.CreateShader(type);
        Gl.ShaderSource(m_handle, new string[] { m_code });
        Gl.CompileShader(m_handle);

        int length;
        Gl.GetShader(m_handle, ShaderParameterName.InfoLogLength, out length);
        string infoLog = "";
        if (length > 0)
        {
            StringBuilder info = new StringBuilder(length + 10);
            int actualLength;
            Gl.GetShaderInfoLog(m_handle, length + 10, out actualLength, info);
            infoLog = info.ToString();
            if (!string.IsNullOrEmpty(infoLog))
                Console.WriteLine("GL warning during shader creation: {0}", infoLog);
        }

        // Check the status code for success.

        int ret;
        Gl.GetShader(m_handle, ShaderParameterName.CompileStatus, out ret);
        if (ret == 0)
        {
            Gl.DeleteShader(m_handle);
            m_handle = 0;
            throw new InvalidOperationException(string.Format("OpenGL shader compilation failed: {0}", infoLog));
        }
    }

    public override void Dispose()
    {
        // A zero handle means it was already deleted, so repeated Dispose calls only reach the
        // base class.
        if (m_handle != 0)
        {
            Gl.DeleteShader(m_handle);
            m_handle = 0;
        }
        base.Dispose();
    }

    public uint GetShaderId()
    {
        return m_handle;
    }
}

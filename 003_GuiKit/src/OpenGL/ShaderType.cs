/*
 * Shader stages accepted by Gl.CreateShader, uint-backed to match its cast.
 */
namespace OpenGL
{
    public enum ShaderType : uint
    {
        FragmentShader = 0x8B30,
        VertexShader = 0x8B31,
        GeometryShader = 0x8DD9,
    }
}

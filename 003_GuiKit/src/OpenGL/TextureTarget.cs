/*
 * Texture targets for the Gl texture calls, uint-backed for the casts.
 */
namespace OpenGL
{
    public enum TextureTarget : uint
    {
        Texture2d = 0x0DE1,
    }
}

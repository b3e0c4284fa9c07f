namespace OpenGL
{
    /// <summary>
    /// Level parameters read by Gl.GetTexLevelParameter.
    /// </summary>
    public enum GetTextureParameter
    {
        TextureWidth = 0x1000,
        TextureHeight = 0x1001,
        TextureInternalFormat = 0x1003,
    }
}

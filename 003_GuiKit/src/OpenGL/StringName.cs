namespace OpenGL
{
    /// <summary>
    /// Names accepted by Gl.GetString.
    /// </summary>
    public enum StringName : uint
    {
        Vendor = 0x1F00,
        Renderer = 0x1F01,
        Version = 0x1F02,
        Extensions = 0x1F03,
        ShadingLanguageVersion = 0x8B8C,
    }
}

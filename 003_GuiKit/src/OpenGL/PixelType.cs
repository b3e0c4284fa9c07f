/*
 * Component data types paired with PixelFormat for texture pixel transfers.
 */
namespace OpenGL
{
    public enum PixelType
    {
        UnsignedByte = 0x1401,
        Float = 0x1406,
    }
}

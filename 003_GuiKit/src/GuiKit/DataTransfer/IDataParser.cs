namespace GuiKit.DataTransfer
{
    /// <summary>
    /// Turns the raw bytes of a clipboard format into an object.
    /// </summary>
    public interface IDataParser
    {
        object Parse (byte[] data, string format);
    }
}

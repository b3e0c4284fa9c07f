namespace GuiKit.DataTransfer
{
    /// <summary>
    /// Turns an object into the raw bytes of a clipboard format.
    /// </summary>
    public interface IDataFormatter
    {
        byte[] Format (object data, string format);
    }
}

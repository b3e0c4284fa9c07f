using System;

namespace GuiKit.DataTransfer
{
    /// <summary>
    /// A set of data formats, from the clipboard, a drag or built in memory.
    /// </summary>
    public interface IDataBundle
    {
        bool QueryFormat (string format);

        /// <summary>
        /// The data stored under the format name, as an object of the type asked for.
        /// </summary>
        object GetData (Type type, string format);
    }
}

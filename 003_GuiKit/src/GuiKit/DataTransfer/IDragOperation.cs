namespace GuiKit.DataTransfer
{
    /// <summary>
    /// A drag in progress over a drop target.
    /// </summary>
    public interface IDragOperation
    {
        /// <summary>
        /// The pointer position in the coordinates of the host receiving the drag.
        /// </summary>
        Vector Point { get; }

        IDataBundle DataBundle { get; }
    }
}

namespace GuiKit.DataTransfer
{
    /// <summary>
    /// Receives drags over a drop target. Enter and Over return the action the drop would take,
    /// None to refuse it.
    /// </summary>
    public interface IDropHandler
    {
        DragAction OnDragEnter (IDragOperation op);

        DragAction OnDragOver (IDragOperation op);

        void OnDragLeave ();

        bool OnDrop (IDragOperation op);
    }
}

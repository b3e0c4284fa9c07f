namespace GuiKit.Forms {
    /// <summary>
    /// A single-selection list box.
    /// </summary>
    public class ListBox<T> : ListBoxBase<T> {
        public ListBox() : base(false) {
        }
    }
}

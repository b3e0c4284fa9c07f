namespace GuiKit.Composited {
	public partial class View {
	}
}

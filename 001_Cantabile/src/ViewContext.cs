/// <summary>
/// Holds references for a view: a session selection, a binding source, a list of rack documents
/// that starts empty, parameter settings, an owning playlist item, and a weak window reference that
/// does not keep the window alive.
/// </summary>
public sealed class ViewContext
{
	public IndexSelection Session;

	public IBindingSource Document;

	public System.Collections.Generic.List<RackDocument> Items = new System.Collections.Generic.List<RackDocument>();

	public ParameterBinding Settings;

	public PlaylistItem Owner;

	public System.WeakReference<GuiKit.Window> WindowRef;
}

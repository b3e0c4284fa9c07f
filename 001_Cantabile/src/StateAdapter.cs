/// <summary>
/// Uses one plugin host as both binding target and data source, named by its stored name; the
/// constructor then calls Shutdown.
/// </summary>
internal sealed class StateAdapter : ControllerBindingSource
{
	PluginHost _host;

	public StateAdapter(PluginHost host)
	{
		_host = host;
		Shutdown();
	}

	protected override PluginHost GetTarget()
	{
		return _host;
	}

	protected override IBindingSource GetDataSource()
	{
		return _host;
	}

	protected override string GetDisplayName()
	{
		return ((IBindingSource)_host).GetStoredName();
	}
}

/// <summary>
/// Gives the binding bridge a RackHost2 as both its source and its descriptor, and detaches at
/// construction. The host's stored name is used as the display name.
/// </summary>
sealed class ItemEditorAdapter : DeviceBindingBridge
{
	RackHost2 _host;

	public ItemEditorAdapter(RackHost2 host)
	{
		_host = host;
		Detach();
	}

	protected override RackHost2 GetSource()
	{
		return _host;
	}

	protected override IBindingSource GetDescriptor()
	{
		return _host;
	}

	protected override string GetDisplayName()
	{
		return GetDescriptor().GetStoredName();
	}
}

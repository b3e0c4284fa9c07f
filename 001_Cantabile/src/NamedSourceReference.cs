/*
 * A binding source that refers to one named output port of a routable object. Its stored name
 * joins the owner's kind, the owner's name and the port name, and its display name comes from the
 * owner's output title. It finds its input port by looking up the port's label and then the hook
 * with that label. It offers sixteen per-channel target points, and it can bind as a target only
 * when the app edition includes RoutingBindings.
 */
using System.Collections.Generic;

internal sealed partial class NamedSourceReference : IBindingSource, IHasInputPort, BindingSource
{
	private RoutableObject _owner;
	private string _portName;

	public NamedSourceReference(RoutableObject owner, string portName)
	{
		_owner = owner;
		_portName = portName;
	}

	string IBindingSource.GetStoredName()
	{
		return string.Format(StringTable2.GetString(-1952061274), _owner.GetKind().ToString(), _owner.ReadName(), _portName);
	}

	string IBindingSource.GetBindingDisplayName()
	{
		return GetBindingDisplayName();
	}

	IEnumerable<string> IBindingSource.GetBindingAliases()
	{
		yield break;
	}

	bool IBindingSource.__n7b1c92a38126d36a3ff79155()
	{
		return false;
	}

	bool IBindingSource.CanBindAsTarget()
	{
		return AppInfo.HasEdition(FeatureFlag.RoutingBindings);
	}

	int IBindingSource.GetIndexLevelCount()
	{
		return 0;
	}

	BindingSource IBindingSource.ResolveBindingPoints(int[] path)
	{
		return this;
	}

	IBindingSource BindingSource.GetResolvedFrom()
	{
		return this;
	}

	public string GetBindingDisplayName()
	{
		return _owner.FormatOutputTitle(_portName);
	}

	public string GetPickerDescription(bool verbose)
	{
		return Localizer.Localize(StringTable2.GetString(-1952061259));
	}

	public IEnumerable<BindingPoint> ListBindingPoints(bool includeSources, bool includeTargets)
	{
		// This source offers target points only, so a request for sources alone yields nothing.
		if (!includeTargets)
			yield break;

		for (int channel = 0; channel < 16; channel++)
		{
			yield return new BindingPoint(channel, string.Format(StringTable2.GetString(-1952061237), channel + 1), string.Format(StringTable2.GetString(-1952061185), channel + 1), Cantabile.BindingPointKind.Midi, Cantabile.BindingPointParameterKind.None);
		}
	}

	public IEnumerable<string> EnumerateNames()
	{
		yield break;
	}

	public IHandleProvider GetInputPort()
	{
		string label = _owner.GetOutputLabel(_portName);
		// A port with no label returns null, and no hook lookup is made.
		if (label == null)
			return null;
		return _owner.FindHook(label);
	}
}

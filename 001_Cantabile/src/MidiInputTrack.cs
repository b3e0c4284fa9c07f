/*
 * Routes one MIDI input track. Attach puts a channel link on the bus output of each of the track's
 * devices. It gathers those links and the main set into a new device hook host, which becomes the
 * parent of the MIDI filter. It then wires router to target to input bindings to filter, and
 * places every node in the plugin chain. Detach undoes this and disposes the links. The track is
 * also a binding source that offers an all-channels point and sixteen per-channel points.
 */
using System.Collections.Generic;
using System.Linq;

public sealed partial class MidiInputTrack : MidiDeviceBase, IBindingSource, IChainHolder, BindingSource
{
	private ChildCollectionHost _inputBindings;
	private ConnectionNode _router;
	private NativeHookHost _deviceHooks;
	/// <summary>
	/// One bit per channel; 0xFFFF passes all 16 channels.
	/// </summary>
	[Configurable("channelMask")]
	private ushort _channelMask = 0xFFFF;
	private NativeHookHost _mainSet = new NativeHookHost(true);
	private ProcessorSlot _target = new ProcessorSlot();

	public MidiInputTrack()
	{
		_inputBindings = new ChildCollectionHost();
		_router = new ConnectionNode();
		_mainSet.SetEnabled(false);
	}

	public ChildCollectionHost GetInputBindings()
	{
		return _inputBindings;
	}

	public ConnectionNode GetRouter()
	{
		return _router;
	}

	public NativeHookHost GetMainSet()
	{
		return _mainSet;
	}

	public override ushort GetChannelMask()
	{
		return _channelMask;
	}

	public override void SetChannelMask(ushort mask)
	{
		_channelMask = mask;
	}

	public override ProcessorSlot GetTarget()
	{
		return _target;
	}

	public override bool IsAvailable()
	{
		if (_router == null)
			return false;
		return _router.IsActive();
	}

	internal void Attach(MetronomeSettings settings, PluginChain chain)
	{
		_router.SetLabel(Name);
		_mainSet.SetLabel(Name);
		_target.SetLabel(Name);
		// A fresh hook host is made on each Attach, and Detach tests this field to know whether
		// anything is attached.
		_deviceHooks = new NativeHookHost(false);
		_deviceHooks.SetLabel(Name);

		foreach (string deviceName in GetMidiDevices())
		{
			ConnectionNode deviceRouter = settings.GetOrCreateBusOutput(deviceName);
			ChannelLink link = new ChannelLink();
			// Without the MidiChannelFiltering edition, every device link passes all 16 channels,
			// whatever the track's mask.
			link.SetSourceChannelMask((uint)(AppInfo.HasEdition(FeatureFlag.MidiChannelFiltering) ? _channelMask : 0xFFFF));
			deviceRouter.GetItems().Add(link);
			// Each link sits both in the device's bus output and in _deviceHooks, so Detach can
			// find it and remove it from its owner.
			_deviceHooks.GetHooks().Add(link);
		}

		// The main set is added after the device links and gets the track's own mask.
		_deviceHooks.GetHooks().Add(_mainSet);
		_mainSet.SetMask(_channelMask);
		GetMidiFilter().SetParent(_deviceHooks);
		_inputBindings.SetAttached(GetMidiFilter());
		_target.SetLinked(_inputBindings);
		_router.SetTarget(_target);
		_target.SetLabel2(Name);

		// The containers are set only after all the wiring is in place.
		_router.SetContainer(chain);
		_target.SetContainer(chain);
		_inputBindings.SetContainer(chain);
		GetMidiFilter().SetContainer(chain);
		_deviceHooks.SetContainer(chain);
		_mainSet.SetContainer(chain);
	}

	internal void Detach()
	{
		// A Detach with no prior Attach, or a second Detach, returns here.
		if (_deviceHooks == null)
			return;

		// Containers are cleared in exactly the reverse order that Attach set them, before the
		// links are removed and the wiring is undone.
		_mainSet.SetContainer(null);
		_deviceHooks.SetContainer(null);
		GetMidiFilter().SetContainer(null);
		_inputBindings.SetContainer(null);
		_target.SetContainer(null);
		_router.SetContainer(null);

		// Only _mainSet is filtered out, and every other hook is treated as a ChannelLink.
		foreach (ChannelLink link in _deviceHooks.GetHooks().Where(hook => !ReferenceEquals(hook, _mainSet)))
		{
			link.GetOwner().GetItems().Remove(link);
			link.Dispose();
		}

		_inputBindings.SetAttached(null);
		_target.SetLinked(null);
		_router.SetTarget(null);
		GetMidiFilter().SetParent(null);

		// Nulling the field makes a later Detach a no-op and lets Attach rebuild the host.
		_deviceHooks.Dispose();
		_deviceHooks = null;
	}

	IBindingSource BindingSource.GetResolvedFrom()
	{
		return this;
	}

	public string GetBindingDisplayName()
	{
		return Name;
	}

	public string GetPickerDescription(bool verbose)
	{
		return Localizer.Localize(StringTable2.GetString(-1952061259));
	}

	public IEnumerable<BindingPoint> ListBindingPoints(bool includeSources, bool includeTargets)
	{
		// The track offers source points only, so a request for targets alone yields nothing.
		if (!includeSources)
			yield break;

		// Index -1 comes before the per-channel points 0-15, whose labels show channels 1-16.
		yield return new BindingPoint(-1, StringTable2.GetString(-1952061219), Localizer.Localize(StringTable2.GetString(-1952061226)), Cantabile.BindingPointKind.Midi, Cantabile.BindingPointParameterKind.None);

		for (int channel = 0; channel < 16; channel++)
		{
			yield return new BindingPoint(channel, string.Format(StringTable2.GetString(-1952061237), channel + 1), string.Format(StringTable2.GetString(-1952061185), channel + 1), Cantabile.BindingPointKind.Midi, Cantabile.BindingPointParameterKind.None);
		}
	}

	public ChildCollectionHost GetChildHost()
	{
		return _inputBindings;
	}

	string IBindingSource.GetStoredName()
	{
		return StringTable2.GetString(-1952087892) + Name;
	}

	string IBindingSource.GetBindingDisplayName()
	{
		return GetBindingDisplayName();
	}

	IEnumerable<string> IBindingSource.GetBindingAliases()
	{
		return GetAliasList();
	}

	bool IBindingSource.__n7b1c92a38126d36a3ff79155()
	{
		return true;
	}

	bool IBindingSource.CanBindAsTarget()
	{
		// The track can be bound as a source but never as a target.
		return false;
	}

	int IBindingSource.GetIndexLevelCount()
	{
		return 0;
	}

	BindingSource IBindingSource.ResolveBindingPoints(int[] path)
	{
		// With no index levels, any path resolves to the track itself.
		return this;
	}
}

/*
 * Exposes master input and output gain plus the gain of each enabled audio port as bindable points
 * that can be read and set. Ids 0 and 1 are the two master points, and each port gets an id from
 * 1000 up, assigned the first time its path is built and kept in two maps that translate in both
 * directions. The constructor subscribes to engine start, stop and master gain events. Channel
 * change handlers are attached while the engine runs, and every change is pushed through the
 * shared SubscriptionTable under the matching id. Path resolution converts between those ids and
 * stored path strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;

/// <summary>
/// Provides binding points of the master gain levels and of the current faders.
/// </summary>
internal sealed partial class SurfaceBinding : IBindingSource, IBindingTarget, BindingSource, IBindingRangeProvider, IPathResolver
{
	private HostController _hostController;
	public Dictionary<int, string> PathsById = new Dictionary<int, string>();
	public Dictionary<string, int> IdsByPath = new Dictionary<string, int>();
	private SubscriptionTable _feedbackQueue = new SubscriptionTable();

	/// <summary>
	/// If the engine is already running, channel handlers are attached at once rather than waiting
	/// for the started event.
	/// </summary>
	public SurfaceBinding(HostController hostController)
	{
		_hostController = hostController;
		_hostController.GetAudioEngine().AddStartedHandler(OnChannelsLoaded);
		_hostController.GetAudioEngine().AddStoppingHandler(OnChannelsUnloading);
		_hostController.GetAudioEngine().AddMasterInputGainHandler(OnMasterInputGainChanged);
		_hostController.GetAudioEngine().AddMasterOutputGainHandler(OnMasterOutputGainChanged);
		if (_hostController.GetAudioEngine().IsRunning())
			OnChannelsLoaded();
	}

	private void OnChannelsLoaded()
	{
		foreach (MixerChannelBase channel in _hostController.GetAudioEngine().EnumerateAudioPorts())
		{
			channel.AddChangeHandler(OnChannelChanged);
		}
	}

	/// <summary>
	/// Removes the same handler that OnChannelsLoaded added, walking the engine's current ports.
	/// </summary>
	private void OnChannelsUnloading()
	{
		foreach (MixerChannelBase channel in _hostController.GetAudioEngine().EnumerateAudioPorts())
		{
			channel.RemoveChangeHandler(OnChannelChanged);
		}
	}

	private void OnChannelChanged(MixerChannelBase channel)
	{
		int id = GetItemId(channel);
		if (id != -1)
			_feedbackQueue.Notify(id);
	}

	string IBindingSource.GetStoredName()
	{
		return StringTable2.Get(-1952061641);
	}

	string IBindingSource.GetBindingDisplayName() => Caption;

	IEnumerable<string> IBindingSource.GetBindingAliases()
	{
		yield break;
	}

	/// <summary>
	/// Reports whether the application edition includes FeatureFlag.GainBindings.
	/// </summary>
	bool IBindingSource.__n7b1c92a38126d36a3ff79155()
	{
		return AppInfo.HasEdition(FeatureFlag.GainBindings);
	}

	bool IBindingSource.CanBindAsTarget()
	{
		return true;
	}

	int IBindingSource.GetIndexLevelCount()
	{
		return 0;
	}

	BindingSource IBindingSource.ResolveBindingPoints(int[] indices)
	{
		return this;
	}

	IBindingSource BindingSource.GetResolvedFrom()
	{
		return this;
	}

	string BindingSource.GetBindingDisplayName() => Caption;

	public string Caption => Localizer.Localize(StringTable2.Get(-1952061479));

	public string GetPickerDescription(bool compact)
	{
		return Localizer.Localize(StringTable2.Get(-1952061499));
	}

	/// <summary>
	/// The two master points always come first with fixed ids 0 and 1; calling GetItemId for each
	/// enabled port also registers its id if the port is new.
	/// </summary>
	public IEnumerable<BindingPoint> ListBindingPoints(bool add_listener, bool add_notifier)
	{
		yield return new BindingPoint(0, InterfaceText.BindingList_GainLevel_MasterOutputGain, Localizer.Localize(InterfaceText.BindingList_GainLevel_MasterOutputGain), BindingPointKind.GainLevel, BindingPointParameterKind.None);
		yield return new BindingPoint(1, InterfaceText.BindingList_GainLevel_MasterInputGain, Localizer.Localize(InterfaceText.BindingList_GainLevel_MasterInputGain), BindingPointKind.GainLevel, BindingPointParameterKind.None);

		foreach (var ii in _hostController.GetAudioEngine().AudioInputPorts.Where(x => x.Enabled))
		{
			yield return new BindingPoint(GetItemId(ii), string.Format(InterfaceText.BindingList_GainLevel_AudioEngine, ii.Name), string.Format(InterfaceText.BindingList_GainLevel_AudioEngine, ii.Name), BindingPointKind.GainLevel, BindingPointParameterKind.None);
		}

		foreach (var i in _hostController.GetAudioEngine().AudioOutputPorts.Where(x => x.Enabled))
		{
			yield return new BindingPoint(GetItemId(i), string.Format(InterfaceText.BindingList_GainLevel_EffectPlugin, i.Name), string.Format(InterfaceText.BindingList_GainLevel_EffectPlugin, i.Name), BindingPointKind.GainLevel, BindingPointParameterKind.None);
		}
	}

	public IEnumerable<string> EnumerateNames()
	{
		yield break;
	}

	SubscriptionTable IBindingRangeProvider.Notifier() => FeedbackQueue;

	public SubscriptionTable FeedbackQueue => _feedbackQueue;

	/// <summary>
	/// Any id other than the two master cases is looked up as a channel; an unknown id or a channel
	/// that is missing or disabled is ignored.
	/// </summary>
	public void SetBindingValue(int itemId, float value, uint flags, int source)
	{
		switch ((GainItem)itemId)
		{
			case GainItem.MasterOutput:
				_hostController.GetAudioEngine().MasterOutputGain = value;
				return;

			case GainItem.MasterInput:
				_hostController.GetAudioEngine().MasterInputGain = value;
				return;

			default:
				MixerChannelBase channel = FindChannel(itemId);
				if (channel != null)
					channel.SetGain(value);
				return;
		}
	}

	/// <summary>
	/// The path is built from the port's direction and name. This is the only place in this class
	/// that writes the two maps, and it writes them together, so Count+1000 gives 1000 to the first
	/// path, 1001 to the second, and so on. An id is never reused for another path.
	/// </summary>
	private int GetItemId(MixerChannelBase channel)
	{
		string path = string.Format(StringTable2.Get(-1952068437), channel.IsInput() ? StringTable2.Get(-1952061468) : StringTable2.Get(-1952061454), channel.Name);
		int id;
		if (IdsByPath.TryGetValue(path, out id))
			return id;

		id = IdsByPath.Count + 1000;
		IdsByPath.Add(path, id);
		PathsById.Add(id, path);
		return id;
	}

	private MixerChannelBase FindChannel(int itemId)
	{
		string path;
		if (!PathsById.TryGetValue(itemId, out path))
			return null;
		return FindChannelByPath(path);
	}

	private MixerChannelBase FindChannelByPath(string path)
	{
		IEnumerable<MixerChannelBase> channels;
		string name;
		// The port name is the path with three characters removed for an input path and four
		// otherwise.
		if (path.StartsWith(StringTable2.Get(-1952061468)))
		{
			channels = _hostController.GetAudioEngine().AudioInputPorts;
			name = path.Substring(3);
		}
		else
		{
			channels = _hostController.GetAudioEngine().AudioOutputPorts;
			name = path.Substring(4);
		}

		// An exact name match among enabled ports wins; an alias match is tried only if none is
		// found, and disabled ports never match.
		MixerChannelBase channel = channels.FirstOrDefault(x => x.Enabled && x.Name == name);
		if (channel == null)
			channel = channels.FirstOrDefault(x => x.Enabled && x.GetAliasList().Contains(name));
		return channel;
	}

	/// <summary>
	/// Returns 0 for an unknown id or for a channel that cannot be found, just as SetBindingValue
	/// ignores such ids.
	/// </summary>
	public float GetBindingValue(int itemId)
	{
		switch ((GainItem)itemId)
		{
			case GainItem.MasterOutput:
				return _hostController.GetAudioEngine().MasterOutputGain;

			case GainItem.MasterInput:
				return _hostController.GetAudioEngine().MasterInputGain;

			default:
				MixerChannelBase channel = FindChannel(itemId);
				if (channel != null)
					return channel.GetGain();
				return 0f;
		}
	}

	/// <summary>
	/// Returns -1 unless the path has the expected prefix and the remainder after ten characters
	/// names an enabled port; otherwise the port's id, which is registered if new.
	/// </summary>
	int IPathResolver.PathToId(bool option, string path)
	{
		if (!path.StartsWith(StringTable2.Get(-1952061508)))
			return -1;

		MixerChannelBase channel = FindChannelByPath(path.Substring(10));
		if (channel == null)
			return -1;

		return GetItemId(channel);
	}

	/// <summary>
	/// Ids below 1000 are the master points and have no path. A known id whose channel is currently
	/// missing still yields a path built from the stored path string, so the binding is kept.
	/// </summary>
	string IPathResolver.IdToPath(bool option, int itemId)
	{
		if (itemId < 1000)
			return null;

		MixerChannelBase channel = FindChannel(itemId);
		if (channel == null)
		{
			string path;
			if (!PathsById.TryGetValue(itemId, out path))
				return null;
			return string.Format(StringTable2.Get(-1952061521), path);
		}

		return string.Format(StringTable2.Get(-1952062373), channel.IsInput() ? StringTable2.Get(-1952061468) : StringTable2.Get(-1952061454), channel.Name);
	}

	/// <summary>
	/// Notifies id 1, the master input point in ListBindingPoints.
	/// </summary>
	private void OnMasterInputGainChanged()
	{
		_feedbackQueue.Notify(1);
	}

	/// <summary>
	/// Notifies id 0, the master output point in ListBindingPoints.
	/// </summary>
	private void OnMasterOutputGainChanged()
	{
		_feedbackQueue.Notify(0);
	}
}

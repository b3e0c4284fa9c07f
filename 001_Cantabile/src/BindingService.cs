using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Cantabile;
using Cantabile.Core;

internal sealed class BindingService : RouteHandler
{
	/// <summary>
	/// Active watches. Each one is added by Watch and later released and removed by Unwatch or
	/// OnFinished, so hooks and subscriptions do not outlive the handler.
	/// </summary>
	List<WatchHandler> _watches = new List<WatchHandler>();
	/// <summary>
	/// Ids start at 1. Both Query and Watch take one, so the ids a client sees can skip numbers.
	/// </summary>
	int _nextWatchId = 1;

	public override void OnBeforeInvoke()
	{
		base.OnBeforeInvoke();
	}

	public override void OnFinished()
	{
		// Unwatch everything
		foreach (var watch in _watches)
		{
			watch.Release();
		}
		_watches.Clear();

		// We're done
		base.OnFinished();
	}


	/// <summary>
	/// Lazily yields the plugins first, then the routed items of each object in the global rack if
	/// one exists. Every call rescans the host.
	/// </summary>
	public IEnumerable<IBindingSource> EnumerateBindingPoints()
	{
		foreach (var plugin in HostController.GetInstance().EnumeratePlugins())
		{
			yield return plugin;
		}

		var rack = HostController.GetInstance().GetGlobalRack();
		if (rack != null)
		{
			foreach (var obj in rack.GetObjects())
			{
				foreach (var item in obj.GetRoutedItems(false))
				{
					yield return item;
				}
			}
		}
	}


	public IBindingSource FindBindingPoint(string name, bool includeFull)
	{
		// A source matches when its stored name equals name and either both
		// __n7b1c92a38126d36a3ff79155() and CanBindAsTarget() are true, or
		// __n7b1c92a38126d36a3ff79155() equals includeFull. The first match is returned, or null
		// if there is none.
		return EnumerateBindingPoints().Where(x => x.GetStoredName() == name && (x.__n7b1c92a38126d36a3ff79155() && x.CanBindAsTarget() || x.__n7b1c92a38126d36a3ff79155() == includeFull)).FirstOrDefault();
	}

	/// <summary>
	/// Yields the name of each index level from 0 to count-1; these names become the indices array
	/// of a descriptor.
	/// </summary>
	IEnumerable<string> GetIndiciesAsStrings(IBindingSource t)
	{
		int c = t.GetIndexLevelCount();
		for (int i = 0; i < c; i++)
		{
			yield return t.GetIndexLevelName(i);
		}
	}


	/// <summary>
	/// Produces one descriptor for each MIDI input or chain holder, and one for each listed binding
	/// point of any other source.
	/// </summary>
	IEnumerable<object> GeEndpoints()
	{
		foreach (var t in EnumerateBindingPoints())
		{
			// A zero-filled array with one entry per level resolves the first instance at every
			// level, and that instance decides which of the three branches describes the source.
			int[] i = new int[t.GetIndexLevelCount()];
			var a = t.ResolveBindingPoints(i);

			// MIDI inputs get a single descriptor: non-word characters in the name become
			// underscores, the flag is false and the kind is "MidiMessage".
			if (a is IHasInputPort)
			{
				yield return new ParameterDescriptor<string, string, bool, string[], string, string>(
					Regex.Replace(t.GetStoredName(), @"[^\w]", "_", RegexOptions.Singleline),
					t.GetBindingDisplayName(),
					false,
					GetIndiciesAsStrings(t).ToArray(),
					"MidiMessage",
					"");
			}
			else if (a is IChainHolder)
			{
				// Whitespace and then every other non-word character become underscores, for
				// example "Main Keys.1" becomes "Main_Keys_1".
				string name = Regex.Replace(t.GetStoredName(), @"\s", "_", RegexOptions.Singleline);
				name = Regex.Replace(name, @"[^\w]", "_", RegexOptions.Singleline);

				yield return new ParameterDescriptor<string, string, bool, string[], string, string>(
					name,
					t.GetBindingDisplayName(),
					true,
					GetIndiciesAsStrings(t).ToArray(),
					"MidiMessage",
					"");
			}
			else
			{
				// Pass 0 calls ListBindingPoints(false, true) and pass 1 calls (true, false). The
				// third descriptor field is pass == 1, so the two groups are flagged false and
				// then true. These names are not sanitized.
				for (int pass = 0; pass < 2; pass++)
				{
					foreach (var ep in a.ListBindingPoints(pass == 1, pass != 1))
					{
						string name = t.GetStoredName() + "." + ep.Name;
						string kind = ToCamelCase(ep.Kind.ToString());
						string param_type = ToCamelCase(ep.ParameterKind.ToString());

						yield return new ParameterDescriptor<string, string, bool, string[], string, string>(
							name,
							t.GetBindingDisplayName() + ":" + ep.Label,
							pass == 1,
							GetIndiciesAsStrings(t).ToArray(),
							kind,
							param_type);
					}
				}
			}
		}
	}

	/// <summary>
	/// Lowercases only the first character, for example "GainLevel" becomes "gainLevel". An empty
	/// string makes Substring throw.
	/// </summary>
	string ToCamelCase(string value)
	{
		return value.Substring(0, 1).ToLowerInvariant() + value.Substring(1);
	}

	[SerializedName("/")]
	[SettingsException]
	object GetEndpointRoot()
	{
		return null;
	}


	[SerializedName("/availableBindingPoints")]
	[SettingsException]
	object GetAvailableEndpoints()
	{
		// The array is built here so the full list is produced before it is returned.
		return GeEndpoints().ToArray();
	}

	/// <summary>
	/// Wraps IsIndicies and throws on a format it cannot read. A null result is allowed and means
	/// no indices.
	/// </summary>
	int[] AsIndicies(object arg)
	{
		int[] indicies;
		if (!IsIndicies(arg, out indicies))
		{
			throw new InvalidOperationException("Indicies must be an array of integers");
		}
		return indicies;
	}


	/// <summary>
	/// Accepts null, a string, a List&lt;object&gt; or an int[]. Null and blank strings succeed
	/// with null. A bare string such as "1,2" is wrapped to "[1,2]" before it is deserialized. Any
	/// conversion failure returns false instead of throwing.
	/// </summary>
	bool IsIndicies(object arg, out int[] indicies)
	{
		if (arg == null)
		{
			indicies = null;
			return true;
		}

		if (arg is string)
		{
			string i = (arg as string).Trim();
			try
			{
				if (string.IsNullOrWhiteSpace(arg as string))
				{
					indicies = null;
					return true;
				}
				if (!i.StartsWith("["))
				{
					i = "[" + i + "]";
				}
				indicies = Serializer.Deserialize<int[]>(i, SerializeOptions.None);
				return true;
			}
			catch
			{
				indicies = null;
				return false;
			}
		}

		if (arg is System.Collections.Generic.List<object>)
		{
			try
			{
				var list = arg as System.Collections.Generic.List<object>;
				// Convert.ToInt32 turns each element into an int, and one element that cannot be
				// converted fails the whole list.
				indicies = list.Select(x => Convert.ToInt32(x)).ToArray();
				return true;
			}
			catch
			{
				indicies = null;
				return false;
			}
		}

		if (arg is int[])
		{
			indicies = (int[])arg;
			return true;
		}


		indicies = null;
		return false;
	}


	/// <summary>
	/// Wraps IsByteArray, so null and blank input give null instead of an exception.
	/// </summary>
	byte[] AsByteArray(object arg)
	{
		byte[] arr;
		if (!IsByteArray(arg, out arr))
		{
			throw new InvalidOperationException("Arg must be an array of bytes");
		}
		return arr;
	}

	/// <summary>
	/// Follows the same rules as IsIndicies. For example "144, 60, 100" becomes "[144, 60, 100]"
	/// and then three bytes. An element above 255 makes Convert.ToByte throw, which gives false.
	/// </summary>
	bool IsByteArray(object arg, out byte[] arr)
	{
		if (arg == null)
		{
			arr = null;
			return true;
		}

		if (arg is string)
		{
			string i = (arg as string).Trim();
			try
			{
				if (string.IsNullOrWhiteSpace(arg as string))
				{
					arr = null;
					return true;
				}
				if (!i.StartsWith("["))
				{
					i = "[" + i + "]";
				}
				arr = Serializer.Deserialize<byte[]>(i, SerializeOptions.None);
				return true;
			}
			catch
			{
				arr = null;
				return false;
			}
		}

		if (arg is System.Collections.Generic.List<object>)
		{
			try
			{
				var list = arg as System.Collections.Generic.List<object>;
				arr = list.Select(x => Convert.ToByte(x)).ToArray();
				return true;
			}
			catch
			{
				arr = null;
				return false;
			}
		}

		if (arg is byte[])
		{
			arr = (byte[])arg;
			return true;
		}


		arr = null;
		return false;
	}

	/// <summary>
	/// The prefixes "global." (7 characters) and "midiFilter." (11 characters) map to script
	/// targets with no endpoint. Any other name is split at its second dot: "x.y.z" gives target
	/// "x.y" and endpoint "z". A name with fewer than two dots throws.
	/// </summary>
	void FindTargetAndBindingPoint(string name, out string targetName, out string epName)
	{
		// Find the beginning match
		if (name.StartsWith("global."))
		{
			targetName = "Global Script:" + name.Substring(7);
			epName = null;
			return;
		}
		if (name.StartsWith("midiFilter."))
		{
			targetName = "MIDI Filter Script:" + name.Substring(11);
			epName = null;
			return;
		}

		int i = name.IndexOf('.');
		if (i >= 0)
		{
			i = name.IndexOf('.', i + 1);
		}

		if (i < 0)
		{
			throw new InvalidOperationException("Failed to locate binding target  '" + name + "' - see API documentation");
		}

		targetName = name.Substring(0, i);
		epName = name.Substring(i + 1);
	}

	[SerializedName("/invoke")]
	[PlaceholderItem]
	void Invoke(string name, object indicies = null, object value = null, object parameter = null)
	{
		string targetName;
		string epName;
		FindTargetAndBindingPoint(name, out targetName, out epName);


		// Find target
		var target = FindBindingPoint(targetName, false);
		if (target == null)
		{
			throw new InvalidOperationException("Failed to locate binding target  '" + name + "' - see API documentation");
		}

		// Make indicies
		var ii = AsIndicies(indicies);
		// The number of indices must equal the number of index levels, and null counts as zero
		// indices.
		if (target.GetIndexLevelCount() != (ii == null ? 0 : ii.Length))
		{
			throw new InvalidOperationException(string.Format("Target is indexed by {0} indicies but {1} have been supplied", target.GetIndexLevelCount(), ii == null ? 0 : ii.Length));
		}

		// Get the target array
		var arr = target.ResolveBindingPoints(ii);


		// Is it a midi target?
		var inputPort = arr as IHasInputPort;
		if (inputPort != null)
		{
			byte[] data;
			// A value that reads as bytes is sent as raw MIDI. Any other value is treated as a
			// controller mapping.
			if (IsByteArray(value, out data))
			{
				// Nothing to do?
				if (data == null || data.Length == 0)
					return;

				// Is it sysex?
				MidiMessage msg;
				// SysEx must start with 0xF0 and end with 0xF7, and it may be any length.
				// Otherwise exactly three bytes are needed, for example [144, 60, 100] as status,
				// data1 and data2.
				if (data[0] == 0xF0)
				{
					// Check end
					if (data[data.Length - 1] != 0xF7)
					{
						throw new InvalidOperationException("Invalid sysex data - missing EOX");
					}

					msg = MidiMessage.CreateSysEx(data, 0u);
				}
				else if (data.Length == 3)
				{
					msg = new MidiMessage(0u, data[0], data[1], data[2], 0);
				}
				else
				{
					throw new InvalidOperationException(string.Format("Invalid midi message length ({0})", data.Length));
				}

				HostController.GetInstance().GetAudioEngine().GetMidiRouter().Send(inputPort.GetMidiRouter(), false, msg);
				return;
			}
			else
			{
				try
				{
					MidiControllerMapping h;
					// A string is parsed as a serialized mapping and any other object is
					// converted. Failures are rethrown with the inner message.
					if (value is string)
					{
						h = Serializer.Deserialize<MidiControllerMapping>((string)value, SerializeOptions.None);
					}
					else
					{
						h = Serializer.Convert<MidiControllerMapping>(value);
					}

					HostController.GetInstance().GetAudioEngine().GetMidiRouter().Send(inputPort.GetMidiRouter(), false, h.Channel, h.Kind, h.Controller, h.Value, 0u);
				}
				catch (Exception x)
				{
					throw new InvalidOperationException("Invalid midi message - " + x.Message + " - see API documentation");
				}
				return;
			}
		}

		// Locate the processor
		var ep = ItemLookupExtensions.FindItemByName(arr, true, epName);

		// Kind None means the lookup found no endpoint.
		if (ep.Kind == BindingPointKind.None)
		{
			throw new InvalidOperationException("No such binding point '" + targetName + "." + epName + "' - see API documentation");
		}

		// Parameter
		if (parameter is string && string.IsNullOrWhiteSpace(parameter as string))
		{
			parameter = null;
		}
		if (value is string && string.IsNullOrWhiteSpace(value as string))
		{
			value = null;
		}

		// commandIndex is passed to every SetBindingValue call, but only Popup and TriggerNumber
		// parameters change it from 0.
		int commandIndex = 0;
		string script = null;
		switch (ep.ParameterKind)
		{
			case BindingPointParameterKind.None:
				if (parameter != null)
				{
					throw new InvalidOperationException("Supplied parameter for binding '" + ToCamelCase(ep.ParameterKind.ToString()));
				}
				break;

			case BindingPointParameterKind.Keystoke:
				throw new NotSupportedException("Keystroke binding points can not be invoked");

			case BindingPointParameterKind.TransportPosition:
			case BindingPointParameterKind.TransportRange:
				throw new NotSupportedException("Transport binding points can not be invoked");

			case BindingPointParameterKind.Script:
				script = parameter != null ? parameter.ToString() : null;
				if (string.IsNullOrEmpty(script))
				{
					throw new InvalidOperationException("Binding expects script but no script was supplied");
				}
				break;

			case BindingPointParameterKind.Popup:
			case BindingPointParameterKind.TriggerNumber:
				try
				{
					// Convert.ToInt32(null) returns 0, so a missing parameter selects index 0.
					commandIndex = Convert.ToInt32(parameter);
				}
				catch
				{
					throw new InvalidOperationException("Binding expects a numeric index but a non-numeric index was supplied");
				}
				break;
		}

		// Invoke
		var cp = arr as IBindingTarget;
		switch (ep.Kind)
		{
			case BindingPointKind.Command:
				// Commands always fire with 1 whatever value was given.
				cp.SetBindingValue(ep.Id, 1f, AudioEngine.SystemTimeMS(), commandIndex);
				break;

			case BindingPointKind.Switch:
				bool v;
				if (value == null)
				{
					// With no value the switch toggles: a current value of 0 is below 0.5, so the
					// switch is set to 1.
					v = cp.GetBindingValue(ep.Id) < 0.5f;
				}
				else
				{
					try
					{
						// Accepts booleans, "true" and "false" strings, and numbers, where any
						// nonzero number counts as true.
						v = Convert.ToBoolean(value);
					}
					catch
					{
						throw new InvalidOperationException("Binding expects a boolean but a non-boolean value was supplied");
					}
				}

				cp.SetBindingValue(ep.Id, v ? 1 : 0, AudioEngine.SystemTimeMS(), commandIndex);
				break;

			case BindingPointKind.Float:
			case BindingPointKind.GainLevel:
				float dblVal;
				try
				{
					// Convert.ToSingle(null) returns 0, so a missing value sets 0.
					dblVal = Convert.ToSingle(value);
				}
				catch
				{
					throw new InvalidOperationException("Binding expects a numeric value but a non numeric value was supplied");
				}

				cp.SetBindingValue(ep.Id, dblVal, AudioEngine.SystemTimeMS(), commandIndex);
				break;


			case BindingPointKind.Integer:
			case BindingPointKind.Index:
			case BindingPointKind.PitchBend:
			case BindingPointKind.ProgramNumber:
			case BindingPointKind.BankedProgramNumber:
				int intVal;
				try
				{
					// A double is rounded to the nearest integer with ties to even, so 2.5 gives
					// 2. A non-integer string such as "2.5" throws instead.
					intVal = Convert.ToInt32(value);
				}
				catch
				{
					throw new InvalidOperationException("Binding expects a numeric value but a non numeric value was supplied");
				}

				cp.SetBindingValue(ep.Id, intVal, AudioEngine.SystemTimeMS(), commandIndex);
				break;

			// Variant and Object kinds are readable through GetCurrentValue but cannot be set.
			case BindingPointKind.Variant:		// Can't set variant/object
			case BindingPointKind.Object:
				throw new InvalidOperationException("Can't set object ports - " + ep.Kind.ToString());
		}
	}


	[SerializedName("/query")]
	[PlaceholderItem]
	object Query(string name, object indicies = null)
	{
		string targetName;
		string epName;
		FindTargetAndBindingPoint(name, out targetName, out epName);

		// Find target
		var target = FindBindingPoint(targetName, true);
		if (target == null)
		{
			throw new InvalidOperationException("Failed to locate binding target  '" + name + "' - see API documentation");
		}

		var ii = AsIndicies(indicies);
		if (target.GetIndexLevelCount() != (ii == null ? 0 : ii.Length))
		{
			throw new InvalidOperationException(string.Format("Target is indexed by {0} indicies but {1} have been supplied", target.GetIndexLevelCount(), ii == null ? 0 : ii.Length));
		}

		// Get the target array
		var arr = target.ResolveBindingPoints(ii);

		// Create watch data
		var wd = new WatchHandler(this, _nextWatchId++);
		wd.bindingSource = arr;

		// Is it a controller target?
		if (arr is IChainHolder)
		{
			throw new InvalidOperationException("Midi targets can not be queried - use watch");
		}


		// Locate the processor
		var ep = ItemLookupExtensions.FindItemByName(arr, false, epName);
		if (ep.ParameterKind != BindingPointParameterKind.None)
		{
			throw new InvalidOperationException("Can not query binding points that take additional parameters - use watch");
		}

		// Only bindable ports can be queried
		switch (ep.Kind)
		{
			case BindingPointKind.None:
				throw new InvalidOperationException("No such binding point '" + targetName + "' point '" + epName + "' - see API documentation");

			case BindingPointKind.Command:
				throw new InvalidOperationException("Can not query command binding points - use watch");

			default:
				return new ValueHolder<object>(GetCurrentValue(arr, ep));
		}
	}


	/// <summary>
	/// Switch values are reported as true above 0.5. Integer kinds are truncated, so 63.9 gives 63.
	/// Variant and Object values come from IValueProvider, and every other kind gives null.
	/// </summary>
	static object GetCurrentValue(BindingSource proc, BindingPoint bp)
	{
		switch (bp.Kind)
		{
			case BindingPointKind.Switch:
				return ((IBindingTarget)proc).GetBindingValue(bp.Id) > 0.5f;

			case BindingPointKind.Float:
			case BindingPointKind.GainLevel:
				return ((IBindingTarget)proc).GetBindingValue(bp.Id);

			case BindingPointKind.Integer:
			case BindingPointKind.Index:
			case BindingPointKind.PitchBend:
			case BindingPointKind.ProgramNumber:
			case BindingPointKind.BankedProgramNumber:
				return (int)((IBindingTarget)proc).GetBindingValue(bp.Id);

			case BindingPointKind.Variant:
			case BindingPointKind.Object:
				return ((IValueProvider)proc).GetObjectValue(bp.Id);
		}

		return null;
	}

	[SerializedName("/watch")]
	[PlaceholderItem]
	object Watch(string name, object indicies = null, object condition = null)
	{
		if (!IsAttached())
		{
			throw new InvalidOperationException("Can't watch yet as the api has not finished initializing");
		}

		string targetName;
		string epName;
		FindTargetAndBindingPoint(name, out targetName, out epName);

		// Find target
		var target = FindBindingPoint(targetName, true);
		if (target == null)
		{
			throw new InvalidOperationException("Failed to locate binding target  '" + name + "' - see API documentation");
		}

		var ii = AsIndicies(indicies);
		if (target.GetIndexLevelCount() != (ii == null ? 0 : ii.Length))
		{
			throw new InvalidOperationException(string.Format("Target is indexed by {0} indicies but {1} have been supplied", target.GetIndexLevelCount(), ii == null ? 0 : ii.Length));
		}

		// Get the target array
		var arr = target.ResolveBindingPoints(ii);

		// Make a watch data
		var wd = new WatchHandler(this, _nextWatchId++);
		wd.bindingSource = arr;

		// Default value
		object initialValue = null;

		// Is it a controller target?
		var chainHolder = arr as IChainHolder;
		if (chainHolder != null)
		{
			// Work out midi filter
			MidiControllerMapping filter;
			// For chain holders the condition is a controller mapping. It configures the MIDI
			// hook, which is added to the holder's child host and calls OnMidiEvent on each
			// matching event.
			if (condition is string)
			{
				filter = Serializer.Deserialize<MidiControllerMapping>((string)condition, SerializeOptions.None);
			}
			else
			{
				filter = Serializer.Convert<MidiControllerMapping>(condition);
			}

			// Make a midi controller hook
			if (filter.RoutingMode == MidiHookRoutingMode.Blocking) // For safety can't do midi changing from in here!
			{
				throw new InvalidOperationException("Watch condition has RoutingMode = 'Blocking' - can only use query");
			}

			wd.midiHook = new MidiControllerHook();
			wd.midiHook.SetEventKind(filter.Kind);
			wd.midiHook.SetControllerValue(filter.Controller);
			wd.midiHook.SetControllerNumber(filter.Channel);
			wd.midiHook.SetRoutingMode(filter.RoutingMode);
			wd.midiHook.SetChannel(filter.SortOrder1);
			wd.midiHook.SetNote(filter.SortOrder2);

			// Watch for changes
			wd.midiHook.SetValueChanged(new Action<MidiControllerEventInfo>(wd.OnMidiEvent));

			// Register it
			chainHolder.GetChildHost().GetItems().Add(wd.midiHook);
		}
		else
		{
			// Locate the processor
			var ep = ItemLookupExtensions.FindItemByName(arr, false, epName);
			if (ep.Kind == BindingPointKind.None)
			{
				throw new InvalidOperationException("No such binding point '" + targetName + "' point '" + epName + "' - see API documentation");
			}

			// Must be bindable
			wd.bindingInfo = ep;

			// Watch for changes
			if (ep.ParameterKind == BindingPointParameterKind.Keystoke 
				|| ep.ParameterKind == BindingPointParameterKind.TransportPosition
				|| ep.ParameterKind == BindingPointParameterKind.TransportRange)
			{
				(arr as IKeystrokeBinding).AddListener(ep.Id, (string)condition, wd);
			}
			else
			{
				(arr as IBindingRangeProvider).Notifier().Subscribe(ep.Id, wd);
				initialValue = GetCurrentValue(arr, ep);
			}
		}

		// Register it
		_watches.Add(wd);

		// Return the watch id
		return new WatchedValue<int, object>(wd.watchId, initialValue);
	}


	[SerializedName("/unwatch")]
	[PlaceholderItem]
	void Unwatch(int watchId)
	{
		if (!IsAttached())
		{
			throw new InvalidOperationException("Can't watch yet as the api has not finished initializing");
		}

		var wd = _watches.FirstOrDefault(x => x.watchId == watchId);
		if (wd == null)
		{
			throw new InvalidOperationException(string.Format("Invalid watch id: '{0}'", watchId));
		}

		wd.Release();
		_watches.Remove(wd);
	}

	private sealed class WatchHandler : ITriggerable
	{
		BindingService _parent;
		public int watchId;
		public BindingPoint bindingInfo;
		public BindingSource bindingSource;
		public MidiControllerHook midiHook;

		public WatchHandler(BindingService parent, int id)
		{
			_parent = parent;
			watchId = id;
		}

		/// <summary>
		/// Undoes whichever registrations apply: the hook is removed from its host, the notifier
		/// subscription is dropped and the keystroke listener is removed. _parent is cleared last
		/// so that a late MIDI event is ignored.
		/// </summary>
		public void Release()
		{
			// Unregister with processor mechanism
			if (midiHook != null)
			{
				midiHook.GetHostTarget().GetItems().Remove(midiHook);
			}
			var b = bindingSource as IBindingRangeProvider;
			if (b != null)
			{
				b.Notifier().Unsubscribe(bindingInfo.Id, this);
			}

			var a = bindingSource as IKeystrokeBinding;
			if (a != null)
			{
				a.RemoveListener(this);
			}

			midiHook = null;
			bindingSource = null;
			_parent = null;
		}

		public void OnMidiEvent(MidiControllerEventInfo e)
		{
			if (_parent == null)
				return;

			// The payload carries the event kind, number, value and both limits instead of a
			// single value.
			_parent.PostMessage("api:///watch_fired", new BindingKey<int, MidiControllerEventKind, int, int, int, int>(watchId, e.Kind, e.Number, e.Value, e.LowLimit, e.HighLimit));
		}

		void ITriggerable.Trigger()
		{
			// The parameterless trigger reads the value again through GetCurrentValue using the
			// stored binding point.
			_parent.PostMessage("api:///watch_fired", new WatchedValue<int, object>(watchId, BindingService.GetCurrentValue(bindingSource, this.bindingInfo)));
		}

		void ITriggerable.Trigger(float value)
		{
			// Float triggers pass the value they receive through unchanged.
			_parent.PostMessage("api:///watch_fired", new WatchedValue<int, float>(watchId, value));
		}

		void ITriggerable.Trigger(object value)
		{
			_parent.PostMessage("api:///watch_fired", new WatchedValue<int, object>(watchId, value));
		}
	}
}

/*
 * Finds the ports of selected plugin hosts that no route references, and can later delete such
 * ports. CollectConnections first puts every audio and MIDI port of each host accepted by
 * scanHostFn into four sets, split into outputs and inputs by a per-port check. It then walks
 * every route of every object in the document and strikes out the ports that route names, both in
 * its current settings and in each scene's saved state. Whatever is left is returned.
 * RemoveConnections takes such a list, groups it by owner and writes back each owner's port lists
 * without those items.
 */
using Cantabile.Racks;
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class ConnectionCollector
{
	public static List<ConnectionItem> CollectConnections(RackDocument document, Func<PluginHost, bool> scanHostFn)
	{
		// Hash sets make each removal a quick lookup and silently ignore a port already struck out
		// by an earlier route.
		var unusedMidiOutputs = new HashSet<ProjectItem>();
		var unusedMidiInputs = new HashSet<ProjectItem>();
		var unusedAudioOutputs = new HashSet<AudioPort>();
		var unusedAudioInputs = new HashSet<AudioPort>();

		// Start with every port of the scanned hosts
		foreach (var host in document.GetObjects().OfType<PluginHost>().Where(scanHostFn))
		{
			foreach (var port in host.GetAudioPorts())
			{
				// Ports for which this check is true go to the output set and all others to the
				// input set; the MIDI loop below splits ports the same way.
				if (port.__ne097eceea17289181e32b985())
				{
					unusedAudioOutputs.Add(port);
				}
				else
				{
					unusedAudioInputs.Add(port);
				}
			}

			foreach (var port in host.GetMidiPorts())
			{
				if (port.__ne097eceea17289181e32b985())
				{
					unusedMidiOutputs.Add(port);
				}
				else
				{
					unusedMidiInputs.Add(port);
				}
			}
		}

		// Removes a route's target from the MIDI output set only, resolving the target port label
		// to a binding; a target that is missing or not a plugin host is ignored.
		Action<RoutableObjectKind, string, string> removeMidiTarget = (kind, name, portName) =>
		{
			var target = document.FindObject(kind, name) as PluginHost;
			if (target == null)
				return;

			var binding = target.FindMidiBindingByName(target.GetOutputLabel(portName));
			if (binding != null)
				unusedMidiOutputs.Remove((ProjectItem)binding);
		};

		// Unlike the target helper, this one removes the named port from both MIDI sets.
		Action<RoutableObject, string> removeMidiSource = (source, portName) =>
		{
			var host = source as PluginHost;
			if (host == null)
				return;

			var port = host.FindMidiPortByName(portName);
			if (port != null)
			{
				unusedMidiOutputs.Remove(port);
				unusedMidiInputs.Remove(port);
			}
		};

		// Audio targets are looked up by uid through the auxiliary label and removed from the
		// output set only.
		Action<RoutableObjectKind, string, string> removeAudioTarget = (kind, name, portName) =>
		{
			var target = document.FindObject(kind, name) as PluginHost;
			if (target == null)
				return;

			var port = target.FindAudioPortByUid(target.GetAuxiliaryLabel(portName));
			if (port != null)
				unusedAudioOutputs.Remove(port);
		};

		Action<RoutableObject, string> removeAudioSource = (source, portName) =>
		{
			var host = source as PluginHost;
			if (host == null)
				return;

			var port = host.FindAudioPortByName(portName);
			if (port != null)
				unusedAudioInputs.Remove(port);
		};

		// Remove every port that is used by a route, in any scene
		foreach (RoutableObject source in document.GetObjects())
		{
			foreach (Connection route in source.GetRoutes())
			{
				if (route is MidiRoute)
				{
					// The route's current target and source are removed first, then those saved
					// per scene, so a port that a route uses in only one scene still counts as
					// used.
					removeMidiTarget(route.GetTargetKind(), route.GetTargetName(), route.GetTargetPort());
					removeMidiSource(source, route.GetSourcePort());

					var states = ((IStatefulObject)route).GetStateManager();
					// Scenes for which the state manager exports no state are skipped, and
					// behaviour flags 4 and 2 decide whether a scene's saved target and saved
					// source are also struck out.
					foreach (var state in document.GetStates()
						.Select(scene => (MidiRoute.RouteState)states.ExportState(scene.GetId()))
						.Where(x => x != null))
					{
						if (states.GetBehaviourFlag(4))
							removeMidiTarget(state.targetKind, state.targetName, state.targetPort);

						if (states.GetBehaviourFlag(2))
							removeMidiSource(source, state.sourcePort);
					}
				}

				if (route is AudioRouteObject)
				{
					removeAudioTarget(route.GetTargetKind(), route.GetTargetName(), route.GetTargetPort());
					removeAudioSource(source, route.GetSourcePort());

					var states = ((IStatefulObject)route).GetStateManager();
					foreach (var state in document.GetStates()
						.Select(scene => (AudioRouteObject.RouteState)states.ExportState(scene.GetId()))
						.Where(x => x != null))
					{
						if (states.GetBehaviourFlag(4))
							removeAudioTarget(state.targetKind, state.targetName, state.targetPort);

						if (states.GetBehaviourFlag(2))
							removeAudioSource(source, state.sourcePort);
					}
				}
			}
		}

		// The result lists MIDI outputs, then MIDI inputs, audio outputs and audio inputs; within
		// each group the order comes from the hash set and is not defined.
		var result = new List<ConnectionItem>();
		result.AddRange(unusedMidiOutputs.Cast<ConnectionItem>());
		result.AddRange(unusedMidiInputs.Cast<ConnectionItem>());
		result.AddRange(unusedAudioOutputs);
		result.AddRange(unusedAudioInputs);
		return result;
	}

	public static void RemoveConnections(List<ConnectionItem> items)
	{
		// Each owner is handled once, and ToList fixes the distinct owners before any of their
		// port lists is replaced.
		foreach (var owner in items.Select(x => x.GetOwner()).Distinct().ToList())
		{
			var currentAudioPorts = owner.GetAudioPorts();
			// Removals happen on copies of the owner's lists, which are then handed back through
			// the setters instead of editing what the getters returned.
			var audioPorts = currentAudioPorts == null ? null : currentAudioPorts.ToList();
			var currentMidiPorts = owner.GetMidiPorts();
			var midiPorts = currentMidiPorts == null ? null : currentMidiPorts.ToList();

			bool midiChanged = false;
			bool audioChanged = false;

			foreach (var item in items.Where(x => x.GetOwner() == owner))
			{
				// IsRunning sends an item to the MIDI list; every other item is removed from the
				// audio list.
				if (item.IsRunning())
				{
					midiPorts.Remove(item as ProjectItem);
					midiChanged = true;
				}
				else
				{
					audioPorts.Remove(item as AudioPort);
					audioChanged = true;
				}
			}

			// Only a list that lost an item is written back, so an owner with only MIDI items
			// keeps its audio list untouched.
			if (audioChanged)
				owner.SetAudioPorts(audioPorts);

			if (midiChanged)
				owner.SetMidiPorts(midiPorts);
		}
	}
}

/*
 * ChannelProcessor ties one song's file-backed FileDevice into a rack's plugin chain. The
 * constructor builds the device and applies the song's time signature, tempo, gain and speed.
 * Attach creates one ConnectionNode per device pin and wires the song's MIDI port assignments into
 * ChannelLinks on those nodes. Refresh undoes the container wiring and clears the lists.
 * Resubscribe unhooks the filters and disposes the nodes and the device. After Resubscribe, the
 * device is null, so the gain, speed and mute setters can no longer be used.
 */
using System;
using System.Linq;
using System.Collections.Generic;

sealed class ChannelProcessor : PlaybackBinding {
    MediaPlayerRack rack;
    SongSettings settings;
    FileDevice device;
    List<ConnectionNode> nodes;
    List<ChannelLink> links;
    bool attached;
    /// <summary>
    /// Each setting is only applied when present. Gain and level are the product of the rack-wide
    /// and per-song factors. For example, a rack gain of 0.5 and a song gain of 0.8 give 0.4.
    /// </summary>
    public ChannelProcessor(MediaPlayerRack rack, SongSettings settings) {
        this.rack = rack;
        this.settings = settings;
        device = new FileDevice(settings.GetFilePath());
        if (settings.GetTimeSignature().HasValue) {
            device.SetRange(settings.GetTimeSignature().Value.Numerator, settings.GetTimeSignature().Value.Denominator);
        }
        if (settings.GetTempo().HasValue) {
            device.SetChannel(settings.GetTempo().Value);
            device.EnableOverride(true);
        }
        device.SetGain(rack.Gain * settings.GetGain());
        device.SetLevel(rack.Speed * settings.GetSpeed());
        device.SetMuted(rack.GetResendControllers());
    }
    /// <summary>
    /// Returns false before Attach and after Resubscribe, when nodes is null. Otherwise it visits
    /// every node without stopping early and returns true if any node is active.
    /// </summary>
    bool HasActiveNodes() {
        if (nodes == null) {
            return false;
        }
        var active = false;
        for (int i = 0, count = nodes.Count; i < count; i++) {
            active |= nodes[i].IsActive();
        }
        return active;
    }
    public override DeviceControl GetIndicator() {
        return device;
    }

    public override SongSettings GetModel() {
        return settings;
    }
    public override void Detach() {
    }
    /// <summary>
    /// An assignment is skipped silently if its SourceTrack is outside 0 to nodes.Count - 1 or no
    /// rack MIDI port has a matching name. Each accepted assignment gets a new ChannelLink on its
    /// track's node, seeded with the current position. Its filter is hooked onto that port's
    /// processor.
    /// </summary>
    public override void Attach(PluginChain chain) {
        attached = true;
        rack.GetHostInfo().GetTimeline();
        nodes = new List<ConnectionNode>();
        for (var i = 0; i < device.GetPins().Count; i++) {
            var node = new ConnectionNode();
            node.SetLabel(StringTable2.Get(-1952163140));
            node.SetTarget(device.GetPins()[i]);
            nodes.Add(node);
            node.SetContainer(chain);
        }
        links = new List<ChannelLink>();
        if (settings.midiPortAssignments != null) {
            foreach (var route in settings.midiPortAssignments) {
                if (route.SourceTrack >= 0 && route.SourceTrack < nodes.Count) {
                    var port = rack.GetMidiPorts().FirstOrDefault(delegate (MidiEndpoint x) {
                        return x.Name == route.PortName;
                    });
                    if (port != null) {
                        var link = new ChannelLink();
                        links.Add(link);
                        link.SetTranspose(GetPosition());
                        nodes[route.SourceTrack].GetItems().AddItem(link);
                        route.GetMidiFilter().SetParent(link);
                        port.Processor.GetHooks().AddItem(route.GetMidiFilter());
                        route.GetMidiFilter().SetContainer(chain);
                    }
                }
            }
        }
        device.SetContainer(chain);
        device.GetLink().SetContainer(chain);
    }
    /// <summary>
    /// Needs nodes and links from a prior Attach, or the loop and Clear calls throw. The route
    /// filters are removed from every rack port, not just the one they were added to.
    /// </summary>
    public override void Refresh() {
        attached = false;
        device.SetContainer(null);
        device.GetLink().SetContainer(null);
        foreach (var node in nodes) {
            node.SetContainer(null);
        }
        if (settings.midiPortAssignments != null) {
            foreach (var route in settings.midiPortAssignments) {
                rack.GetMidiPorts().ForEach(delegate (MidiEndpoint x) {
                    x.Processor.GetHooks().Remove(route.GetMidiFilter());
                });
                route.GetMidiFilter().SetContainer(null);
            }
        }
        nodes.Clear();
        links.Clear();
    }
    /// <summary>
    /// Filters are removed again here and lose their parent link. The device is disposed and set to
    /// null, so this must be the last call on the instance.
    /// </summary>
    public override void Resubscribe() {
        base.Resubscribe();
        if (settings.midiPortAssignments != null) {
            foreach (var route in settings.midiPortAssignments) {
                rack.GetMidiPorts().ForEach(delegate (MidiEndpoint x) {
                    x.Processor.GetHooks().Remove(route.GetMidiFilter());
                });
                route.GetMidiFilter().SetParent(null);
            }
        }

        for (var i = 0; nodes != null && i < nodes.Count; i++) {
            nodes[i].SetTarget(null);
            nodes[i].Dispose();
        }

        nodes = null;
        device.Dispose();
        device = null;
    }
    /// <summary>
    /// Returns a delegate rather than a value, so the caller re-checks node activity each time it
    /// invokes it.
    /// </summary>
    public override Func<bool> GetEnabledCheck() {
        return new Func<bool>(HasActiveNodes);
    }
    public override void SetGain(float gain) {
        device.SetGain(gain * settings.GetGain());
    }
    public override void SetMaximum(float speed) {
        device.SetLevel(speed * settings.GetSpeed());
    }
    public override void SetMuted(bool muted) {
        device.SetMuted(muted);
    }
    /// <summary>
    /// Keeps every link's transpose in step with the playback position set at Attach time.
    /// </summary>
    public override void OnPositionChanged(int position) {
        links.ForEach((ChannelLink link) => {
            link.SetTranspose(position);
        });
    }
}

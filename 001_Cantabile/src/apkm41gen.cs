/*
 * Several independent types share this file. AudioChannelControl and ProcessorSlot keep property
 * values in fields and push each one to a numbered native argument slot through MakeArgument.
 * AudioPort2 rebuilds its channel-group trees whenever its channel list is replaced or loaded.
 * AudioDevice describes a driver endpoint, and ResourcePack resolves files and settings along a
 * chain of parent packs. ListInsertionEdit is an undoable scene insert or remove,
 * PluginDescriptor2 offers a two-level binding index, and SegmentedBar draws a strip of segments
 * whose dividers can be dragged to resize them.
 */
using System;

internal static class EnumerableExtensions {
    /// <summary>
    /// Scans in order and stops at the first item the predicate accepts, so later items are never
    /// evaluated. It returns that item's zero-based position, or -1 for an empty or unmatched
    /// sequence; for example, [3, 5, 7] with x &gt; 4 gives 1.
    /// </summary>
    public static int FindFirstIndex<T>(this global::System.Collections.Generic.IEnumerable<T> source, global::System.Func<T, bool> predicate) {
        int index = 0;

        foreach (T item in source) {
            if (predicate.Invoke(item)) {
                return index;
            }

            index++;
        }

        return -1;
    }
}
/// <summary>
/// Getters return the cached field and never read back from the native side. Slot 0 holds the index
/// callback, 1 start, 2 end, 3 mode and 4 the active flag.
/// </summary>
public sealed class AudioChannelControl : global::NativeObject {
    private global::HostTransport owner;
    public global::System.Action<int> IndexChanged;
    private global::IntCallback indexCallback;
    private long start;
    private long end;
    private global::TransportWatchMode mode;
    /// <summary>
    /// The constructor pushes only slot 0, so slots 1–4 reach the native object only when their
    /// setter runs.
    /// </summary>
    private bool isActive = true;
    public AudioChannelControl() : base(global::CoreInterop.Interop_Construct(global::HandleKind.AudioChannelControl, global::System.IntPtr.Zero)) {
        // Kept in a field so the delegate handed to slot 0 stays reachable for as long as this
        // object does.
        indexCallback = new global::IntCallback(OnIndexChanged);
        this.MakeArgument(0, indexCallback);
    }

    public global::HostTransport GetOwner() {
        return owner;
    }

    internal void SetOwner(global::HostTransport value) {
        owner = value;
    }

    public void NotifyOwner() {
        // Asks the current owner, if there is one, to drop this attachment; the owner field itself
        // is left unchanged here.
        GetOwner()?.RemoveAttachment(this);
    }

    private void OnIndexChanged(int index) {
        // Forwards native index notifications to subscribers and does nothing when there are none.
        IndexChanged?.Invoke(index);
    }

    public long GetStart() {
        return start;
    }

    public void SetStart(long value) {
        // The assignment expression stores the field first and then passes that same value to slot
        // 1.
        MakeArgument(1, start = value);
    }

    public long GetEnd() {
        return end;
    }

    public void SetEnd(long value) {
        MakeArgument(2, end = value);
    }

    public bool GetIsActive() {
        return isActive;
    }

    public void SetIsActive(bool value) {
        MakeArgument(4, isActive = value);
    }

    public global::TransportWatchMode GetMode() {
        return mode;
    }

    public void SetMode(global::TransportWatchMode value) {
        // The enum is stored and then sent as its integer value, because slot 3 takes an int.
        MakeArgument(3, (int)(mode = value));
    }
}

/// <summary>
/// Two chains are kept: primaryBus feeds the meter node primaryRoute, and inputBus is a child of
/// inputHost. The channel list is rebuilt on assignment, on SetItems and after JSON loading.
/// </summary>
public sealed class AudioPort2 : global::ChannelDescriptor, global::IChannelCollection, global::PetaJson.IJsonLoaded {
    private global::MixerChannelGroup inputBus;
    private global::NativeHandleHost inputHost;
    private global::MixerChannelGroup primaryBus;
    private global::MeterNode primaryRoute;
    private global::System.Collections.Generic.List<global::PortSourceStub> channels = new global::System.Collections.Generic.List<global::PortSourceStub>();

    public AudioPort2() {
        primaryBus = new global::MixerChannelGroup();
        primaryRoute = new global::MeterNode();
        primaryRoute.SetSourceNode(primaryBus);
        inputBus = new global::MixerChannelGroup();
        inputHost = new global::NativeHandleHost();
        inputHost.SetChild(inputBus);
    }

    /// <summary>
    /// The getter hands out the live list, so edits made through it do not rebuild the buses; only
    /// assigning a new list does.
    /// </summary>
    [global::Configurable("channels")]
    public global::System.Collections.Generic.List<global::PortSourceStub> Channels {
        get {
            return channels;
        } set {
            channels = value;
            RebuildChannels();
        }
    }

    /// <summary>
    /// Clears both buses, reparents primaryBus under inputHost, then adds one ItemContainer per
    /// channel to primaryBus. For input ports each container also gets a PanFadeEffect tied to
    /// inputHost, and inputBus gets a matching empty container. Two channels on an input port give
    /// effects with indices 0 and 1 and two inputBus containers; on an output port inputBus stays
    /// empty.
    /// </summary>
    private void RebuildChannels() {
        inputBus.GetChannels().Clear();
        primaryBus.GetChannels().Clear();
        // This reparenting happens on every rebuild, whether or not the port is an input.
        primaryBus.SetParent(inputHost);
        int channelIndex = 0;

        foreach (var channel in Channels) {
            global::ItemContainer container = new global::ItemContainer();

            if (IsInput) {
                global::ObservableList2<global::PanFadeEffect> effects = container.GetChildren();
                // channelIndex advances only in this branch, so the effect indices run 0..n-1 in
                // channel order.
                global::PanFadeEffect effect = new global::PanFadeEffect(inputHost, channelIndex++, 1f);
                effect.SetOutputGain(1f);
                effect.SetBypassed(true);
                effects.AddItem(effect);
                global::ItemContainer inputContainer = new global::ItemContainer();
                inputBus.GetChannels().AddItem(inputContainer);
            }

            primaryBus.GetChannels().AddItem(container);
        }
    }

    public global::MixerChannelGroup GetPrimaryBus() {
        return primaryBus;
    }

    public global::AudioNode GetPrimaryBusAsBai() {
        return primaryBus;
    }

    public global::MixerChannelGroup GetInputBus() {
        return inputBus;
    }

    public global::AudioOutput2 GetPrimaryRoute() {
        return primaryRoute;
    }

    internal void Bind(global::Rack rack) {
        // The bus and the route go into the rack's input slots for an input port and into its
        // output slots otherwise. Labels follow the current Name, so Bind must be called again
        // after a rename.
        primaryBus.SetContainer(IsInput ? rack.GetInputSlots() : rack.GetOutputSlots());
        primaryRoute.SetContainer(IsInput ? rack.GetInputSlots() : rack.GetOutputSlots());
        primaryBus.SetLabel(Name);
        primaryRoute.SetLabel(Name);

        if (IsInput) {
            // For input ports the input-side pair is also registered in the output slots, with a
            // suffixed label.
            inputHost.SetContainer(rack.GetOutputSlots());
            inputBus.SetContainer(rack.GetOutputSlots());
            inputHost.SetLabel(Name + global::StringTable2.Get(-1952117942));
            inputBus.SetLabel(Name + global::StringTable2.Get(-1952117942));
        }
    }

    internal void Unbind() {
        // All four containers are cleared, including the input-side ones that only input ports
        // ever set.
        inputHost.SetContainer(null);
        inputBus.SetContainer(null);
        primaryBus.SetContainer(null);
        primaryRoute.SetContainer(null);
    }

    bool global::IChannelCollection.IsPrimary() {
        // Reports IsInput.
        return IsInput;
    }

    bool global::IChannelCollection.Enabled {
        get {
            // Always true; assignments are discarded.
            return true;
        } set {
        }
    }

    bool global::IChannelCollection.Default {
        get {
            // Always false; assignments are discarded.
            return false;
        } set {
        }
    }

    string global::IChannelCollection.Name {
        get {
            return Name;
        } set {
            Name = value;
        }
    }

    string global::IChannelCollection.Aliases {
        get {
            return Aliases;
        } set {
            Aliases = value;
        }
    }

    bool global::IChannelCollection.IsMonoChannel() {
        return false;
    }

    bool global::IChannelCollection.IsRack() {
        return false;
    }

    bool global::IChannelCollection.IsVisibleInUi() {
        return true;
    }

    bool global::IChannelCollection.RequiresSave() {
        return false;
    }

    global::System.Collections.Generic.IEnumerable<global::ConfigurationBase> global::IChannelCollection.GetItems() {
        return Channels;
    }

    void global::IChannelCollection.SetItems(global::System.Collections.Generic.IEnumerable<global::ConfigurationBase> items) {
        // Cast throws InvalidCastException if any item is not a PortSourceStub.
        Channels = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Cast<global::PortSourceStub>(items));
        RebuildChannels();
    }

    global::ConfigurationBase global::IChannelCollection.CreateItem() {
        return new global::PortSourceStub();
    }

    void global::PetaJson.IJsonLoaded.OnJsonLoaded(global::PetaJson.IJsonReader reader) {
        // After deserialization the buses are rebuilt from the loaded channel list.
        RebuildChannels();
    }
}

/// <summary>
/// The three fields are serialized under the keys named in the attributes, and the parameterless
/// constructor supports that loading.
/// </summary>
public sealed class AudioDevice {
    [global::Configurable("type")]
    private global::AudioDriverHost deviceType;
    [global::Configurable("name")]
    private string name;
    [global::Configurable("id")]
    private string id;

    public AudioDevice() { }

    public AudioDevice(global::AudioDriverHost type, string id, string name) {
        deviceType = type;
        this.name = name;
        this.id = id;
    }

    public global::AudioDriverHost GetDeviceType() {
        return deviceType;
    }

    public string GetName() {
        return name;
    }

    public string GetId() {
        return id;
    }

    public string FormatKey() {
        // Combines type, id and name into one string, which IsSameDevice then compares.
        return string.Format(global::StringTable2.Get(-1952075946), GetDeviceType(), GetId(), GetName());
    }

    /// <summary>
    /// The Null host gets fixed text and Multi returns the bare name. Asio and WASAPIOut format a
    /// prefix with the name, and every other host value throws.
    /// </summary>
    public string GetDisplayName() {
        global::AudioDriverHost type = GetDeviceType();
        string prefix;

        switch (type) {
        case global::AudioDriverHost.Null:
            return global::StringTable2.Get(-1952076121);
        case global::AudioDriverHost.Asio:
            prefix = global::StringTable2.Get(-1952075968);
            break;
        case global::AudioDriverHost.WASAPIOut:
            prefix = global::StringTable2.Get(-1952075915);
            break;
        case global::AudioDriverHost.Multi:
            return GetName();
        default:
            throw new global::System.InvalidOperationException(global::StringTable2.Get(-1952075932));
        }

        return string.Format(global::StringTable2.Get(-1952078983), prefix, GetName());
    }

    public global::System.Boolean IsSameDevice(AudioDevice other) {
        if (other == null) {
            return false;
        }

        // Two instances count as the same device when type, id and name all format identically; a
        // null argument returns false.
        return other.FormatKey() == FormatKey();
    }

    /// <summary>
    /// The native enumerator calls AddDevice once for each reported driver, and the list holds
    /// those devices in callback order.
    /// </summary>
    public static global::System.Collections.Generic.List<AudioDevice> ListDevices() {
        DeviceListBuilder builder = new DeviceListBuilder();
        builder.Devices = new global::System.Collections.Generic.List<AudioDevice>();
        global::CoreInterop.EnumerateAudioDrivers(new global::AudioDriverEnumerator(builder.AddDevice));
        return builder.Devices;
    }
    /// <summary>
    /// Holds the list so that the callback method can append to it.
    /// </summary>
    private sealed class DeviceListBuilder {
	      public global::System.Collections.Generic.List<AudioDevice> Devices;
	      public DeviceListBuilder() {}
	      internal void AddDevice(global::AudioDriverHost type, string id, string name) {
            Devices.Add(new AudioDevice(type, id, name));
        }

    }
}
/// <summary>
/// Resources come from a directory or from a zip archive. A settings dictionary is read from a
/// fixed entry, and that dictionary can name a parent pack that is searched when a lookup misses.
/// </summary>
internal sealed class ResourcePack {
    /// <summary>
    /// Must be assigned before any pack is built; it maps a pack name to a path, or returns null to
    /// make the constructor throw.
    /// </summary>
    public static global::System.Func<string, string> PathResolver;
    private ResourcePack parent;
    private string directory;
    private global::System.IO.Compression.ZipArchive archive;
    private global::System.Collections.Generic.Dictionary<string, object> values;

    public ResourcePack(string name) {
        string path = PathResolver(name);

        if (path == null) {
            throw new global::System.InvalidOperationException(string.Format(global::StringTable2.Get(-1952171804), name));
        }

        if (global::System.IO.Directory.Exists(path)) {
            directory = path;
        } else if (global::System.IO.File.Exists(path)) {
            archive = global::System.IO.Compression.ZipFile.OpenRead(path);
        }

        // parent is still null at this point, so the settings entry must be present in this pack
        // itself. A missing entry throws.
        using (global::System.IO.Stream stream = OpenStream(global::StringTable2.Get(-1952171903))) {
            if (stream == null) {
                throw new global::System.InvalidOperationException(global::StringTable2.Get(-1952171856));
            }

            global::System.IO.StreamReader streamReader = new global::System.IO.StreamReader(stream);

            try {
                // Any parse failure is rethrown as InvalidOperationException that carries the
                // original message.
                values = global::Serializer.ReadFromReader<global::System.Collections.Generic.Dictionary<string, object>>(streamReader, global::SerializeOptions.None);
            } catch (global::System.Exception ex) {
                throw new global::System.InvalidOperationException(string.Format(global::StringTable2.Get(-1952171658), ex.Message));
            } finally {
                streamReader.Dispose();
            }
        }

        string text = global::Serializer.GetValue<string>(values, global::StringTable2.Get(-1952171763), null);

        // The parent name is read from the settings, and the parent is built recursively, so its
        // settings must load as well or this constructor throws.
        if (text != null) {
            parent = new ResourcePack(text);
        }
    }

    /// <summary>
    /// In directory mode it returns a read-only FileStream that allows shared reads. In archive
    /// mode the entry is copied into a MemoryStream rewound to 0, giving a seekable stream that no
    /// longer depends on the archive. A miss falls through to the parent, and the end of the chain
    /// returns null.
    /// </summary>
    public global::System.IO.Stream OpenStream(string fileName) {
        if (directory != null) {
            string text = global::System.IO.Path.Combine(directory, fileName);

            if (global::System.IO.File.Exists(text)) {
                return new global::System.IO.FileStream(text, global::System.IO.FileMode.Open, global::System.IO.FileAccess.Read, global::System.IO.FileShare.Read);
            }
        } else {
            global::System.IO.Compression.ZipArchiveEntry entry = archive.GetEntry(fileName);

            if (entry != null) {
                // The entry length is cast to int to use as the initial capacity.
                global::System.IO.MemoryStream memoryStream = new global::System.IO.MemoryStream((int)entry.Length);

                using (global::System.IO.Stream entryStream = entry.Open()) {
                    entryStream.CopyTo(memoryStream);
                }

                memoryStream.Position = 0L;
                return memoryStream;
            }
        }

        if (parent != null) {
            return parent.OpenStream(fileName);
        }

        return null;
    }

    /// <summary>
    /// Looks in this pack's settings first, then up the parent chain, and returns defaultValue only
    /// when no pack has the key.
    /// </summary>
    public string GetString(string key, string defaultValue) {
        string text = global::Serializer.GetValue<string>(values, key, null);

        if (text != null) {
            return text;
        }

        if (parent != null) {
            return parent.GetString(key,  defaultValue);
        }

        return defaultValue;
    }

    public global::GuiKit.Color GetColor(string key, uint defaultValue) {
        string text;

        // A missing, empty or whitespace value gives a color built from defaultValue; any other
        // text goes to Color.Parse.
        if (string.IsNullOrWhiteSpace(text = GetString(key, null))) {
            return new global::GuiKit.Color(defaultValue);
        }

        return global::GuiKit.Color.Parse(text);
    }
}
/// <summary>
/// Apply and Revert mirror each other, so one instance both performs and undoes either a scene
/// insertion or a scene removal at a fixed index.
/// </summary>
internal sealed class ListInsertionEdit : global::ReversibleAction<global::RackDocument> {
    private global::Scene scene;
    private int index;
    private bool isRemoval;
    private global::System.Collections.Generic.Dictionary<global::IStatefulObject, object> savedStates;
    public ListInsertionEdit(bool remove, int index, global::Scene scene) {
        SetName(remove ? global::Localizer.Localize(global::StringTable2.Get(-1952155354)) : global::Localizer.Localize(global::StringTable2.Get(-1952155334)));
        isRemoval = remove;
        this.scene = scene;
        this.index = index;
    }

    private void RemoveScene(global::RackDocument document) {
        // Per-object states are captured only when exactly one document entry has this scene's id.
        // Otherwise savedStates keeps its current value, which is null after any InsertScene.
        if (document.CountStatesWithId(scene.GetId()) == 1) {
            savedStates = new global::System.Collections.Generic.Dictionary<global::IStatefulObject, object>();
            foreach (global::IStatefulObject item in document.EnumerateBindings()) {
                savedStates.Add(item, item.GetStateStore().GetState(scene.GetId()));
            }
        }

        // Removes by position, not by identity, so index must still point at this scene when the
        // edit runs.
        document.GetStates().RemoveAt(index);
    }

    private void InsertScene(global::RackDocument document) {
        document.GetStates().Insert(index, scene);

        if (savedStates != null) {
            foreach (global::IStatefulObject item in document.EnumerateBindings()) {
                object state;
                // Only objects that were captured get their state back; bindings added since the
                // removal are left alone.
                if (savedStates.TryGetValue(item, out state)) {
                    item.GetStateStore().SetState(scene.GetId(), state);
                }
            }
        }

        // Cleared so that a later removal takes a fresh snapshot.
        savedStates = null;
    }

    public override void Apply(global::RackDocument document) {
        if (isRemoval) {
            RemoveScene(document);

            return;
        }

        InsertScene(document);
    }

    public override void Revert(global::RackDocument document) {
        if (isRemoval) {
            InsertScene(document);

            return;
        }

        RemoveScene(document);
    }
}
/// <summary>
/// Each interface member maps onto one of the public properties below. The binding index has two
/// levels, and ResolveBindingPoints turns chosen values into a TrackBinding.
/// </summary>
internal sealed class PluginDescriptor2 : global::IBindingSource {
    private global::HostController host;
    public PluginDescriptor2(global::HostController host) {
        this.host = host;
    }

    string global::IBindingSource.GetStoredName() => Name;
    string global::IBindingSource.GetBindingDisplayName() => Category;
    global::System.Collections.Generic.IEnumerable<string> global::IBindingSource.GetBindingAliases() => Tags;
    bool global::IBindingSource.__n7b1c92a38126d36a3ff79155() => HasEditor;
    bool global::IBindingSource.CanBindAsTarget() => IsAvailable;

    public string Name {
        get { return global::StringTable2.Get(-1952163394); }
    }

    public string Category {
        get { return global::Localizer.Localize(global::StringTable2.Get(-1952162216)); }
    }

    public global::System.Collections.Generic.IEnumerable<string> Tags {
        get { yield break; }
    }

    public bool HasEditor {
        // True only when the application edition includes the Performer feature.
        get { return global::AppInfo.HasEdition(global::FeatureFlag.Performer); }
    }

    public bool IsAvailable {
        get { return true; }
    }

    public global::System.Int32 GetIndexLevelCount() {
        return 2;
    }

    public global::System.String GetIndexLevelName(global::System.Int32 pin) {
        switch (pin) {
        case 0:
            return global::StringTable2.Get(-1952162234);
        case 1:
            return global::StringTable2.Get(-1952162191);
        default:
            return null;
        }
    }

    public global::System.Collections.Generic.IEnumerable<global::System.Int32> GetIndexLevelValues(global::System.Int32 pin) {
        // Level 0 offers the values 0..31 (32 of them); any other level offers 0..32 (33 of them).
        if (pin == 0) {
            return global::System.Linq.Enumerable.Range(0, 32);
        }

        return global::System.Linq.Enumerable.Range(0, 33);
    }

    /// <summary>
    /// On level 0, the value 0 has its own text and other values are formatted as they are. Level 1
    /// shows value + 1, so 0 displays as 1 and 32 as 33. Other levels return null.
    /// </summary>
    public global::System.String GetIndexValueText(global::System.Int32 pin, global::System.Int32 value) {
        switch (pin) {
        case 0:
            if (value == 0) {
                return global::Localizer.Localize(global::StringTable2.Get(-1952064818));
            }

            return string.Format(global::Localizer.Localize(global::StringTable2.Get(-1952162206)), value);
        case 1:
            return string.Format(global::Localizer.Localize(global::StringTable2.Get(-1952163555)), value + 1);
        default:
            return null;
        }
    }

    /// <summary>
    /// A null array or missing entries default to 0, and extra entries are ignored; for example,
    /// [5] resolves to (5, 0).
    /// </summary>
    public global::BindingSource ResolveBindingPoints(global::System.Int32[] pinValues) {
        int secondValue = 0;
        int firstValue = 0;

        if (pinValues != null) {
            if (pinValues.Length > 0) {
                firstValue = pinValues[0];
            }

            if (pinValues.Length > 1) {
                secondValue = pinValues[1];
            }
        }

        return new global::TrackBinding(this, host, firstValue, secondValue);
    }
}
/// <summary>
/// Setters push to native slots: 0 is the bypass flag, 1 the linked handle and 2 the label. As an
/// IAttachable, the slot records its owner and returns the result of MakeArgument(3).
/// </summary>
public sealed class ProcessorSlot : global::AttachableObject, global::IAttachable {
    public global::VoiceSlotHost Controller;
    private global::IAttachable linked;
    private bool isBypassed;
    private string label;
    private object attachedOwner;
    public ProcessorSlot() : base(global::CoreInterop.Interop_Construct(global::HandleKind.ProcessorSlot, global::System.IntPtr.Zero)) { }
    public global::IAttachable GetLinked() {
        return linked;
    }

    public void SetLinked(global::IAttachable value) {
        // Any previous link is detached first, even when the same object is set again; it is then
        // reattached below.
        if (linked != null) {
            linked.Detach();
        }

        linked = value;
        // Null pushes IntPtr.Zero; otherwise the slot takes the handle that the new link's Attach
        // returns for this owner.
        MakeArgument(1, linked == null ? global::System.IntPtr.Zero : linked.Attach(this));
    }

    public bool GetIsBypassed() {
        return isBypassed;
    }

    public void SetIsBypassed(bool value) {
        isBypassed = value;
        MakeArgument(0, value);
    }

    public string GetLabel2() {
        return label;
    }

    public void SetLabel2(string value) {
        label = value;
        MakeArgument(2, value);
    }

    global::System.IntPtr global::IAttachable.Attach(object owner) {
        // Stores the owner and returns the pointer that MakeArgument(3) yields; Detach only
        // forgets the owner.
        attachedOwner = owner;
        return MakeArgument(3);
    }

    void global::IAttachable.Detach() {
        attachedOwner = null;
    }
}
/// <summary>
/// Segments are laid out left to right by their Width values from x = 0. Dragging a divider resizes
/// one resizable segment, and each effective change raises the changed handlers.
/// </summary>
public sealed class SegmentedBar : global::GuiKit.Composited.View {
    private readonly global::GuiKit.ObservableList<Segment> segments = new global::GuiKit.ObservableList<Segment>();
    private global::GuiKit.Vector dragStartPosition;
    private int dragIndex;
    private double dragStartWidth;
    private global::System.Action changed;
    /// <summary>
    /// -1 means no pointer is being tracked.
    /// </summary>
    private int trackingPointer = -1;
    public SegmentedBar() {
        base.RenderMode = global::GuiKit.Composited.RenderMode.Buffered;
        base.Width = -1.0;
        base.Height = 22.0;
        base.Background = new global::GuiKit.Gradient(global::GuiTheme.ScrollTrackColor, global::GuiTheme.CaretColor, true);
        // The add and remove hooks keep each segment's Owner in step with its membership and
        // trigger a redraw.
        segments.onItemAdded = OnSegmentAdded;
        segments.onItemRemoved = OnSegmentRemoved;
        base.Font = global::GuiKit.Composited.View.DefaultBoldFont;
    }

    public global::System.Collections.Generic.IList<Segment> GetSegments() {
        return segments;
    }

    /// <summary>
    /// Keyed by segment Key, so duplicate or null keys make Dictionary.Add throw.
    /// </summary>
    public global::System.Collections.Generic.Dictionary<string, double> GetWidths() {
        global::System.Collections.Generic.Dictionary<string, double> dictionary = new global::System.Collections.Generic.Dictionary<string, double>();

        foreach (Segment segment in segments) {
            dictionary.Add(segment.Key, segment.Width);
        }

        return dictionary;
    }

    /// <summary>
    /// A null dictionary does nothing. Each key goes to the first segment with a matching Key, and
    /// only if that segment is resizable; the width is set directly, without the Min/Max clamping
    /// of TrySetWidth. Unknown keys are ignored. The superview redraw and the changed handlers run
    /// even when nothing changed.
    /// </summary>
    public void SetWidths(global::System.Collections.Generic.Dictionary<string, double> widths) {
        if (widths == null) {
            return;
        }

        foreach (global::System.Collections.Generic.KeyValuePair<string, double> keyValuePair in widths) {
            Segment segment = global::System.Linq.Enumerable.FirstOrDefault(segments, delegate(Segment w) {
                return w.Key == keyValuePair.Key;
            });

            if (segment != null && segment.IsResizable) {
                segment.Width = keyValuePair.Value;
            }
        }

        if (base.Superview != null) {
            base.Superview.Invalidate();
        }

        if (changed != null) {
            changed.Invoke();
        }
    }

    public void AddSegments(global::System.Collections.Generic.IEnumerable<Segment> items) {
        segments.AddRange(items);
    }

    public double GetTotalWidth() {
        return global::System.Linq.Enumerable.Sum(segments, delegate(Segment segment) {
            return segment.Width;
        });
    }

    /// <summary>
    /// Walks the segments while accumulating the left edge. A labelled segment after the first gets
    /// a full-height divider before it, and its text is drawn with 5-unit insets. An unlabelled one
    /// after the first gets only a 3-unit tick at the bottom. A pixel-snapped line closes the strip
    /// after the last segment.
    /// </summary>
    protected override void OnDraw(global::GuiKit.DrawingContext context) {
        base.OnDraw(context);
        global::GuiKit.Rectangle bounds = base.Bounds;
        // Layout is in local coordinates starting at x = 0, whatever the view's own left edge is.
        bounds.Left = 0.0;

        for (int i = 0; i < segments.Count; i++) {
            if (!global::System.String.IsNullOrEmpty(segments[i].Label)) {
                if (i > 0) {
                    context.FillRectangle(new global::GuiKit.Rectangle(bounds.Left, bounds.Top, 1.0, bounds.Height), global::GuiTheme.DisabledTextColor);
                }

                bounds.Width = segments[i].Width;
                global::GuiKit.Rectangle textBounds = bounds.ApplyInsets(new global::GuiKit.EdgeInsets(5.0, 0.0, 5.0, 0.0));
                context.DrawText(segments[i].Label, textBounds, base.Font, global::GuiTheme.ToolbarColor, global::GuiKit.LineBreakMode.TruncateTail, segments[i].Alignment);
            } else if (i > 0) {
                context.FillRectangle(new global::GuiKit.Rectangle(bounds.Left, bounds.Bottom - 3.0, 1.0, 3.0), global::GuiTheme.DisabledTextColor);
            }

            bounds.Left += segments[i].Width;
        }

        context.FillRectangle(new global::GuiKit.Rectangle(bounds.Left, bounds.Top, global::GuiKit.SnapExtensions.Snap(1.0, base.PixelScale), bounds.Height), global::GuiTheme.DisabledTextColor);
    }

    /// <summary>
    /// Tolerance is 5 for a mouse and 10 for a finger. Each divider sits at a segment's cumulative
    /// right edge. Near a divider, the next segment wins if the pointer is right of the edge and
    /// that segment is resizable and narrower than half the tolerance. Otherwise this segment is
    /// chosen if resizable, else the nearest resizable one to its left. If none qualifies, later
    /// edges are still tried.
    /// </summary>
    private int HitTestDivider(global::GuiKit.PointerKind kind, double x) {
        double num = 5.0;

        if (kind == global::GuiKit.PointerKind.Finger) {
            num = 10.0;
        }

        double num2 = 0.0;

        for (int i = 0; i < segments.Count; i++) {
            num2 += segments[i].Width;

            if (global::System.Math.Abs(x - num2) < num) {
                // With widths [100, 2] and a finger at x = 103: the edge is 100, the distance 3 is
                // under 10, x is past the edge and 2 < 5, so index 1 is returned if that segment
                // is resizable. A collapsed segment can therefore still be grabbed and widened.
                if (x > num2 && i + 1 < segments.Count && segments[i + 1].IsResizable && segments[i + 1].Width < num / 2.0) {
                    return i + 1;
                }

                if (segments[i].IsResizable) {
                    return i;
                }

                for (int j = i - 1; j >= 0; j--) {
                    if (segments[j].IsResizable) {
                        return j;
                    }
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Ranges are half-open; with widths [100, 50], x = 100 gives 1 and x = 150 gives -1.
    /// </summary>
    private int HitTestSegment(double x) {
        double num = 0.0;

        for (int i = 0; i < segments.Count; i++) {
            double num2 = num + segments[i].Width;

            if (x >= num && x < num2) {
                return i;
            }

            num = num2;
        }

        return -1;
    }

    /// <summary>
    /// Places each segment directly after the previous one and returns the target's rectangle, or
    /// Empty if the target is not in the list.
    /// </summary>
    private global::GuiKit.Rectangle GetSegmentBounds(Segment target) {
        global::GuiKit.Rectangle bounds = base.Bounds;
        bounds.Right = 0.0;

        foreach (Segment segment in segments) {
            bounds.Left = bounds.Right;
            bounds.Width = segment.Width;
            if (segment == target) { return bounds; }
        }

        return global::GuiKit.Rectangle.Empty;
    }

    public override void OnSetCursor(global::GuiKit.Vector position) {
        // Shows the horizontal resize cursor within mouse tolerance of a draggable divider.
        if (HitTestDivider(global::GuiKit.PointerKind.Mouse, position.X) >= 0) {
            global::GuiKit.Cursor.Kind = global::GuiKit.CursorKind.HorzResize;
            return;
        }

        base.OnSetCursor(position);
    }

    protected override void OnPointerEvent(global::GuiKit.PointerEvent pointerEvent, int pointerId, global::GuiKit.Vector position) {
        switch (pointerEvent) {
        case global::GuiKit.PointerEvent.Begin:
            // While one pointer is tracked, further Begin events are ignored.
            if (trackingPointer != -1) {
                return;
            }

            // A miss leaves dragIndex at -1, so later Move events do nothing.
            dragIndex = HitTestDivider(GetPointerKind(pointerId), position.X);

            if (dragIndex >= 0) {
                trackingPointer = pointerId;
                base.TrackPointer(pointerId);
                dragStartPosition = position;
                dragStartWidth = segments[dragIndex].Width;
            }

            return;
        case global::GuiKit.PointerEvent.Move:
            // The new width is the start width plus the horizontal displacement, clamped by
            // TrySetWidth. Starting at 120 and dragging from x = 300 to 270 requests 90, which
            // becomes 100 if MinWidth is 100. The redraw and notification happen only when the
            // width actually changed.
            if (dragIndex < 0 || !segments[dragIndex].TrySetWidth(dragStartWidth + position.X - dragStartPosition.X)) {
                return;
            }

            base.Invalidate();

            if (changed != null) {
                changed.Invoke();
            }

            return;
        case global::GuiKit.PointerEvent.End:
        case global::GuiKit.PointerEvent.Cancel:
            // Releases the tracked pointer so a new drag can begin.
            trackingPointer = -1;
            return;
        }
    }

    public void AddChangedHandler(global::System.Action handler) {
        // Adds the handler without locks: it combines the delegates and swaps them in only if the
        // field still holds the value that was read, retrying otherwise.
        global::System.Action action = changed;

        while (true) {
            global::System.Action action2 = action;
            global::System.Action action3 = (global::System.Action)global::System.Delegate.Combine(action2, handler);
            action = global::System.Threading.Interlocked.CompareExchange(ref changed, action3, action2);

            if ((object)action == action2) {
                break;
            }
        }
    }

    public void RemoveChangedHandler(global::System.Action handler) {
        // Same retry loop as adding, but it removes the handler; removing one that was never added
        // leaves the field unchanged.
        global::System.Action action = changed;

        while (true) {
            global::System.Action action2 = action;
            global::System.Action action3 = (global::System.Action)global::System.Delegate.Remove(action2, handler);
            action = global::System.Threading.Interlocked.CompareExchange(ref changed, action3, action2);

            if ((object)action == action2) {
                break;
            }
        }
    }

    private void OnSegmentAdded(int index, Segment segment) {
        segment.Owner = this;
        base.Invalidate();
    }

    private void OnSegmentRemoved(int index, Segment segment) {
        segment.Owner = null;
        base.Invalidate();
    }
    public sealed class Segment {
        public string Key;
        public string Label;
        public double Width;
        public double MinWidth;
        public double MaxWidth;
        public bool IsResizable;
        public global::SegmentedBar Owner;
        public global::GuiKit.Gravity Alignment = global::GuiKit.Gravity.CenterVertical | global::GuiKit.Gravity.Left;

        public Segment() {}
        /// <summary>
        /// Width is raised to MinWidth, then lowered to MaxWidth unless MaxWidth is 0, in which
        /// case there is no upper limit. It returns false when the clamped width equals the current
        /// one. With MinWidth 40 and MaxWidth 0, a request of 10 sets 40.
        /// </summary>
        internal bool TrySetWidth(double width) {
            if (width < MinWidth) {
                width = MinWidth;
            }

            if (width > MaxWidth && MaxWidth != 0.0) {
                width = MaxWidth;
            }

            if (Width == width) {
                return false;
            }

            Width = width;
            return true;
        }
    }
}

/*
 * Wraps one native audio driver created through CoreInterop for an AudioEngine and a chosen
 * device, and exposes its sample rates, buffer sizes, channels and settings. The constructor picks
 * the driver kind and names, creates the native handle, reads flags, buffer size and sample rate
 * once, and registers OnNativeChanged through MakeArgument. Channel and sample-rate enumerations
 * are filled by native callbacks into lists and cached until OnNativeChanged clears them and
 * raises Changed. GetSampleRate, GetBufferSize and GetDefaultBufferSize return values held in
 * fields, while GetLatency and the Query methods ask the native side on every call.
 */
using System;
using System.Collections.Generic;

public partial class AudioSession : NativeObject {
    /// <summary>
    /// Held in a field so the delegate handed to MakeArgument(1, ...) stays referenced for as long
    /// as the session exists.
    /// </summary>
    private Action nativeCallback;
    private AudioEngine host;
    private AudioDriverHost kind;
    private string deviceName;
    private string deviceLabel;
    private DeviceFlags flags;
    /// <summary>
    /// Sample rates from the native enumeration; null means not built yet or cleared by
    /// OnNativeChanged.
    /// </summary>
    private int[] cachedIndices;
    private int[] cachedCodes;
    /// <summary>
    /// Input channels (cachedItems) and output channels (cachedNamedItems), each rebuilt on the
    /// first request after being reset to null.
    /// </summary>
    private PageSection[] cachedItems;
    private PageSection[] cachedNamedItems;
    /// <summary>
    /// Sample rate read at construction or last passed to SetSampleRate; it is not refreshed from
    /// the native side otherwise.
    /// </summary>
    private int selectedIndex;
    /// <summary>
    /// Buffer size read at construction or last passed to SetBufferSize.
    /// </summary>
    private int limit;
    /// <summary>
    /// Buffer size as read at construction; nothing changes it afterwards, and GetDefaultBufferSize
    /// returns it.
    /// </summary>
    private int capacity;

    public event Action Changed;

    public AudioSession(AudioEngine engine, AudioDevice device) {
        // A device reporting AudioDriverHost.None is opened as a Multi driver under a fixed name
        // and its localized label, instead of the device's own id and name.
        if (device.GetDeviceType() == AudioDriverHost.None) {
            kind = AudioDriverHost.Multi;
            deviceName = StringTable2.cca(-1952076121);
            deviceLabel = Localizer.Localize(StringTable2.cca(-1952076121));
        } else {
            kind = device.GetDeviceType();
            deviceName = device.GetId();
            deviceLabel = device.GetName();
        }

        nint handle = CoreInterop.AudioDriver_construct(engine.GetHandle(), kind, deviceName, deviceLabel);
        // A zero handle means native construction failed: the native error text becomes the
        // exception message and no handle is attached.
        if (handle == IntPtr.Zero)
            throw new ProfilerException(CoreInterop.ErrorMessage());

        // Attached before the MakeArgument and Query calls below, which all go through this
        // object.
        AttachHandle(handle);
        host = engine;
        // Capability bits are read once here, and HasControlPanel and SupportsReset test this
        // stored copy.
        flags = (DeviceFlags)(int)(IntPtr)MakeArgument(0);
        limit = QueryBufferSize();
        selectedIndex = QuerySampleRate();
        // limit and capacity come from the same query, so GetBufferSize and GetDefaultBufferSize
        // agree until SetBufferSize changes limit.
        capacity = QueryBufferSize();
        nativeCallback = OnNativeChanged;
        MakeArgument(1, nativeCallback);
    }

    /// <summary>
    /// Drops the cached enumerations, including the sample rates, so they are rebuilt.
    /// </summary>
    private void OnNativeChanged() {
        // The channel lists are dropped too, so later calls create new PageSection objects whose
        // enabled state and order start from their defaults.
        cachedIndices = null;
        cachedCodes = null;
        cachedItems = null;
        cachedNamedItems = null;
        // Raised only after the caches are cleared, so handlers that read the enumerations get
        // freshly built arrays.
        Changed?.Invoke();
    }

    public AudioDriverHost GetKind() {
        return kind;
    }

    public string GetDeviceName() {
        return deviceName;
    }

    public string GetDeviceLabel() {
        return deviceLabel;
    }

    public int[] GetSampleRates() {
        if (cachedIndices == null) {
            var rates = new List<int>();
            // The callback runs once per reported rate, and the array keeps the order in which the
            // native side reported them.
            CoreInterop.AudioDriver_EnumSampleRates(GetHandle(), new IntCallback(rate => rates.Add(rate)));
            cachedIndices = rates.ToArray();
        }
        return cachedIndices;
    }

    public int[] GetBufferSizes() {
        // Unlike the other enumerations, this one is rebuilt on every call; cachedCodes only holds
        // the latest result.
        var sizes = new List<int>();
        CoreInterop.AudioDriver_EnumBufferSizes(GetHandle(), new IntCallback(size => sizes.Add(size)));
        cachedCodes = sizes.ToArray();
        return cachedCodes;
    }

    public PageSection[] GetInputChannels() {
        if (cachedItems == null) {
            var channels = new List<PageSection>();
            // true marks each entry as an input channel; the index and name come from the native
            // callback.
            CoreInterop.AudioDriver_EnumInputChannels(GetHandle(), new ChannelEnumerator((index, name) => channels.Add(new PageSection(this, true, index, name))));
            cachedItems = channels.ToArray();
        }
        return cachedItems;
    }

    public PageSection[] GetOutputChannels() {
        if (cachedNamedItems == null) {
            var channels = new List<PageSection>();
            // false marks each entry as an output channel.
            CoreInterop.AudioDriver_EnumOutputChannels(GetHandle(), new ChannelEnumerator((index, name) => channels.Add(new PageSection(this, false, index, name))));
            cachedNamedItems = channels.ToArray();
        }
        return cachedNamedItems;
    }

    public void ShowControlPanel(nint parentWindow) {
        // Passes the parent window handle with code 2; HasControlPanel tells whether the driver
        // reports a panel.
        MakeArgument(2, parentWindow);
    }

    public bool HasControlPanel() {
        return (flags & DeviceFlags.ControlPanel) != 0;
    }

    public bool SupportsReset() {
        return (flags & DeviceFlags.Reset) != 0;
    }

    public int GetSampleRate() {
        return selectedIndex;
    }

    public void SetSampleRate(int value) {
        // The field is set before the value goes to the native side, so GetSampleRate returns the
        // requested rate, while QuerySampleRate asks the driver.
        MakeArgument(3, selectedIndex = value);
    }

    public int GetLatency() {
        // Queried on every call, not cached.
        return (int)(IntPtr)MakeArgument(4);
    }

    public int QuerySampleRate() {
        return ((IntPtr)MakeArgument(5)).ToInt32();
    }

    public int GetBufferSize() {
        return limit;
    }

    public void SetBufferSize(int value) {
        // Same pattern as SetSampleRate: GetBufferSize returns the requested size, and
        // QueryBufferSize asks the driver.
        MakeArgument(6, limit = value);
    }

    public int QueryBufferSize() {
        return ((IntPtr)MakeArgument(7)).ToInt32();
    }

    public int GetDefaultBufferSize() {
        return capacity;
    }

    public void Reset() {
        MakeArgument(8);
    }

    /// <summary>
    /// One input or output channel of the owning session; only SetEnabled reaches the native
    /// driver, and order is kept locally.
    /// </summary>
    public sealed class PageSection {
        private AudioSession owner;
        /// <summary>
        /// true for channels from GetInputChannels and false for outputs; IsInput returns it and
        /// SetEnabled forwards it.
        /// </summary>
        private bool isWritable;
        private int index;
        private string name;
        private bool enabledState;
        private int order;

        public PageSection(AudioSession owner, bool isWritable, int index, string name) {
            this.owner = owner;
            this.isWritable = isWritable;
            this.index = index;
            this.name = name;
            // Channels start out enabled locally, and the native side is told nothing until
            // SetEnabled changes the value.
            enabledState = true;
        }

        public bool IsInput() {
            return isWritable;
        }

        public int GetIndex() {
            return index;
        }

        public string GetName() {
            return name;
        }

        public bool IsEnabled() {
            return enabledState;
        }

        public void SetEnabled(bool enabled) {
            // Calling with the current value makes no native call.
            if (enabledState == enabled)
                return;

            enabledState = enabled;
            CoreInterop.AudioDriver_EnableChannel(owner.GetHandle(), isWritable, index, enabled);
        }

        public int GetOrder() {
            return order;
        }

        public void SetOrder(int value) {
            // Order is stored only on this object, so it is lost when the session rebuilds its
            // channel cache.
            order = value;
        }
    }
}

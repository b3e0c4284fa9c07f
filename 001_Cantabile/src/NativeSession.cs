/*
 * Wraps a native plugin object reached through a handle. The constructor picks one of two
 * CoreInterop constructors depending on the path, attaches the handle, routes native callbacks
 * into managed events, and wraps the object's channel sub-objects. Most members forward to
 * MakeArgument or the Get/Set option helpers with numeric selectors and cast the result. A few
 * values live only on the managed side: the updating, loading and suspended flags, the mode, the
 * flag, and two playback handles. Static helpers split "path>argument" strings, read big-endian
 * preset headers and enumerate classes.
 */
using System;
using System.Collections.Generic;
using System.IO;

public sealed class NativeSession : AttachableObject, AudioNode, ILabelSource
{
    public static bool AllowNativeLoad;

    // Construction
    public NativeSession(string path)
    {
        IntPtr handle;
        int hr;
        if (GetPathPart(path).EndsWith(".ctblsrc", StringComparison.InvariantCultureIgnoreCase))
        {
            if (!AllowNativeLoad)
                throw new InvalidOperationException("Test page mounts not supported in this version");

            var classId = Guid.Parse(GetArgumentPart(path));
            handle = CoreInterop.Vst3Plugin_construct(GetPathPart(path), classId, out hr);
        }
        else
        {
            handle = CoreInterop.Vst2Plugin_construct(path, out hr);
        }
        if (handle == IntPtr.Zero)
        {
            throw new InvalidOperationException(string.Format(Localizer.Localize("Room mounting failed for mount point '{0}'.\nFailure reason: {1} (0x{2:x8})."), path, CoreInterop.GetErrorString(hr), hr));
        }

        // Setup native object
        AttachHandle(handle);

        // Set the name
        SetLabel(Path.GetFileNameWithoutExtension(GetPathPart(path)));

        // Wrap native events
        _onNativeClosed = new Action(() => Closed?.Invoke());
        MakeArgument(30, _onNativeClosed);

        _onNativeUpdated = new Action(OnNativeUpdated);
        MakeArgument(31, _onNativeUpdated);

        _onNativeLevel = new ChannelLevelHandler(OnNativeLevel);
        MakeArgument(29, _onNativeLevel);

        _onNativeState = new Action(RaiseState);
        MakeArgument(32, _onNativeState);

        // Wrap channels
        int count = (int)MakeArgument(38);
        for (int i = 0; i < count; i++)
            _channels.Add(new BindableHandle(this, MakeArgument(41, i)));

        count = (int)MakeArgument(37);
        for (int i = 0; i < count; i++)
            _auxChannels.Add(new NativeObject2(this, MakeArgument(42, i)));
    }

    // Event binding
    Action _onNativeClosed;
    Action _onNativeUpdated;
    ChannelLevelHandler _onNativeLevel;
    Action _onNativeState;

    private event Action Closed;
    private event Action Updated;
    private event Action<int, float> LevelChanged;
    private event Action<bool> StateChanged;

    // Internal state
    AudioNode _parentHost;
    List<BindableHandle> _channels = new List<BindableHandle>();
    List<NativeObject2> _auxChannels = new List<NativeObject2>();
    /// <summary>
    /// Set while OnNativeUpdated or SeekTo runs, so handlers can check IsUpdating to tell
    /// native-driven changes apart.
    /// </summary>
    bool _isUpdating;
    bool _suspended;
    bool _loading;
    PlaybackMode _mode = PlaybackMode.Unknown;
    IPlaybackHandle _primaryHandle;
    IPlaybackHandle _secondaryHandle;
    bool _flagged;

    /// <summary>
    /// The earlier flag is saved and restored, so a nested call leaves the outer state intact.
    /// Updated is raised first, then every level is replayed through LevelChanged.
    /// </summary>
    private void OnNativeUpdated()
    {
        bool wasUpdating = _isUpdating;
        _isUpdating = true;

        Updated?.Invoke();

        for (int i = 0; i < GetLevelCount(); i++)
            OnNativeLevel(i, GetLevel(i));

        _isUpdating = wasUpdating;
    }

    private void OnNativeLevel(int index, float value)
    {
        LevelChanged?.Invoke(index, value);
    }

    public void RaiseState(bool value)
    {
        StateChanged?.Invoke(value);
    }

    /// <summary>
    /// This overload is the one bound to the native state callback, and it always reports false.
    /// </summary>
    public void RaiseState()
    {
        RaiseState(false);
    }

    public void AddClosedHandler(Action handler)
    {
        Closed += handler;
    }

    public void RemoveClosedHandler(Action handler)
    {
        Closed -= handler;
    }

    public void AddUpdatedHandler(Action handler)
    {
        Updated += handler;
    }

    public void RemoveUpdatedHandler(Action handler)
    {
        Updated -= handler;
    }

    public void AddLevelHandler(Action<int, float> handler)
    {
        LevelChanged += handler;
    }

    public void RemoveLevelHandler(Action<int, float> handler)
    {
        LevelChanged -= handler;
    }

    public void AddStateHandler(Action<bool> handler)
    {
        StateChanged += handler;
    }

    public void RemoveStateHandler(Action<bool> handler)
    {
        StateChanged -= handler;
    }

    public override void Dispose()
    {
        ReleaseHandles();
        base.Dispose();
    }

    /// <summary>
    /// Releases both handles, when set, but keeps the references in place.
    /// </summary>
    public void ReleaseHandles()
    {
        _primaryHandle?.Release();
        _secondaryHandle?.Release();
    }

    public void ResetHandles()
    {
        _primaryHandle?.Pause();
        _secondaryHandle?.Pause();
    }

    // Host
    public AudioNode GetParentHost()
    {
        return _parentHost;
    }

    /// <summary>
    /// A null host is sent to the native side as IntPtr.Zero.
    /// </summary>
    public void SetParentHost(AudioNode host)
    {
        _parentHost = host;
        MakeArgument(2, host == null ? IntPtr.Zero : host.GetNativeHandle());
    }

    // Channels
    public int GetTrackCount() => (int)MakeArgument(4);
    public int GetBusCount() => (int)MakeArgument(5);

    /// <summary>
    /// An empty native name falls back to a 1-based "Channel n". GetChannelLabel trims first, so a
    /// whitespace-only label also falls back, while this method returns it unchanged.
    /// </summary>
    public string GetChannelName(int index)
    {
        string name = GetStringOption(49, index);
        if (string.IsNullOrEmpty(name))
            return string.Format(Localizer.Localize("Channel {0}"), index + 1);
        return name;
    }

    public string GetChannelLabel(int index)
    {
        string name = GetStringOption(50, index).Trim();
        if (string.IsNullOrEmpty(name))
            return string.Format(Localizer.Localize("Channel {0}"), index + 1);
        return name;
    }

    public string GetProgramName() => GetStringOption(51, 0);
    public string GetCreatorName() => GetStringOption(52, 0);
    public string GetProductName() => GetStringOption(53, 0);

    /// <summary>
    /// Output counts the second wrapped list and input counts the first, both fixed at
    /// construction.
    /// </summary>
    public int GetChannelTotal(bool output)
    {
        return output ? _auxChannels.Count : _channels.Count;
    }

    /// <summary>
    /// The callback fills the local during the native call. If it never fires, the default
    /// ChannelDetail is returned.
    /// </summary>
    public ChannelDetail GetChannelDetail(bool output, int index)
    {
        ChannelDetail detail = default(ChannelDetail);
        CoreInterop.Plugin_GetMidiPortInfo(GetHandle(), output, index, new ChannelDetailCallback(d => detail = d));
        return detail;
    }

    /// <summary>
    /// A linear scan that makes one native query per index; it returns -1 when no name matches
    /// exactly.
    /// </summary>
    public int FindChannelIndex(bool output, string name)
    {
        for (int i = 0; i < GetChannelTotal(output); i++)
        {
            if (GetChannelDetail(output, i).Name == name)
                return i;
        }
        return -1;
    }

    public int GetSlotCount(bool output) => (int)MakeArgument(output ? 39 : 40);

    public ParameterInfo2 GetParameterInfo(bool output, int index)
    {
        ParameterInfo2 info = default(ParameterInfo2);
        CoreInterop.Plugin_GetAudioPortInfo(GetHandle(), output, index, new AudioPortInfo(p => info = p));
        return info;
    }

    public BindableHandle GetChannel(int index) => _channels[index];
    public NativeObject2 GetAuxChannel(int index) => _auxChannels[index];

    // State
    public bool IsBypassed() => (int)MakeArgument(6) != 0;
    public bool IsLatched() => (int)MakeArgument(7) != 0;
    public int GetLatency() => (int)MakeArgument(9);
    public int GetOffset() => (int)MakeArgument(10);

    /// <summary>
    /// The flag is set to false afterwards instead of being restored to its earlier value.
    /// </summary>
    public void SeekTo(int position)
    {
        _isUpdating = true;
        MakeArgument(11, position);
        _isUpdating = false;
    }

    public bool IsUpdating() => _isUpdating;

    /// <summary>
    /// The parameter values of a program: the plugin is switched to it for the read and then back
    /// to the current program.
    /// </summary>
    public unsafe float[] GetProgramParameters(int program)
    {
        // The switch is skipped when the requested program is already current.
        int current = GetOffset();
        if (program != current)
            SeekTo(program);
        // The count is read after switching, so it matches the program being read. The fixed block
        // pins the array while the native code writes into it.
        var values = new float[GetLevelCount()];
        fixed (float* p = values)
            CoreInterop.Plugin_GetAllParameters(GetHandle(), values.Length, p);
        if (program != current)
            SeekTo(current);
        return values;
    }

    // Levels
    public int GetLevelCount() => (int)MakeArgument(13);
    public float GetLevel(int index) => GetFloatOption(14, index);

    public void SetLevel(int index, float value, bool notify)
    {
        CoreInterop.Plugin_SetParameterValue(GetHandle(), index, value, notify);
    }

    public bool HasFlag(int index) => MakeArgument(15, index) != IntPtr.Zero;

    // Metadata
    public void SetTitle(string title) => MakeArgument(16, title);
    public void SetArtist(string artist) => MakeArgument(17, artist);
    public byte[] GetTitleBlob() => GetBytesOption(18);
    public byte[] GetArtistBlob() => GetBytesOption(19);
    public byte[] GetAlbumBlob() => GetBytesOption(20);

    // Loading
    public bool IsBusy() => _suspended || _loading;

    public void SetSuspended(bool suspended)
    {
        _suspended = suspended;
    }

    public bool IsLoading() => _loading;

    /// <summary>
    /// _loading is true only for the duration of the native call, and finally clears it even when
    /// the call throws.
    /// </summary>
    public void LoadFromPath(string path)
    {
        _loading = true;
        try
        {
            MakeArgument(21, path);
        }
        finally
        {
            _loading = false;
        }
    }

    public void LoadFromBytes(byte[] data)
    {
        _loading = true;
        try
        {
            SetBytesOption(22, data);
        }
        finally
        {
            _loading = false;
        }
    }

    public string GetErrorText() => GetStringOption(23, 0);
    public string GetWarningText() => GetStringOption(24, 0);
    public ResultCode GetResultCode() => (ResultCode)(int)MakeArgument(25);
    public bool IsReady() => (int)MakeArgument(26) != 0;
    public bool IsPlaying() => (int)MakeArgument(27) != 0;
    public bool IsPaused() => (int)MakeArgument(28) != 0;
    public string GetMetadataText() => GetStringOption(44, 0);

    public void SetPresetName(string name)
    {
        MakeArgument(36, name);
        RaiseState();
    }

    // Labels
    public string GetLabel(int index) => GetStringOption(45, index);

    /// <summary>
    /// Indexes outside 0..GetLevelCount()-1 give null without asking the native side.
    /// </summary>
    public string GetLabelOrNull(int index)
    {
        if (index < 0 || index >= GetLevelCount())
            return null;
        return GetStringOption(46, index).Trim();
    }

    public string GetShortName(int index) => GetStringOption(47, index).Trim();
    public string GetLongName(int index) => GetStringOption(48, index).Trim();

    IntPtr AudioNode.GetNativeHandle() => MakeArgument(0);
    int AudioNode.GetChannelCount() => GetBusCount();

    IntPtr ILabelSource.GetNativeHandle() => MakeArgument(1);

    string ILabelSource.GetText(int index)
    {
        // A null label formats as empty, so an out-of-range index 5 yields "5: ".
        return string.Format("{0}: {1}", index, GetLabelOrNull(index));
    }

    IEnumerable<KeyValuePair<int, string>> ILabelSource.EnumerateEntries()
    {
        for (int i = 0; i < GetLevelCount(); i++)
            yield return new KeyValuePair<int, string>(i, GetLabelOrNull(i));
    }

    // Preset headers
    public static uint ReadUInt32BigEndian(byte[] data, int offset)
    {
        return (uint)data[offset] << 24 | (uint)data[offset + 1] << 16 | (uint)data[offset + 2] << 8 | data[offset + 3];
    }

    /// <summary>
    /// Null data gives 0. Otherwise the word at offset 0 must match the expected magic and the word
    /// at 8 must be one of five accepted kinds, and the word at 16 is returned. Any data shorter
    /// than 20 bytes throws on the index.
    /// </summary>
    public static uint ReadHeaderVersion(byte[] data)
    {
        if (data == null)
            return 0;

        if (ReadUInt32BigEndian(data, 0) != 1130589771u)
            throw new InvalidDataException(Localizer.Localize("Invalid preset data"));

        uint kind = ReadUInt32BigEndian(data, 8);
        if (kind != 1182286699u && kind != 1182286443u && kind != 1179665256u && kind != 1178747752u && kind != 1178747745u)
            throw new InvalidDataException(Localizer.Localize("Unsupported preset format"));

        return ReadUInt32BigEndian(data, 16);
    }

    public bool IsSeekable() => (int)MakeArgument(8) != 0;

    public NativeBridge GetDocument()
    {
        // A new wrapper is built on each call, and a zero pointer gives null.
        IntPtr p = MakeArgument(33);
        if (p == IntPtr.Zero)
            return null;
        return new NativeBridge(this, p);
    }

    public bool IsMonitoring() => (int)MakeArgument(34) != 0;

    // Mode
    public PlaybackMode GetMode() => _mode;

    /// <summary>
    /// The managed copy answers GetMode, and the native side receives it as an int.
    /// </summary>
    public void SetMode(PlaybackMode mode)
    {
        _mode = mode;
        MakeArgument(35, (int)mode);
    }

    // Playback handles
    public IPlaybackHandle GetPrimaryHandle() => _primaryHandle;

    public void SetPrimaryHandle(IPlaybackHandle handle)
    {
        _primaryHandle = handle;
    }

    public IPlaybackHandle GetSecondaryHandle() => _secondaryHandle;

    public void SetSecondaryHandle(IPlaybackHandle handle)
    {
        _secondaryHandle = handle;
    }

    /// <summary>
    /// Returns whatever CoreInterop.DefaultVstPluginPath gives.
    /// </summary>
    public static string GetNativeVersion()
    {
        return CoreInterop.DefaultVstPluginPath();
    }

    /// <summary>
    /// Splits at the first '&gt;'. Example: "a.ctblsrc&gt;x" gives "a.ctblsrc" here and "x" from
    /// GetArgumentPart. Without '&gt;' this returns the whole path and GetArgumentPart returns
    /// null.
    /// </summary>
    public static string GetPathPart(string path)
    {
        var idx = path.IndexOf('>');
        if (idx >= 0)
            return path.Substring(0, idx);
        return path;
    }

    public static string GetArgumentPart(string path)
    {
        var idx = path.IndexOf('>');
        if (idx >= 0)
            return path.Substring(idx + 1);
        return null;
    }

    /// <summary>
    /// Does nothing unless AllowNativeLoad is set. The collector is passed to the native
    /// enumeration, and a nonzero result throws with the native error text.
    /// </summary>
    public static void ApplyProfile(string path, PluginClassCollector collector)
    {
        if (!AllowNativeLoad)
            return;

        int hr = CoreInterop.Vst3Plugin_enumerateClasses(path, collector);
        if (hr != 0)
        {
            throw new InvalidOperationException(string.Format(Localizer.Localize("Unmount failed.\nFailure reason: {0}."), CoreInterop.GetErrorString(hr)));
        }
    }

    /// <summary>
    /// Requires a successful load result. The descriptor is filled by a callback during the native
    /// call.
    /// </summary>
    public Descriptor FetchDescriptor()
    {
        if (GetResultCode() != ResultCode.Success)
            throw new InvalidOperationException("Plugin not loaded");

        Descriptor descriptor = default(Descriptor);
        CoreInterop.Vst2Plugin_GetPluginInfo(GetHandle(), new DescriptorCallback(d => descriptor = d));
        return descriptor;
    }

    public List<ItemInfo> FetchItems()
    {
        if (GetResultCode() != ResultCode.Success)
            throw new InvalidOperationException("Plugin not loaded");

        var items = new List<ItemInfo>();
        // Items are added in the order the native side reports them.
        CoreInterop.Vst2Plugin_EnumShellPlugins(GetHandle(), new ItemCallback(item => items.Add(item)));
        return items;
    }

    public bool IsFlagged() => _flagged;

    public void SetFlagged(bool flagged)
    {
        // The assignment expression stores the flag and passes the same value to the native side
        // in one step.
        MakeArgument(43, _flagged = flagged);
    }

    /// <summary>
    /// The session calls Release from Dispose/ReleaseHandles and Pause from ResetHandles.
    /// </summary>
    public interface IPlaybackHandle
    {
        void Release();
        void Close2();
        void Pause();
    }
}

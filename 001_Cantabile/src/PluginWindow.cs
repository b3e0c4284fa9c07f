/*
 * Wraps a native plugin-window handle created in the constructor. Each setter caches its value in
 * a field and forwards it through MakeArgument under a fixed index. Getters return only the cached
 * field. Highlighted, enabled and scale are forwarded only when they change, while host, title,
 * subtitle and active are forwarded on every call.
 */
using System;

public sealed class PluginWindow : AttachableObject, AudioNode
{
    public PluginWindow()
        : base(CoreInterop.Interop_Construct(HandleKind.PluginWindow, IntPtr.Zero))
    {
    }

    public HostTransport GetHost()
    {
        return _host;
    }

    public void SetHost(HostTransport host)
    {
        _host = host;
        // A null host is sent as IntPtr.Zero, and any other host is sent as its handle.
        MakeArgument(1, GetHost() == null ? IntPtr.Zero : GetHost().GetHandle());
    }

    public string GetTitle()
    {
        return _title;
    }

    public void SetTitle(string value)
    {
        MakeArgument(2, _title = value);
    }

    public string GetSubtitle()
    {
        return _subtitle;
    }

    public void SetSubtitle(string value)
    {
        MakeArgument(3, _subtitle = value);
    }

    public bool GetActive()
    {
        return _active;
    }

    public void SetActive(bool value)
    {
        MakeArgument(4, _active = value);
    }

    public bool GetHighlighted()
    {
        return _highlighted;
    }

    public void SetHighlighted(bool value)
    {
        // Skipping equal values avoids a redundant native call. SetEnabled and SetScale follow the
        // same pattern.
        if (_highlighted != value)
        {
            _highlighted = value;
            MakeArgument(5, _highlighted);
        }
    }

    public bool GetEnabled()
    {
        return _enabled;
    }

    public void SetEnabled(bool value)
    {
        if (_enabled != value)
        {
            _enabled = value;
            MakeArgument(7, _enabled);
        }
    }

    public float GetScale()
    {
        return _scale;
    }

    public void SetScale(float value)
    {
        if (_scale != value)
        {
            _scale = value;
            MakeArgument(6, _scale);
        }
    }

    IntPtr AudioNode.GetNativeHandle()
    {
        // The AudioNode handle comes from MakeArgument with index 0, an index that none of the
        // setters use.
        return MakeArgument(0);
    }

    int AudioNode.GetChannelCount()
    {
        return 1;
    }

    HostTransport _host;
    string _title;
    string _subtitle;
    bool _active;
    bool _highlighted;
    /// <summary>
    /// Because of these defaults, a first SetEnabled(true) or SetScale(1f) on a new window sends
    /// nothing to the native side.
    /// </summary>
    bool _enabled = true;
    float _scale = 1f;
}

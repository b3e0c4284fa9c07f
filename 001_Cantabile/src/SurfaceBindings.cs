/*
 * Exposes a fixed set of host commands and two object values to the binding system under the
 * static ContextKey. Command values arrive through SetBindingValue and go to the HostController,
 * while the host's stopped and closing events go back out through NotifyDocuments. Each time the
 * host reports its enabled MIDI routes, OnEnabledItemsChanged packs their key range colors into a
 * byte array and notifies the SubscriptionTable only when the bytes changed. Each Text listener
 * gets a ValueSubscription that renders a parsed template expression and pushes the text to that
 * listener on every change.
 */
using Cantabile;
using System;
using System.Collections.Generic;

/// <summary>
/// Exposes host audio commands and key range colors as bindings
/// </summary>
internal sealed class SurfaceBindings : IBindingSource, IBindingTarget, BindingSource, IBindingRangeProvider, IValueProvider, IKeystrokeBinding
{
    /// <summary>
    /// Numeric ids shared by ListBindingPoints, SetBindingValue, GetObjectValue and the
    /// notifications; 0 to 3 are commands, 4 and 5 are object values.
    /// </summary>
    private enum BindingId
    {
        Start = 0,
        Restart = 1,
        Stop = 2,
        Close = 3,
        KeyRangeColors = 4,
        Text = 5,
    }

    private HostController _host;
    /// <summary>
    /// Three bytes per enabled route: color, then lowest key, then highest key. It is null until
    /// the first OnEnabledItemsChanged call.
    /// </summary>
    private byte[] _keyRangeColors;
    private SubscriptionTable _subscriptions = new SubscriptionTable();
    private List<ValueSubscription> _valueSubscriptions = new List<ValueSubscription>();

    public SurfaceBindings(HostController host)
    {
        _host = host;
        // The host holds references to this instance's handler methods from construction on.
        _host.AddStoppedHandler(OnStopped);
        _host.AddClosingHandler(OnClosing);
        _host.AddEnabledItemsHandler(new Action<List<MidiRoute>>(OnEnabledItemsChanged));
    }

    /// <summary>
    /// Used both as the stored binding name and as the key passed to NotifyDocuments.
    /// </summary>
    public static string ContextKey = StringTable2.GetString(-1952063081);

    string IBindingSource.GetStoredName()
    {
        return ContextKey;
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
        return AppInfo.HasEdition(FeatureFlag.Bindings);
    }

    bool IBindingSource.CanBindAsTarget()
    {
        return true;
    }

    int IBindingSource.GetIndexLevelCount()
    {
        // With no index levels, the three level methods below throw, and ResolveBindingPoints
        // returns this same instance whatever indices it gets.
        return 0;
    }

    string IBindingSource.GetIndexLevelName(int level)
    {
        throw new NotSupportedException();
    }

    IEnumerable<int> IBindingSource.GetIndexLevelValues(int level)
    {
        throw new NotSupportedException();
    }

    string IBindingSource.GetIndexValueText(int level, int value)
    {
        throw new NotSupportedException();
    }

    BindingSource IBindingSource.ResolveBindingPoints(int[] indices)
    {
        return this;
    }

    IBindingSource BindingSource.GetResolvedFrom()
    {
        return this;
    }

    public string GetBindingDisplayName()
    {
        return Localizer.Localize(StringTable2.GetString(-1952063101));
    }

    public string GetPickerDescription(bool state)
    {
        return Localizer.Localize(StringTable2.GetString(-1952063050));
    }

    public IEnumerable<BindingPoint> ListBindingPoints(bool asSource, bool includeOptional)
    {
        // The two sets differ. With includeOptional, the four commands with ids 0 to 3 are listed.
        // Otherwise the list holds Stop and Close under other display text, plus the two object
        // points, of which Text takes a string expression parameter.
        if (includeOptional)
        {
            yield return new BindingPoint(0, StringTable2.GetString(-1952063294), Localizer.Localize(StringTable2.GetString(-1952063259)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(1, StringTable2.GetString(-1952063355), Localizer.Localize(StringTable2.GetString(-1952063311)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(2, StringTable2.GetString(-1952063140), Localizer.Localize(StringTable2.GetString(-1952063159)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(3, StringTable2.GetString(-1952063116), Localizer.Localize(StringTable2.GetString(-1952063131)), BindingPointKind.Command, BindingPointParameterKind.None);
        }
        else
        {
            yield return new BindingPoint(2, StringTable2.GetString(-1952063140), Localizer.Localize(StringTable2.GetString(-1952063211)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(3, StringTable2.GetString(-1952063116), Localizer.Localize(StringTable2.GetString(-1952063171)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(4, StringTable2.GetString(-1952063186), Localizer.Localize(StringTable2.GetString(-1952063013)), BindingPointKind.Object, BindingPointParameterKind.None);
            yield return new BindingPoint(5, StringTable2.GetString(-1952063034), Localizer.Localize(StringTable2.GetString(-1952062993)), BindingPointKind.Object, BindingPointParameterKind.StringExpression);
        }
    }

    public IEnumerable<string> EnumerateNames()
    {
        yield break;
    }

    public void SetBindingValue(int id, float value, uint flags, int extra)
    {
        // Only the id picks the action; value, flags and extra are not read. Start and Restart
        // both restart audio, and ids 4, 5 or any other number leave the switch with no effect.
        switch ((BindingId)id)
        {
            case BindingId.Start:
            case BindingId.Restart:
                _host.RestartAudio();
                return;

            case BindingId.Stop:
                _host.NotifyStopped();
                return;

            case BindingId.Close:
                _host.CloseDocument();
                return;
        }
    }

    public float GetBindingValue(int id)
    {
        throw new NotSupportedException(StringTable2.GetString(-1952063067));
    }

    public FloatRange GetBindingRange(int id)
    {
        throw new NotSupportedException(StringTable2.GetString(-1952061870));
    }

    public SubscriptionTable Notifier()
    {
        return _subscriptions;
    }

    public object GetObjectValue(int id)
    {
        // KeyRangeColors returns the current array itself, which is null before any route update.
        // Text returns an empty string; rendered text reaches listeners only through
        // ValueSubscription. Other ids throw.
        switch ((BindingId)id)
        {
            case BindingId.KeyRangeColors:
                return _keyRangeColors;

            case BindingId.Text:
                return string.Empty;

            default:
                throw new NotSupportedException(StringTable2.GetString(-1952061835));
        }
    }

    private void OnEnabledItemsChanged(List<MidiRoute> routes)
    {
        // Example: two routes with colors Auto and 3 and ranges 36..59 and 60..84 give [c, 36, 59,
        // 3, 60, 84]. Here c is the Color of the target found through the route owner's host, or 0
        // if none is found.
        var data = new List<byte>();
        foreach (var route in routes)
        {
            if (route.GetKeyRangeColor() == BasicColor.Auto)
            {
                var target = route.GetOwner().GetHost().FindObject(route.GetTargetKind(), route.GetTargetName());
                if (target != null)
                {
                    data.Add((byte)target.Color);
                }
                else
                {
                    data.Add((byte)0);
                }
            }
            else
            {
                data.Add((byte)route.GetKeyRangeColor());
            }
            data.Add((byte)route.KeyRangeMin);
            data.Add((byte)route.KeyRangeMax);
        }

        // A fresh array is never null, so the first call notifies even with no routes, because an
        // empty array does not equal null.
        var old = _keyRangeColors;
        _keyRangeColors = data.ToArray();
        if (!ArraysEqual(_keyRangeColors, old))
        {
            _subscriptions.Notify((int)BindingId.KeyRangeColors);
        }
    }

    private bool ArraysEqual(byte[] a, byte[] b)
    {
        // Two nulls are equal and one null is not; otherwise the lengths and then each byte must
        // match.
        if (a == null && b == null)
            return true;
        if (a == null || b == null)
            return false;
        if (a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
                return false;
        }
        return true;
    }

    void IKeystrokeBinding.AddListener(int id, string expression, ITriggerable listener)
    {
        // Only the Text id registers a listener; other ids are ignored. The subscription is stored
        // before Attach runs.
        if (id == (int)BindingId.Text)
        {
            var subscription = new ValueSubscription(this, expression, listener);
            _valueSubscriptions.Add(subscription);
            subscription.Attach();
        }
    }

    void IKeystrokeBinding.RemoveListener(ITriggerable listener)
    {
        // Walks backwards so RemoveAt does not shift entries not yet visited. It removes every
        // subscription whose listener is the same reference, duplicates included.
        for (int i = _valueSubscriptions.Count - 1; i >= 0; i--)
        {
            var subscription = _valueSubscriptions[i];
            if (subscription.Listener == listener)
            {
                subscription.Detach();
                _valueSubscriptions.RemoveAt(i);
            }
        }
    }

    private void OnStopped()
    {
        // The numbers 2 and 3 passed here equal BindingId.Stop and BindingId.Close.
        _host.NotifyDocuments(ContextKey, 2, 0);
    }

    private void OnClosing()
    {
        _host.NotifyDocuments(ContextKey, 3, 0);
    }

    private sealed class ValueSubscription
    {
        public ITriggerable Listener;
        private SurfaceBindings _owner;
        private string _expression;
        private object _handle;

        public ValueSubscription(SurfaceBindings owner, string expression, ITriggerable listener)
        {
            _owner = owner;
            Listener = listener;
            _expression = expression;
        }

        /// <summary>
        /// Parses the expression and subscribes a callback that re-renders the text and triggers
        /// the listener on each change. It then triggers once right away so the listener starts
        /// with the current text.
        /// </summary>
        public void Attach()
        {
            var template = HostController.GetInstance().GetAudioEngine().GetBindingTemplate();
            _handle = template.Parse(_expression);
            template.Subscribe(_handle, () =>
            {
                string text = template.Render(_handle, null);
                Listener.Trigger(text);
            });
            Listener.Trigger(template.Render(_handle, null));
        }

        public void Detach()
        {
            HostController.GetInstance().GetAudioEngine().GetBindingTemplate().Unsubscribe(_handle, null);
        }
    }
}

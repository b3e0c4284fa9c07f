/*
 * Presents one slot of the current song as a binding target and source. A slot is located by rack
 * index, where 0 means the song itself, and slot index. The slot is looked up fresh on each get or
 * set. While there are subscribers, the binding listens to engine state and to the slot's content
 * changes. It also caches the last seen values, so subscribers are notified only for binding
 * points whose value actually changed. Numeric ids link the points listed, the values read and
 * written, and the notifications sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;
using Cantabile.Core;

/// <summary>
/// Exposes the binding points of a slot in the current song
/// </summary>
internal sealed partial class TrackBinding : IBindingTarget, BindingSource, IValueProvider, IBindingRangeProvider, IEngineStateListener
{
    private IPluginControlSurface _slot;
    private PluginDescriptor2 _descriptor;
    private HostController _controller;
    private int _rackIndex;
    private int _slotIndex;
    private string _category;
    private string _name;
    private string _description;
    private SubscriptionTable _subscriptions = new SubscriptionTable();
    /// <summary>
    /// The numeric caches start at -1000, so the first refresh, where a missing slot reports 0 or
    /// 1, registers a change and notifies. The string caches start null, so even empty strings
    /// count as a change.
    /// </summary>
    private float _gain = -1000f;
    private float _pan = -1000f;
    private float _fade = -1000f;
    private float _position = -1000f;
    private float _speed = -1000f;
    private int _fileIndex = -1000;
    private int _fileCount = -1000;
    private BasicColor _color = BasicColor.Auto;

    public TrackBinding(PluginDescriptor2 descriptor, HostController controller, int rackIndex, int slotIndex)
    {
        _descriptor = descriptor;
        _controller = controller;
        _rackIndex = rackIndex;
        _slotIndex = slotIndex;
        _subscriptions.StateChanged = OnSubscriptionsChanged;
    }

    /// <summary>
    /// Runs when the subscriber set changes. Gaining subscribers registers for engine updates and
    /// binds to the current slot. Losing all subscribers only unregisters from the engine.
    /// </summary>
    private void OnSubscriptionsChanged()
    {
        if (_subscriptions.HasSubscribers())
        {
            HostController.GetInstance().AddObserver(this);
            AttachSlot(GetSlot());
            return;
        }

        HostController.GetInstance().RemoveObserver(this);
    }

    void IEngineStateListener.OnEngineStateChanged()
    {
        AttachSlot(GetSlot());
    }

    /// <summary>
    /// Binding to the same slot again does nothing. Otherwise the old handler is removed before the
    /// new one is added, so at most one slot calls back here. A refresh always follows, even when
    /// the new slot is null.
    /// </summary>
    private void AttachSlot(IPluginControlSurface slot)
    {
        if (_slot == slot)
            return;

        DetachSource();

        if (slot != null)
        {
            _slot = slot;
            _slot.AddContentChanged(OnSlotChanged);
        }

        OnSlotChanged();
    }

    protected void DetachSource()
    {
        if (_slot != null)
        {
            _slot.RemoveContentChanged(OnSlotChanged);
            _slot = null;
        }
    }

    /// <summary>
    /// Re-resolves the slot instead of using the cached one. Each cached value is compared and
    /// updated, and only its own id is notified. A missing slot reports 0, a speed of 1, and empty
    /// strings.
    /// </summary>
    private void OnSlotChanged()
    {
        var slot = GetSlot();

        float gain = slot != null ? slot.Gain : 0f;
        if (_gain != gain)
        {
            _gain = gain;
            _subscriptions.Notify(4);
        }

        float pan = slot != null ? slot.PanPosition : 0f;
        if (_pan != pan)
        {
            _pan = pan;
            _subscriptions.Notify(7);
        }

        float fade = slot != null ? slot.FadePosition : 0f;
        if (_fade != fade)
        {
            _fade = fade;
            _subscriptions.Notify(6);
        }

        float position = slot != null ? slot.PlaybackPosition : 0f;
        if (_position != position)
        {
            _position = position;
            _subscriptions.Notify(8);
        }

        float speed = slot != null ? slot.Speed : 1f;
        if (_speed != speed)
        {
            _speed = speed;
            _subscriptions.Notify(5);
        }

        // Both file caches are updated before any notification, so subscribers read consistent
        // values. An index change notifies ids 1 and 0. A count change alone notifies only id 0,
        // because that value is normalised against the count.
        int fileIndex = slot != null ? slot.SelectedFileIndex : 0;
        int fileCount = slot != null ? slot.FileCount : 0;
        bool indexChanged = fileIndex != _fileIndex;
        bool countChanged = fileCount != _fileCount;
        _fileCount = fileCount;
        _fileIndex = fileIndex;
        if (indexChanged)
            _subscriptions.Notify(1);
        if (indexChanged | countChanged)
            _subscriptions.Notify(0);

        string name = slot != null ? slot.Name : string.Empty;
        if (name != _name)
        {
            _name = name;
            _subscriptions.Notify(17);
        }

        string category = slot != null ? slot.Category : string.Empty;
        if (category != _category)
        {
            _category = category;
            _subscriptions.Notify(16);
        }

        string description = slot != null ? slot.Description : string.Empty;
        if (description != _description)
        {
            _description = description;
            _subscriptions.Notify(18);
        }

        BasicColor color = slot != null ? slot.Color : default(BasicColor);
        if (color != _color)
        {
            _color = color;
            _subscriptions.Notify(19);
        }
    }

    /// <summary>
    /// Racks are numbered from 1 and shown as they are, while slot indices are shown from 1. Slot
    /// index 0 of rack 2 displays as rack 2, slot 1.
    /// </summary>
    string BindingSource.GetBindingDisplayName()
    {
        {
            if (_rackIndex == 0)
                return string.Format(StringTable2.Get(-1952163555), _slotIndex + 1);

            return string.Format(StringTable2.Get(-1952163569), _rackIndex, _slotIndex + 1);
        }
    }

    string BindingSource.GetPickerDescription(bool full)
    {
        return Localizer.Localize(StringTable2.Get(-1952079013));
    }

    IBindingSource BindingSource.GetResolvedFrom()
    {
        return _descriptor;
    }

    /// <summary>
    /// Returns null when no song is loaded, and also when a rack is found but has no loaded rack.
    /// </summary>
    private IPluginControlSurface GetSlot()
    {
        var song = HostController.GetInstance().GetCurrentSong();
        if (song == null)
            return null;

        if (_rackIndex == 0)
            return EnumerableExtensions2.ElementAt(song.GetObjects().OfType<IPluginControlSurface>(), _slotIndex);

        // Rack index 1 selects the first RackHost2 in the song, so the index is shifted down by
        // one.
        var rack = EnumerableExtensions2.ElementAt(song.GetObjects().OfType<RackHost2>(), _rackIndex - 1);
        if (rack == null)
            return null;

        if (rack.GetLoadedRack() == null)
            return null;

        return EnumerableExtensions2.ElementAt(rack.GetLoadedRack().GetObjects().OfType<IPluginControlSurface>(), _slotIndex);
    }

    /// <summary>
    /// Lists the binding points in a fixed order. Transport commands and switches appear only with
    /// withTransport, and name, category and description only with withSelection. The colour point
    /// is always last, and unlike the others its label is not localised.
    /// </summary>
    IEnumerable<BindingPoint> BindingSource.ListBindingPoints(bool withSelection, bool withTransport)
    {
        yield return new BindingPoint(4, StringTable2.Get(-1952163311), Localizer.Localize(StringTable2.Get(-1952132733)), BindingPointKind.GainLevel, BindingPointParameterKind.None);
        yield return new BindingPoint(8, StringTable2.Get(-1952163729), Localizer.Localize(StringTable2.Get(-1952163742)), BindingPointKind.Float, BindingPointParameterKind.None);
        yield return new BindingPoint(7, StringTable2.Get(-1952163824), Localizer.Localize(StringTable2.Get(-1952131549)), BindingPointKind.Float, BindingPointParameterKind.None);
        yield return new BindingPoint(6, StringTable2.Get(-1952163830), Localizer.Localize(StringTable2.Get(-1952131448)), BindingPointKind.Float, BindingPointParameterKind.None);
        yield return new BindingPoint(5, StringTable2.Get(-1952163777), Localizer.Localize(StringTable2.Get(-1952131466)), BindingPointKind.Float, BindingPointParameterKind.None);

        if (withTransport)
        {
            yield return new BindingPoint(2, StringTable2.Get(-1952163789), Localizer.Localize(StringTable2.Get(-1952079459)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(3, StringTable2.Get(-1952163806), Localizer.Localize(StringTable2.Get(-1952079438)), BindingPointKind.Command, BindingPointParameterKind.None);
        }

        yield return new BindingPoint(0, StringTable2.Get(-1952163639), Localizer.Localize(StringTable2.Get(-1952163600)), BindingPointKind.Float, BindingPointParameterKind.None);
        yield return new BindingPoint(1, StringTable2.Get(-1952163691), Localizer.Localize(StringTable2.Get(-1952163655)), BindingPointKind.Index, BindingPointParameterKind.None);

        if (withSelection)
        {
            yield return new BindingPoint(17, StringTable2.Get(-1952163491), Localizer.Localize(StringTable2.Get(-1952163516)), BindingPointKind.Object, BindingPointParameterKind.None);
            yield return new BindingPoint(16, StringTable2.Get(-1952057854), Localizer.Localize(StringTable2.Get(-1952057801)), BindingPointKind.Object, BindingPointParameterKind.None);
            yield return new BindingPoint(18, StringTable2.Get(-1952103609), Localizer.Localize(StringTable2.Get(-1952083670)), BindingPointKind.Object, BindingPointParameterKind.None);
        }

        if (withTransport)
        {
            yield return new BindingPoint(9, StringTable2.Get(-1952055506), Localizer.Localize(StringTable2.Get(-1952055517)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(10, StringTable2.Get(-1952055340), Localizer.Localize(StringTable2.Get(-1952055352)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(11, StringTable2.Get(-1952055300), Localizer.Localize(StringTable2.Get(-1952055311)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(12, StringTable2.Get(-1952055318), Localizer.Localize(StringTable2.Get(-1952055398)), BindingPointKind.Switch, BindingPointParameterKind.None);
            yield return new BindingPoint(13, StringTable2.Get(-1952055419), Localizer.Localize(StringTable2.Get(-1952055366)), BindingPointKind.Switch, BindingPointParameterKind.None);
        }

        yield return new BindingPoint(19, StringTable2.Get(-1952163479), StringTable2.Get(-1952088030), BindingPointKind.Integer, BindingPointParameterKind.None);
    }

    /// <summary>
    /// Does nothing when the current song has no slot at this position. For a media player, the
    /// transport switch is handled first. The generic switch below then runs for every slot.
    /// </summary>
    void IBindingTarget.SetBindingValue(int id, float value, uint flags, int context)
    {
        var slot = GetSlot();
        if (slot == null)
            return;

        // Transport commands only apply to media players
        var player = (object)slot as MediaPlayerRack;
        if (player != null)
        {
            switch ((BindingId)id)
            {
                case BindingId.Stop:
                    player.StopTransport();
                    break;

                case BindingId.Pause:
                    player.PauseTransport();
                    break;

                case BindingId.Start:
                    player.StartTransport();
                    break;

                // A negative value picks pause or stop from the current transport state. A value
                // above 0.5 stops, and anything from 0 to 0.5 pauses.
                case BindingId.PauseSwitch:
                    if (value < 0)
                    {
                        if (player.GetTransportState() == TransportState.Playing)
                            player.PauseTransport();
                        else
                            player.StopTransport();
                    }
                    else if (value > 0.5f)
                    {
                        player.StopTransport();
                    }
                    else
                    {
                        player.PauseTransport();
                    }
                    break;

                // A negative value chooses by the current transport state. A value above 0.5
                // stops, and anything from 0 to 0.5 starts.
                case BindingId.StartSwitch:
                    if (value < 0)
                    {
                        if (player.GetTransportState() == TransportState.Playing)
                            player.StartTransport();
                        else
                            player.StopTransport();
                    }
                    else if (value > 0.5f)
                    {
                        player.StopTransport();
                    }
                    else
                    {
                        player.StartTransport();
                    }
                    break;
            }
        }

        switch ((BindingId)id)
        {
            case BindingId.SelectedFile:
                if (slot.FileCount < 1)
                    return;
                // Maps 0 to 1 onto 0 to FileCount-1, and the +0.49 nudges the value before the
                // cast truncates it. With 5 files, 0.5 gives 4*0.5+0.49=2.49, so index 2. A value
                // of 0.9 gives 4.09, so index 4.
                slot.SelectedFileIndex = (int)((slot.FileCount - 1) * value + 0.49);
                return;

            case BindingId.SelectedFileIndex:
                // The value is truncated, and an index outside the file range is ignored.
                int index = (int)value;
                if (index >= 0 && index < slot.FileCount)
                    slot.SelectedFileIndex = index;
                return;

            // Stepping stops at the first and last file and does not wrap.
            case BindingId.NextFile:
                if (slot.SelectedFileIndex + 1 < slot.FileCount)
                    slot.SelectedFileIndex = slot.SelectedFileIndex + 1;
                return;

            case BindingId.PreviousFile:
                if (slot.SelectedFileIndex > 0)
                    slot.SelectedFileIndex = slot.SelectedFileIndex - 1;
                return;

            case BindingId.Gain:
                slot.Gain = value;
                return;

            case BindingId.Position:
                slot.PlaybackPosition = value;
                return;

            case BindingId.Pan:
                slot.PanPosition = value;
                return;

            case BindingId.Fade:
                slot.FadePosition = value;
                return;

            case BindingId.Speed:
                slot.Speed = value;
                return;

            // Only 0 to 15 are accepted, and fractions truncate, so 3.7 becomes colour 3.
            case BindingId.Color:
                if (value >= 0 && value <= 15)
                    slot.Color = (BasicColor)(int)value;
                return;
        }
    }

    /// <summary>
    /// Returns 0 when there is no slot. An id with no numeric value, such as a command or a text
    /// point, throws.
    /// </summary>
    public float GetBindingValue(int id)
    {
        var slot = GetSlot();
        if (slot == null)
            return 0f;

        switch ((BindingId)id)
        {
            case BindingId.Gain:
                return slot.Gain;

            case BindingId.Position:
                return slot.PlaybackPosition;

            case BindingId.Pan:
                return slot.PanPosition;

            case BindingId.Fade:
                return slot.FadePosition;

            case BindingId.Speed:
                return slot.Speed;

            // Turns the index back into the 0 to 1 form that SetBindingValue accepts for the same
            // id.
            case BindingId.SelectedFile:
                return ParameterBinding.NormalizeValue(slot.SelectedFileIndex, slot.FileCount);

            case BindingId.SelectedFileIndex:
                return slot.SelectedFileIndex;

            case BindingId.Color:
                return (int)slot.Color;

            default:
                throw new NotImplementedException(StringTable2.Get(-1952163534));
        }
    }

    /// <summary>
    /// A missing slot yields an empty string for any id. With a slot, only category, name and
    /// description are valid.
    /// </summary>
    object IValueProvider.GetObjectValue(int id)
    {
        var slot = GetSlot();
        if (slot == null)
            return string.Empty;

        switch ((BindingId)id)
        {
            case BindingId.Category:
                return slot.Category;

            case BindingId.Name:
                return slot.Name;

            case BindingId.Description:
                return slot.Description;

            default:
                throw new NotImplementedException(StringTable2.Get(-1952163382));
        }
    }

    /// <summary>
    /// Only the ids listed here have a range, and any other id throws.
    /// </summary>
    public FloatRange GetBindingRange(int id)
    {
        switch ((BindingId)id)
        {
            case BindingId.Position:
                return new FloatRange(0f, 1f);

            case BindingId.Pan:
                return new FloatRange(-1f, 1f);

            case BindingId.Fade:
                return new FloatRange(-1f, 1f);

            case BindingId.Speed:
                return new FloatRange(-0.1f, 5f);

            case BindingId.SelectedFile:
                return new FloatRange(0f, 1f);

            case BindingId.Color:
                return new FloatRange(0f, 15f);

            default:
                throw new NotImplementedException(StringTable2.Get(-1952163432));
        }
    }

    /// <summary>
    /// Hands out the same table that OnSlotChanged notifies and whose subscriber changes drive
    /// OnSubscriptionsChanged.
    /// </summary>
    SubscriptionTable IBindingRangeProvider.Notifier() => GetBindings;

    public SubscriptionTable GetBindings
    {
        get { return _subscriptions; }
    }
}

/*
 * Exposes a MediaPlayerRack's transport and properties as bindable points: commands and values are
 * written through SetBindingValue, and values are read through GetBindingValue, GetObjectValue and
 * GetBindingRange. Subclasses supply the player, the route target and the label. The class listens
 * to HostController and to the player only while the SubscriptionTable has subscribers. On each
 * player event it compares fresh values with cached ones and notifies only the binding ids that
 * changed.
 */
using System;
using System.Collections.Generic;
using Cantabile;
using Cantabile.Core;

internal abstract class TransportControl : IBindingTarget, BindingSource, IValueProvider, IBindingRangeProvider, IEngineStateListener
{
    /// <summary>
    /// GetSource is called again on every event and every read or write, so the player can change
    /// without notice. A null result is handled throughout as "no player".
    /// </summary>
    protected abstract MediaPlayerRack GetSource();
    protected abstract IBindingSource GetRouteTarget();
    protected abstract string GetLabel();

    private MediaPlayerRack _currentPlayer;
    private bool _closed;

    /// <summary>
    /// These out-of-range starting values make the first comparison after attaching count as a
    /// change, so subscribers get an initial notification.
    /// </summary>
    private TransportState _lastTransportState = (TransportState)(-1000);
    private float _lastGain = -1000;
    private float _lastPanPosition = -1000;
    private float _lastFadePosition = -1000;
    private float _lastSpeed = -1000;
    private int _lastFileIndex = -1000;
    private int _lastFileCount = -1000;
    private int _lastEntryIndex = -1000;
    private int _lastEntryCount = -1000;
    /// <summary>
    /// Null means "not yet seen", so the first pass always notifies Solo and SoloControl whatever
    /// their value.
    /// </summary>
    private bool? _lastSolo;
    private bool? _lastSoloControl;

    /// <summary>
    /// Unlike the other caches, this one starts at a real value, so a player whose colour is Auto
    /// raises no Color notification on the first pass.
    /// </summary>
    private BasicColor _lastColor = BasicColor.Auto;
    private string _lastName;
    private string _lastFileName;
    private string _lastNotes;

    /// <summary>
    /// The notifier shared by all bindings. Its StateChanged callback is what turns listening on
    /// and off.
    /// </summary>
    private SubscriptionTable _statusUpdateHelper = new SubscriptionTable();

    /// <summary>
    /// The integer values are the binding ids handed to BindingPoint and received back in the
    /// get/set methods, so renumbering a member changes the id every consumer sees.
    /// </summary>
    private enum Bind
    {
        Stop = 0,
        Pause = 1,
        Start = 2,
        StopOrPause = 3,
        StopOrStart = 4,
        StartStop = 5,
        Solo = 6,
        HostSolo = 7,
        SoloControl = 8,
        Gain = 9,
        Speed = 10,
        FadePosition = 11,
        PanPosition = 12,
        FileSelection = 13,
        FileIndex = 14,
        NextFile = 15,
        PreviousFile = 16,
        PlayRangeSelection = 17,
        PlayRangeIndex = 18,
        NextPlayRange = 19,
        PreviousPlayRange = 20,
        ClearPlayRange = 21,
        FileName = 22,
        Name = 23,
        Notes = 24,
        IsPlaying = 25,
        IsPaused = 26,
        IsStopped = 27,
        State = 28,
        Color = 29,
    }

    public TransportControl()
    {
        // Wired in the constructor so that the first subscriber already triggers attachment.
        _statusUpdateHelper.StateChanged = BatchChangedCallback;
    }

    /// <summary>
    /// When subscribers exist, the control registers as an engine observer and attaches to the
    /// current source. SetSource then fires both change handlers, so new subscribers receive
    /// current values. When the last subscriber leaves, only the engine observer is removed. After
    /// Close, subscription changes are ignored.
    /// </summary>
    void BatchChangedCallback()
    {
        if (_closed)
            return;

        if (_statusUpdateHelper.HasSubscribers())
        {
            HostController.GetInstance().AddObserver(this);
            SetSource(GetSource());
        }
        else
        {
            HostController.GetInstance().RemoveObserver(this);
        }
    }

    /// <summary>
    /// The engine state can swap which player GetSource returns. SetSource ignores the call when
    /// the reference is unchanged.
    /// </summary>
    void IEngineStateListener.OnEngineStateChanged()
    {
        SetSource(GetSource());
    }

    /// <summary>
    /// Detaching before attaching keeps handlers on only one player. Both handlers run even when
    /// player is null, so the caches drop to their defaults (state default, gain 0, speed 1, empty
    /// strings) and subscribers are told.
    /// </summary>
    protected void SetSource(MediaPlayerRack player)
    {
        if (ReferenceEquals(_currentPlayer, player))
            return;

        DetachSource();
        if (player != null)
        {
            _currentPlayer = player;
            _currentPlayer.AddTransportStateChanged(TransportStateChanged);
            _currentPlayer.AddContentChanged(PlayerPropertyChanged);
        }

        TransportStateChanged();
        PlayerPropertyChanged();
    }

    protected void DetachSource()
    {
        if (_currentPlayer != null)
        {
            _currentPlayer.RemoveTransportStateChanged(TransportStateChanged);
            _currentPlayer.RemoveContentChanged(PlayerPropertyChanged);
            _currentPlayer = null;
        }
    }

    /// <summary>
    /// Setting _closed first stops BatchChangedCallback from re-adding the engine observer. The
    /// control is then resynchronised with whatever GetSource now returns.
    /// </summary>
    public void Close()
    {
        _closed = true;
        SetSource(GetSource());
    }

    /// <summary>
    /// default(TransportState) stands for stopped here, both when there is no player and in the
    /// IsStopped checks below.
    /// </summary>
    void TransportStateChanged()
    {
        // Get the player
        var player = GetSource();

        // Transport State
        TransportState transportState = player?.GetTransportState() ?? default(TransportState);
        // The state is unchanged, so nothing is notified. Otherwise, for example Playing to Paused
        // notifies IsPlaying and IsPaused, not IsStopped unless either side is the default state,
        // and always State.
        if (transportState == _lastTransportState)
            return;

        // Detect changes to/from "playing"
        if (transportState == TransportState.Playing || _lastTransportState == TransportState.Playing)
            _statusUpdateHelper.Notify((int)Bind.IsPlaying);
        if (transportState == TransportState.Paused || _lastTransportState == TransportState.Paused)
            _statusUpdateHelper.Notify((int)Bind.IsPaused);
        if (transportState == default(TransportState) || _lastTransportState == default(TransportState))
            _statusUpdateHelper.Notify((int)Bind.IsStopped);
        _statusUpdateHelper.Notify((int)Bind.State);

        // Store new state
        _lastTransportState = transportState;
    }

    /// <summary>
    /// Each property is compared with its cache and notified on its own. The null-player fallbacks
    /// must match what the getters report, or a later player could match the cache and miss a
    /// notification.
    /// </summary>
    void PlayerPropertyChanged()
    {
        // Get the player
        var player = GetSource();

        // Solo
        bool solo = player?.Solo ?? false;
        if (_lastSolo == null || _lastSolo.Value != solo)
        {
            _lastSolo = solo;
            _statusUpdateHelper.Notify((int)Bind.Solo);
        }

        bool soloControl = player?.SoloControl ?? false;
        if (_lastSoloControl == null || _lastSoloControl.Value != soloControl)
        {
            _lastSoloControl = soloControl;
            _statusUpdateHelper.Notify((int)Bind.SoloControl);
        }

        // Gain
        float gain = player?.Gain ?? 0;
        if (_lastGain != gain)
        {
            _lastGain = gain;
            _statusUpdateHelper.Notify((int)Bind.Gain);
        }

        float pan = player?.PanPosition ?? 0;
        if (_lastPanPosition != pan)
        {
            _lastPanPosition = pan;
            _statusUpdateHelper.Notify((int)Bind.PanPosition);
        }

        float fade = player?.FadePosition ?? 0;
        if (_lastFadePosition != fade)
        {
            _lastFadePosition = fade;
            _statusUpdateHelper.Notify((int)Bind.FadePosition);
        }

        // With no player, speed falls back to 1, not 0.
        float speed = player?.Speed ?? 1;
        if (_lastSpeed != speed)
        {
            _lastSpeed = speed;
            _statusUpdateHelper.Notify((int)Bind.Speed);
        }

        // File selection
        int fileIndex = player?.GetSelectedIndex() ?? 0;
        int fileCount = player?.GetFiles().Count ?? 0;

        // Both caches are updated before any notification. FileIndex depends only on the index,
        // while FileSelection is normalised against the count. For example, index 2 staying put
        // while the count goes from 5 to 6 notifies FileSelection but not FileIndex.
        bool fileIndexChanged = fileIndex != _lastFileIndex;
        bool fileCountChanged = fileCount != _lastFileCount;
        _lastFileCount = fileCount;
        _lastFileIndex = fileIndex;
        if (fileIndexChanged)
            _statusUpdateHelper.Notify((int)Bind.FileIndex);

        if (fileIndexChanged || fileCountChanged)
            _statusUpdateHelper.Notify((int)Bind.FileSelection);

        // Play range selection
        int entryIndex = player?.IndexOfEntry() ?? 0;
        int entryCount = player?.CountEntries() ?? 0;

        // Same pattern as the file selection, applied to play-range entries.
        bool entryIndexChanged = entryIndex != _lastEntryIndex;
        bool entryCountChanged = entryCount != _lastEntryCount;
        _lastEntryCount = entryCount;
        _lastEntryIndex = entryIndex;
        if (entryIndexChanged)
            _statusUpdateHelper.Notify((int)Bind.PlayRangeIndex);

        if (entryIndexChanged || entryCountChanged)
            _statusUpdateHelper.Notify((int)Bind.PlayRangeSelection);

        // File name/Name/Notes
        string fileName = player != null ? player.SelectedFileName : string.Empty;
        // The caches start as null, so the first pass notifies even when the value is
        // string.Empty.
        if (fileName != _lastFileName)
        {
            _lastFileName = fileName;
            _statusUpdateHelper.Notify((int)Bind.FileName);
        }

        string name = player != null ? player.ReadName() : string.Empty;
        if (name != _lastName)
        {
            _lastName = name;
            _statusUpdateHelper.Notify((int)Bind.Name);
        }

        string notes = player != null ? player.GetUserNotes() : string.Empty;
        if (notes != _lastNotes)
        {
            _lastNotes = notes;
            _statusUpdateHelper.Notify((int)Bind.Notes);
        }

        // Color
        BasicColor color = (BasicColor)(player?.Color ?? 0);
        // The colour is cast from the player's value, with 0 used when there is no player.
        if (color != _lastColor)
        {
            _lastColor = color;
            _statusUpdateHelper.Notify((int)Bind.Color);
        }
    }

    /// <summary>
    /// Routing and display identity come entirely from the subclass overrides.
    /// </summary>
    IBindingSource BindingSource.GetResolvedFrom()
    {
        return GetRouteTarget();
    }

    string BindingSource.GetBindingDisplayName()
    {
        return GetLabel();
    }

    /// <summary>
    /// Range consumers and binding subscribers share the same SubscriptionTable, so subscribing
    /// through either starts listening.
    /// </summary>
    SubscriptionTable IBindingRangeProvider.Notifier() => Bindings;

    public SubscriptionTable Bindings
    {
        get
        {
            return _statusUpdateHelper;
        }
    }

    string BindingSource.GetPickerDescription(
        bool caps)
    {
        return Localizer.Localize(StringTable2.cca(-1952079013));
    }

    /// <summary>
    /// extendedBindings adds the transport commands, the play-range points and HostSolo.
    /// includeAdvanced adds the object-valued FileName, Name and Notes. Points are yielded in a
    /// fixed order that interleaves these groups with the always-present ones.
    /// </summary>
    IEnumerable<BindingPoint> BindingSource.ListBindingPoints(
        bool includeAdvanced,
        bool extendedBindings)
    {
        if (extendedBindings)
        {
            yield return new BindingPoint((int)Bind.Stop, StringTable2.cca(-1952055506), Localizer.Localize(StringTable2.cca(-1952055517)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.StartStop, StringTable2.cca(-1952162511), Localizer.Localize(StringTable2.cca(-1952162339)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.Pause, StringTable2.cca(-1952055340), Localizer.Localize(StringTable2.cca(-1952055352)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.Start, StringTable2.cca(-1952055300), Localizer.Localize(StringTable2.cca(-1952055311)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.StopOrPause, StringTable2.cca(-1952055318), Localizer.Localize(StringTable2.cca(-1952055398)), BindingPointKind.Switch, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.StopOrStart, StringTable2.cca(-1952055419), Localizer.Localize(StringTable2.cca(-1952055366)), BindingPointKind.Switch, BindingPointParameterKind.None);
        }

        yield return new BindingPoint((int)Bind.Gain, StringTable2.cca(-1952163311), Localizer.Localize(StringTable2.cca(-1952132733)), BindingPointKind.GainLevel, BindingPointParameterKind.None);
        yield return new BindingPoint((int)Bind.Speed, StringTable2.cca(-1952163777), Localizer.Localize(StringTable2.cca(-1952131466)), BindingPointKind.Float, BindingPointParameterKind.None);
        yield return new BindingPoint((int)Bind.PanPosition, StringTable2.cca(-1952163824), Localizer.Localize(StringTable2.cca(-1952131549)), BindingPointKind.Float, BindingPointParameterKind.None);
        yield return new BindingPoint((int)Bind.FadePosition, StringTable2.cca(-1952163830), Localizer.Localize(StringTable2.cca(-1952131448)), BindingPointKind.Float, BindingPointParameterKind.None);
        yield return new BindingPoint((int)Bind.FileSelection, StringTable2.cca(-1952162357), Localizer.Localize(StringTable2.cca(-1952162320)), BindingPointKind.Float, BindingPointParameterKind.None);
        yield return new BindingPoint((int)Bind.FileIndex, StringTable2.cca(-1952162405), Localizer.Localize(StringTable2.cca(-1952162429)), BindingPointKind.Index, BindingPointParameterKind.None);

        if (includeAdvanced)
        {
            yield return new BindingPoint((int)Bind.FileName, StringTable2.cca(-1952162395), Localizer.Localize(StringTable2.cca(-1952161198)), BindingPointKind.Object, BindingPointParameterKind.None);
        }

        if (extendedBindings)
        {
            yield return new BindingPoint((int)Bind.NextFile, StringTable2.cca(-1952161163), Localizer.Localize(StringTable2.cca(-1952161174)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.PreviousFile, StringTable2.cca(-1952161254), Localizer.Localize(StringTable2.cca(-1952161273)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.NextPlayRange, StringTable2.cca(-1952161229), Localizer.Localize(StringTable2.cca(-1952161057)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.PreviousPlayRange, StringTable2.cca(-1952161083), Localizer.Localize(StringTable2.cca(-1952161043)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.PlayRangeSelection, StringTable2.cca(-1952161129), Localizer.Localize(StringTable2.cca(-1952161093)), BindingPointKind.Float, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.PlayRangeIndex, StringTable2.cca(-1952160936), Localizer.Localize(StringTable2.cca(-1952160897)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.ClearPlayRange, StringTable2.cca(-1952160993), Localizer.Localize(StringTable2.cca(-1952161014)), BindingPointKind.Command, BindingPointParameterKind.None);
        }

        yield return new BindingPoint((int)Bind.IsPlaying, StringTable2.cca(-1952055892), Localizer.Localize(StringTable2.cca(-1952055902)), BindingPointKind.Switch, BindingPointParameterKind.None);
        yield return new BindingPoint((int)Bind.IsPaused, StringTable2.cca(-1952087475), Localizer.Localize(StringTable2.cca(-1952087488)), BindingPointKind.Switch, BindingPointParameterKind.None);
        yield return new BindingPoint((int)Bind.IsStopped, StringTable2.cca(-1952087440), Localizer.Localize(StringTable2.cca(-1952087450)), BindingPointKind.Switch, BindingPointParameterKind.None);
        yield return new BindingPoint((int)Bind.State, StringTable2.cca(-1952087535), Localizer.Localize(StringTable2.cca(-1952064694)), BindingPointKind.Integer, BindingPointParameterKind.None);
        yield return new BindingPoint((int)Bind.Solo, StringTable2.cca(-1952162453), Localizer.Localize(StringTable2.cca(-1952119031)), BindingPointKind.Switch, BindingPointParameterKind.None);

        if (extendedBindings)
        {
            yield return new BindingPoint((int)Bind.HostSolo, StringTable2.cca(-1952160973), Localizer.Localize(StringTable2.cca(-1952160801)), BindingPointKind.Switch, BindingPointParameterKind.None);
        }

        yield return new BindingPoint((int)Bind.SoloControl, StringTable2.cca(-1952160822), Localizer.Localize(StringTable2.cca(-1952131928)), BindingPointKind.Switch, BindingPointParameterKind.None);

        if (includeAdvanced)
        {
            yield return new BindingPoint((int)Bind.Name, StringTable2.cca(-1952057854), Localizer.Localize(StringTable2.cca(-1952057801)), BindingPointKind.Object, BindingPointParameterKind.None);
            yield return new BindingPoint((int)Bind.Notes, StringTable2.cca(-1952103609), Localizer.Localize(StringTable2.cca(-1952083670)), BindingPointKind.Object, BindingPointParameterKind.None);
        }

        // Color's display name is taken from StringTable2.cca directly, without
        // Localizer.Localize.
        yield return new BindingPoint((int)Bind.Color, StringTable2.cca(-1952163479), StringTable2.cca(-1952088030), BindingPointKind.Integer, BindingPointParameterKind.None);
    }

    /// <summary>
    /// All writes are ignored when there is no player. value is a float whose meaning depends on
    /// the binding: a switch level, a normalised position, an index or a raw property value. flags
    /// and parameter are not used.
    /// </summary>
    void IBindingTarget.SetBindingValue(
        int binding,
        float value,
        uint flags,
        int parameter)
    {
        var player = GetSource();
        if (player == null)
            return;

        switch ((Bind)binding)
        {
            case Bind.Stop:
                player.StopTransport();
                return;

            case Bind.StartStop:
                player.StartTransport();
                player.StopTransport();
                return;

            case Bind.Pause:
                player.PauseTransport();
                return;

            case Bind.Start:
                player.StartTransport();
                return;

            // Above 0.5 stops, and 0.5 or below pauses. StopOrStart follows the same threshold.
            case Bind.StopOrPause:
                if (value > 0.5f)
                    player.StopTransport();
                else
                    player.PauseTransport();
                return;

            case Bind.StopOrStart:
                if (value > 0.5f)
                    player.StopTransport();
                else
                    player.StartTransport();
                return;

            // Switch values become booleans through ParameterBinding.IsAboveHalf.
            case Bind.Solo:
                player.Solo = ParameterBinding.IsAboveHalf(value);
                return;

            // HostSolo goes through the player's host rather than the player itself, passing the
            // player and the switch state to SetExclusiveEnabled.
            case Bind.HostSolo:
                player.GetHost().SetExclusiveEnabled(player, ParameterBinding.IsAboveHalf(value));
                return;

            case Bind.SoloControl:
                player.SetSoloControl(ParameterBinding.IsAboveHalf(value));
                return;

            case Bind.FileSelection:
            {
                // An empty file list is skipped, because the formula below would otherwise yield
                // index 0 in an empty list.
                if (player.GetFiles().Count < 1)
                    return;
                // This maps 0..1 onto 0..Count-1 with near-rounding. For example, with 5 files and
                // value 0.6: 4*0.6+0.49 = 2.89, giving 2. Value 1 gives 4.49, so 4 is the last
                // file.
                int index = (int)((player.GetFiles().Count - 1) * value + 0.49);
                player.SelectFile(index);
                return;
            }

            case Bind.FileIndex:
            {
                // The float is truncated toward zero, and indexes outside the list are ignored
                // rather than clamped.
                int index = (int)value;
                if (index < 0 || index >= player.GetFiles().Count)
                    return;
                player.SelectFile(index);
                return;
            }

            case Bind.NextFile:
                player.MoveFileSelection(1);
                return;

            case Bind.PreviousFile:
                player.MoveFileSelection(-1);
                return;

            case Bind.PlayRangeSelection:
            {
                var song = player.CurrentFile();
                if (song == null)
                    return;
                if (song.GetPlayRanges().Count < 1)
                    return;
                // Count is used instead of Count-1 because slot 0 means "no play range". For
                // example, with 3 ranges, value 0.5 gives 1.99, which is 1 and picks the first
                // range. Value 1 gives 3.49, which picks the third.
                int range = (int)(song.GetPlayRanges().Count * value + 0.49);
                if (range == 0)
                    song.SetCurrentPlayRange(null);
                else
                    song.SetCurrentPlayRange(song.GetPlayRanges()[range - 1]);
                return;
            }

            case Bind.PlayRangeIndex:
            {
                var song = player.CurrentFile();
                if (song == null)
                    return;
                int range = (int)value;
                // The index is 1-based over the ranges with 0 meaning clear, so Count itself is
                // valid and only values above it are rejected.
                if (range < 0 || range > song.GetPlayRanges().Count)
                    return;
                if (range == 0)
                    song.SetCurrentPlayRange(null);
                else
                    song.SetCurrentPlayRange(song.GetPlayRanges()[range - 1]);
                return;
            }

            case Bind.NextPlayRange:
                player.MoveEntrySelection(1);
                return;

            case Bind.PreviousPlayRange:
                player.MoveEntrySelection(-1);
                return;

            case Bind.ClearPlayRange:
                if (player.CurrentFile() == null)
                    return;
                player.CurrentFile().SetCurrentPlayRange(null);
                return;

            case Bind.Gain:
                player.Gain = value;
                return;

            case Bind.PanPosition:
                player.PanPosition = value;
                return;

            case Bind.FadePosition:
                player.FadePosition = value;
                return;

            case Bind.Speed:
                player.Speed = value;
                return;

            case Bind.Color:
                // Values outside 0..15 are ignored, which matches the range GetBindingRange
                // reports. Fractions are truncated before the cast.
                if (value >= 0f && value <= 15f)
                    player.Color = (BasicColor)(int)value;
                return;

            default:
                return;
        }
    }

    /// <summary>
    /// With no player, every id returns 0, even one that would otherwise throw.
    /// </summary>
    public float GetBindingValue(int binding)
    {
        var player = GetSource();

        if (player == null)
        {
            return 0;
        }

        switch ((Bind)binding)
        {
            // HostSolo reports the same player.Solo value as Solo.
            case Bind.Solo:
            case Bind.HostSolo:
                return player.Solo ? 1 : 0;

            case Bind.SoloControl:
                return player.SoloControl ? 1 : 0;

            case Bind.Gain:
                return player.Gain;

            case Bind.PanPosition:
                return player.PanPosition;

            case Bind.FadePosition:
                return player.FadePosition;

            case Bind.Speed:
                return player.Speed;

            case Bind.FileIndex:
                return player.GetSelectedIndex();

            // FileSelection and PlayRangeSelection return normalised positions through
            // ParameterBinding.NormalizeValue, the counterpart of the 0..1 input handled in
            // SetBindingValue.
            case Bind.FileSelection:
                return ParameterBinding.NormalizeValue(player.SelectedFileIndex, player.FileCount);

            case Bind.PlayRangeIndex:
                return player.IndexOfEntry();

            case Bind.PlayRangeSelection:
                return ParameterBinding.NormalizeValue(player.IndexOfEntry(), player.CountEntries());

            case Bind.IsPlaying:
                return player.GetTransportState() == TransportState.Playing ? 1 : 0;

            case Bind.IsStopped:
                // These three switches compare the transport state in the same way as
                // TransportStateChanged, so their reads agree with when they are notified.
                return player.GetTransportState() == default(TransportState) ? 1 : 0;

            case Bind.IsPaused:
                return player.GetTransportState() == TransportState.Paused ? 1 : 0;

            case Bind.State:
                return (int)player.GetTransportState();

            case Bind.StopOrPause:
                return player.GetTransportState() == TransportState.Playing ? 1 : 0;

            case Bind.StopOrStart:
                return player.GetTransportState() == TransportState.Playing ? 1 : 0;

            case Bind.Color:
                return (int)player.Color;

            // Command-only ids such as Stop or NextFile, and object ids such as Name, have no
            // float value and throw here.
            default:
                throw new NotImplementedException(StringTable2.cca(-1952160780));
        }
    }

    /// <summary>
    /// Only the three object-valued bindings are served. With no player, an empty string is
    /// returned for any id.
    /// </summary>
    object IValueProvider.GetObjectValue(
        int binding)
    {
        var player = GetSource();
        if (player == null)
        {
            return string.Empty;
        }

        switch ((Bind)binding)
        {
            case Bind.Name:
                return player.ReadName();

            case Bind.Notes:
                return player.GetUserNotes();

            case Bind.FileName:
                return player.SelectedFileName;

            default:
                throw new NotImplementedException(StringTable2.cca(-1952160878));
        }
    }

    /// <summary>
    /// This does not depend on the player. Ids not listed here, such as Gain, the switches,
    /// FileIndex and PlayRangeIndex, throw, so consumers must request ranges only for the ids
    /// shown.
    /// </summary>
    public FloatRange GetBindingRange(int binding)
    {
        switch ((Bind)binding)
        {
            case Bind.PanPosition:
                return new FloatRange(-1, 1);

            case Bind.FadePosition:
                return new FloatRange(-1, 1);

            case Bind.Speed:
                return new FloatRange(0.1f, 2.5f);

            case Bind.FileSelection:
                return new FloatRange(0, 1);

            case Bind.PlayRangeSelection:
                return new FloatRange(0, 1);

            // The State range 0..2 presumes the transport state values fit between 0 and 2.
            case Bind.State:
                return new FloatRange(0, 2);

            case Bind.Color:
                return new FloatRange(0, 15);

            default:
                throw new NotImplementedException(StringTable2.cca(-1952160858));
        }
    }
}

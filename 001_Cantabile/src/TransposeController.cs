/*
 * Exposes the current song's transpose, input gain and output gain as binding points, along with
 * transpose commands, a state refresh and a song-file object point. On each document switch the
 * constructor's handlers move change listeners from the previous song to the current one and push
 * the current values. Each change handler compares the new value with a cached one and notifies
 * _updater with the binding id only when it differs. Reads and writes go through the current song.
 * When there is no song, writes are ignored, float reads return 0 and object reads return an empty
 * string.
 */
using Cantabile;
using System;
using System.Collections.Generic;
using System.Linq;

sealed class TransposeController : IBindingSource, IBindingTarget, BindingSource, IBindingRangeProvider, IValueProvider
{
    public TransposeController(HostController hostController)
    {
        _hostController = hostController;
        _hostController.AddDocumentSwitchedHandler(OnDocumentSwitched);
        _hostController.AddSongChangedHandler(OnSongChanged);
        // Passing null attaches to whatever song is already open, since there is no previous song
        // to detach from.
        OnDocumentSwitched(null);
    }

    public static string displayName = StringTable2.Get(-1952058198);

    /// <summary>
    /// These numeric values are the binding ids passed as int to Notify, BindingPoint,
    /// SetBindingValue and GetBindingValue, so renumbering them changes which id means what.
    /// </summary>
    enum BindingIds
    {
        OutputGain = 0,
        InputGain = 1,
        TransposeUp = 2,
        TransposeDown = 3,
        TransposeOctaveUp = 4,
        TransposeOctaveDown = 5,
        TransposeNextOctave = 6,
        TransposePreviousOctave = 7,
        Transpose = 8,
        HiddenCommand1 = 9,
        HiddenCommand2 = 10,
        SongFile = 11,
        RefreshState = 12,
    }

    HostController _hostController;
    /// <summary>
    /// The int.MinValue start makes the first OnTransposeChanged call notify even when the
    /// transpose is 0. The gains start at 1f, so a first reading of exactly 1 sends no
    /// notification.
    /// </summary>
    int _lastTranspose = int.MinValue;
    float _lastInputGain = 1f;
    float _lastOutputGain = 1f;
    SubscriptionTable _updater = new SubscriptionTable();

    void OnSongChanged()
    {
        // A song change only signals the SongFile point. Transpose and gain are re-read only
        // through their own handlers or on a document switch.
        _updater.Notify((int)BindingIds.SongFile);
    }

    void OnDocumentSwitched(SongProject previous)
    {
        if (previous != null)
        {
            // These removals must mirror the three additions below; otherwise the old song would
            // keep calling into this controller.
            previous.GetFirstEntryPoint().RemoveTransposeChangedHandler(OnTransposeChanged);
            previous.GetFirstEntryPoint().RemoveGainChangedHandler(OnInputGainChanged);
            previous.GetFirstOutput().RemoveChangedHandler(OnOutputGainChanged);
        }

        var song = _hostController.GetCurrentSong();
        if (song != null)
        {
            song.GetFirstEntryPoint().AddTransposeChangedHandler(OnTransposeChanged);
            song.GetFirstEntryPoint().AddGainChangedHandler(OnInputGainChanged);
            song.GetFirstOutput().AddChangedHandler(OnOutputGainChanged);

            // Runs the handlers right away so listeners see the new song's values without waiting
            // for the next change event.
            OnTransposeChanged();
            OnInputGainChanged();
            OnOutputGainChanged();
        }
    }

    void OnTransposeChanged()
    {
        // With no song the transpose counts as 0, so closing a song that had a non-zero transpose
        // still notifies.
        int transpose = 0;
        var song = _hostController.GetCurrentSong();
        if (song != null)
            transpose = song.GetFirstEntryPoint().Transpose;

        if (transpose != _lastTranspose)
        {
            _updater.Notify((int)BindingIds.Transpose);
            _lastTranspose = transpose;
        }
    }

    void OnInputGainChanged()
    {
        float gain = 1f;
        if (_hostController.GetCurrentSong() != null)
            gain = _hostController.GetCurrentSong().GetFirstEntryPoint().GetInputGain();

        // Uses exact float equality, so any change in the gain, however small, produces a
        // notification.
        if (gain != _lastInputGain)
        {
            _updater.Notify((int)BindingIds.InputGain);
            _lastInputGain = gain;
        }
    }

    void OnOutputGainChanged()
    {
        float gain = 1f;
        if (_hostController.GetCurrentSong() != null)
            gain = _hostController.GetCurrentSong().GetFirstOutput().GetOutputGain();

        if (gain != _lastOutputGain)
        {
            _updater.Notify((int)BindingIds.OutputGain);
            _lastOutputGain = gain;
        }
    }

    string IBindingSource.GetStoredName() => displayName;

    string IBindingSource.GetBindingDisplayName() => Caption;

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

    /// <summary>
    /// Reports no index levels, and the three index-level members below throw
    /// NotSupportedException.
    /// </summary>
    int IBindingSource.GetIndexLevelCount()
    {
        return 0;
    }

    string IBindingSource.GetIndexLevelName(int index)
    {
        throw new NotSupportedException();
    }

    IEnumerable<int> IBindingSource.GetIndexLevelValues(int index)
    {
        throw new NotSupportedException();
    }

    string IBindingSource.GetIndexValueText(int index, int subIndex)
    {
        throw new NotSupportedException();
    }

    BindingSource IBindingSource.ResolveBindingPoints(int[] path)
    {
        // The path is ignored; every resolution yields this same object.
        return this;
    }

    IBindingSource BindingSource.GetResolvedFrom()
    {
        return this;
    }

    string BindingSource.GetBindingDisplayName() => Caption;

    public string Caption => Localizer.Localize(StringTable2.Get(-1952064818));

    public string GetPickerDescription(bool state)
    {
        if (state)
            return Localizer.Localize(StringTable2.Get(-1952061499));
        return Localizer.Localize(StringTable2.Get(-1952059558));
    }

    /// <summary>
    /// OutputGain, InputGain and Transpose are always listed. showAdvanced adds the six transpose
    /// commands, plus RefreshState when the SongStates flag is set. showHidden adds the two hidden
    /// commands and the SongFile object point.
    /// </summary>
    public IEnumerable<BindingPoint> ListBindingPoints(bool showHidden, bool showAdvanced)
    {
        yield return new BindingPoint((int)BindingIds.OutputGain, StringTable2.Get(-1952061715), Localizer.Localize(StringTable2.Get(-1952059857)), BindingPointKind.GainLevel, BindingPointParameterKind.None);
        yield return new BindingPoint((int)BindingIds.InputGain, StringTable2.Get(-1952061817), Localizer.Localize(StringTable2.Get(-1952059687)), BindingPointKind.GainLevel, BindingPointParameterKind.None);
        yield return new BindingPoint((int)BindingIds.Transpose, StringTable2.Get(-1952057390), Localizer.Localize(StringTable2.Get(-1952065429)), BindingPointKind.Integer, BindingPointParameterKind.None);

        if (showAdvanced)
        {
            yield return new BindingPoint((int)BindingIds.TransposeUp, StringTable2.Get(-1952057406), Localizer.Localize(StringTable2.Get(-1952057364)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)BindingIds.TransposeDown, StringTable2.Get(-1952057447), Localizer.Localize(StringTable2.Get(-1952057467)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)BindingIds.TransposeOctaveUp, StringTable2.Get(-1952057424), Localizer.Localize(StringTable2.Get(-1952058280)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)BindingIds.TransposeOctaveDown, StringTable2.Get(-1952058302), Localizer.Localize(StringTable2.Get(-1952058268)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)BindingIds.TransposeNextOctave, StringTable2.Get(-1952058360), Localizer.Localize(StringTable2.Get(-1952058327)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)BindingIds.TransposePreviousOctave, StringTable2.Get(-1952058171), Localizer.Localize(StringTable2.Get(-1952058140)), BindingPointKind.Command, BindingPointParameterKind.None);

            if (AppInfo.HasEdition(FeatureFlag.SongStates))
                yield return new BindingPoint((int)BindingIds.RefreshState, StringTable2.Get(-1952059772), Localizer.Localize(StringTable2.Get(-1952059720)), BindingPointKind.Command, BindingPointParameterKind.None);
        }

        if (showHidden)
        {
            yield return new BindingPoint((int)BindingIds.HiddenCommand1, StringTable2.Get(-1952059704), Localizer.Localize(StringTable2.Get(-1952059654)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)BindingIds.HiddenCommand2, StringTable2.Get(-1952059672), Localizer.Localize(StringTable2.Get(-1952059756)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)BindingIds.SongFile, StringTable2.Get(-1952058238), Localizer.Localize(StringTable2.Get(-1952058186)), BindingPointKind.Object, BindingPointParameterKind.None);
        }
    }

    public IEnumerable<string> GetEmptyNames()
    {
        yield break;
    }

    SubscriptionTable IBindingRangeProvider.Notifier() => Updater;

    public SubscriptionTable Updater => _updater;

    public void SetBindingValue(int bindingId, float value, uint flags, int instance)
    {
        var song = _hostController.GetCurrentSong();
        if (song == null)
            return;

        switch ((BindingIds)bindingId)
        {
            case BindingIds.OutputGain:
                // Writes go through the first OutputPortsBlock in the song's objects, while change
                // detection reads GetFirstOutput. First throws if the song has no such object.
                song.GetObjects().OfType<OutputPortsBlock>().First().SetOutputGain(value);
                break;

            case BindingIds.InputGain:
                song.GetObjects().OfType<InputPorts>().First().SetInputGain(value);
                break;

            case BindingIds.TransposeUp:
                song.GetFirstEntryPoint().Transpose++;
                break;

            case BindingIds.TransposeDown:
                song.GetFirstEntryPoint().Transpose--;
                break;

            case BindingIds.TransposeOctaveUp:
                // One octave is 12 semitones.
                song.GetFirstEntryPoint().Transpose += 12;
                break;

            case BindingIds.TransposeOctaveDown:
                song.GetFirstEntryPoint().Transpose -= 12;
                break;

            case BindingIds.TransposePreviousOctave:
            {
                // Starts one below the current value and steps down to the nearest multiple of 12.
                // For example, 5 becomes 0, 0 becomes -12 and -5 becomes -12, because C# % keeps
                // the sign of the dividend, so -6 % 12 is -6.
                int transpose = song.GetFirstEntryPoint().Transpose - 1;
                while (transpose % 12 != 0)
                    transpose--;
                song.GetFirstEntryPoint().Transpose = transpose;
                break;
            }

            case BindingIds.TransposeNextOctave:
            {
                // Starts one above the current value and steps up to the nearest multiple of 12.
                // For example, 5 becomes 12, 12 becomes 24 and -5 becomes 0.
                int transpose = song.GetFirstEntryPoint().Transpose + 1;
                while (transpose % 12 != 0)
                    transpose++;
                song.GetFirstEntryPoint().Transpose = transpose;
                break;
            }

            case BindingIds.Transpose:
                // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes
                // 4. The value is not clamped here to the range given by GetBindingRange.
                song.GetFirstEntryPoint().Transpose = (int)Math.Round(value);
                break;

            case BindingIds.RefreshState:
                song.RefreshCurrentState();
                break;

            // These ids are accepted for writes but have no effect here.
            case BindingIds.HiddenCommand1:
            case BindingIds.HiddenCommand2:
            case BindingIds.SongFile:
                break;
        }
    }

    public float GetBindingValue(int bindingId)
    {
        var song = _hostController.GetCurrentSong();
        if (song == null)
            return 0f;

        switch ((BindingIds)bindingId)
        {
            case BindingIds.OutputGain:
                return song.GetObjects().OfType<OutputPortsBlock>().First().GetOutputGain();

            case BindingIds.InputGain:
                return song.GetObjects().OfType<InputPorts>().First().GetInputGain();

            case BindingIds.Transpose:
                return song.GetFirstEntryPoint().Transpose;

            default:
                // Only the three value points can be read; any command or object id throws.
                throw new NotImplementedException(StringTable2.Get(-1952058030));
        }
    }

    public FloatRange GetBindingRange(int bindingId)
    {
        if ((BindingIds)bindingId == BindingIds.Transpose)
            return new FloatRange(-64f, 63f);

        throw new NotImplementedException(StringTable2.Get(-1952057993));
    }

    public object GetObjectValue(int bindingId)
    {
        var song = _hostController.GetCurrentSong();
        // The empty string is returned for any id when no song is open. With a song, only SongFile
        // yields a value: the song's file name.
        if (song == null)
            return string.Empty;

        if ((BindingIds)bindingId == BindingIds.SongFile)
            return song.GetFileName();

        throw new NotImplementedException(StringTable2.Get(-1952058086));
    }
}

/*
 * Exposes the current song's metronome as numbered binding points that controllers can drive and
 * read. SetBindingValue maps each MetronomeCommand to a metronome change. It steps through the
 * host's tempo and time-signature lists, and rounds or clamps incoming values. GetBindingValue and
 * GetBindingRange report values and ranges for the readable points. The class follows song
 * switches from the host, moves its event subscriptions to the new song, and posts change notices
 * through one SubscriptionTable so bound controls refresh. Gain and the on/off state are mirrored
 * in fields, so their notices go out only on a real change.
 */
using System;
using System.Collections.Generic;
using Cantabile;

internal sealed class MetronomeController : IBindingSource, IBindingTarget, BindingSource, IBindingRangeProvider {
    /// <summary>
    /// Last seen on/off state; OnStateChanged compares against it and against soundsGain so that it
    /// notifies only when a value changes.
    /// </summary>
    private bool soundsEnabled;
    private HostController host;
    private float soundsGain = 1.0f;
    private SubscriptionTable updates = new SubscriptionTable();
    /// <summary>
    /// Collects taps across TempoTap calls; it lives as long as the controller and is not reset on
    /// a song switch.
    /// </summary>
    private TapTempoEstimator tapTempo = new TapTempoEstimator();

    public MetronomeController(HostController host) {
        this.host = host;
        this.host.AddDocumentSwitchedHandler(OnSongChanged);
        // Called with null so nothing is unsubscribed, while the song already current at
        // construction is hooked up and its values published.
        OnSongChanged(null);
    }

    /// <summary>
    /// p is the song being left: the handlers come off it and go onto whatever the host now reports
    /// as current.
    /// </summary>
    private void OnSongChanged(SongProject p) {
        if (p != null) {
            p.Metronome.TempoChanged         -= OnTempoChanged;
            p.Metronome.TimeSignatureChanged -= OnTimeSignatureChanged;
            p.Metronome.StateChanged         -= OnStateChanged;
        }

        var perf = host.GetCurrentSong();
        if (perf != null) {
            perf.Metronome.TempoChanged         += OnTempoChanged;
            perf.Metronome.TimeSignatureChanged += OnTimeSignatureChanged;
            perf.Metronome.StateChanged         += OnStateChanged;

            // Running the handlers directly publishes the new song's state even though its
            // metronome raised no events.
            OnTempoChanged();
            OnTimeSignatureChanged();
            OnStateChanged();
        }
    }

    private void OnTempoChanged() {
        // Tempo changes are announced under the TempoAssign point id.
        updates.Notify((int)MetronomeCommand.TempoAssign);
    }

    private void OnTimeSignatureChanged() {
        // One time-signature change affects three readable points: the numerator, the denominator
        // and the denominator's exponent.
        updates.Notify((int)MetronomeCommand.TSAssignUpper);
        updates.Notify((int)MetronomeCommand.TSAssignLower);
        updates.Notify((int)MetronomeCommand.TSAssignLowerIndex);
    }

    private void OnStateChanged() {
        var perf = host.GetCurrentSong();
        // With no song open, the defaults are gain 1 and sounds off.
        var gain = perf != null ? perf.Metronome.GetSoundsGain() : 1f;
        var running = perf != null ? perf.Metronome.GetSoundsEnabled() : false;

        if (gain != soundsGain) {
            soundsGain = gain;
            updates.Notify((int)MetronomeCommand.Gain);
        }

        if (running != soundsEnabled) {
            soundsEnabled = running;
            updates.Notify((int)MetronomeCommand.Toggle);
        }
    }

    /// <summary>
    /// GetCurrentSong is not null-checked here, so the caller must ensure a song is open;
    /// SetBindingValue does this first.
    /// </summary>
    private void ChangeTimeSignature(int direction) {
        var metro = host.GetCurrentSong().Metronome;
        var tsignatures = host.ListProvider();
        if (tsignatures == null)
            return;

        // If the current signature is not in the list, IndexOf gives -1: +1 then lands on the
        // first entry, and -1 gives -2, which wraps to the last. With 4 entries and the current
        // one at 3, +1 gives 4, which wraps to 0.
        int index = tsignatures.IndexOf(metro.TimeSignature) + direction;
        if (index >= tsignatures.Count) 
            index = 0;

        if (index < 0)
            index = tsignatures.Count - 1;

        // Guards an empty list: with Count 0 the index ends at 0 or -1, both are rejected, and
        // nothing changes.
        if (index >= 0 && index < tsignatures.Count)
            metro.TimeSignature = tsignatures[index];
    }

    /// <summary>
    /// Same wrap-around walk as ChangeTimeSignature, over host.IndexListProvider() and the tempo.
    /// </summary>
    private void ChangeTempo(int direction) {
        var metro = host.GetCurrentSong().Metronome;

        var tempos = host.IndexListProvider();
        if (tempos == null)
            return;

        int index = tempos.IndexOf(metro.Tempo) + direction;
        if (index >= tempos.Count)
            index = 0;

        if (index < 0)
            index = tempos.Count - 1;

        if (index >= 0 && index < tempos.Count)
            metro.Tempo = tempos[index];
    }

    /// <summary>
    /// Every point is ignored when no song is open; timestamp is used only by TempoTap, and
    /// nChannels is not read.
    /// </summary>
    public void SetBindingValue(int point, float value, uint timestamp, int nChannels) {
        if (host.GetCurrentSong() == null)
            return;

        var metro = host.GetCurrentSong().Metronome;
        switch ((MetronomeCommand)point) {
            case MetronomeCommand.Toggle:
                // Switch input: ParameterBinding.IsAboveHalf decides on or off.
                metro.SetSoundsEnabled(ParameterBinding.IsAboveHalf(value));
                break;

            case MetronomeCommand.TSUp:
                ChangeTimeSignature(1);
                break;

            case MetronomeCommand.TSDown:
                ChangeTimeSignature(-1);
                break;

            case MetronomeCommand.TSAbsolute:
            {
                var tsignatures = host.ListProvider();
                if (tsignatures == null || tsignatures.Count < 1)
                    break;

                // Maps 0..1 onto the list, and adding 0.49 before truncating rounds to a near
                // index. With 5 entries, 0.6 gives 4*0.6+0.49 = 2.89, index 2, and 1 gives 4.49,
                // index 4, the last.
                metro.TimeSignature = tsignatures[(int)((tsignatures.Count - 1) * value + 0.49f)];
                break;
            }

            case MetronomeCommand.TSIndex:
            {
                // Fractional values truncate, and an index outside the list is ignored.
                int index = (int)value;
                var tsignatures = host.ListProvider();
                if (tsignatures == null || index < 0 || index >= tsignatures.Count)
                    break;

                metro.TimeSignature = tsignatures[index];
                break;
            }

            case MetronomeCommand.TempoUp:
                ChangeTempo(1);
                break;

            case MetronomeCommand.TempoDown:
                ChangeTempo(-1);
                break;

            case MetronomeCommand.TempoAbsolute:
            {
                var tempos = host.IndexListProvider();
                if (tempos == null || tempos.Count < 1)
                    break;

                // Same mapping as TSAbsolute, over the tempo list.
                metro.Tempo = tempos[(int)((tempos.Count - 1) * value + 0.49f)];
                break;
            }

            case MetronomeCommand.TempoIndex:
            {
                int index = (int)value;
                var tempos = host.IndexListProvider();
                if (tempos == null || index < 0 || index >= tempos.Count)
                    break;

                metro.Tempo = tempos[index];
                break;
            }

            case MetronomeCommand.TempoDec:
                // TempoInc and TempoDec move by one but stop at 30 and 300, the same bounds
                // GetBindingRange gives for TempoAssign.
                if (metro.Tempo > 30)
                    metro.Tempo--;
                break;

            case MetronomeCommand.TempoInc:
                if (metro.Tempo < 300)
                    metro.Tempo++;
                break;

            case MetronomeCommand.TempoAssign:
                // Rounds with +0.49, so 119.6 gives 120.09, which truncates to 120.
                metro.Tempo = (int)(value + 0.49f);
                break;

            case MetronomeCommand.TSAssignUpper:
            {
                // The numerator is rounded and clamped to 2..12 while the current denominator is
                // kept; for example, 13 gives 12.
                int newUpper = (int)(value + 0.49f);
                if (newUpper < 2)
                    newUpper = 2;

                if (newUpper > 12)
                    newUpper = 12;

                metro.TimeSignature = new TimeSignature2(newUpper, metro.TimeSignature.Denominator);
                break;
            }

            case MetronomeCommand.TSAssignLower:
            {
                int newLower = (int)(value + 0.49f);
                // Only 1, 2, 4, 8, 16 or 32 are accepted; any other value, such as 3.4, which
                // rounds to 3, leaves the signature unchanged.
                switch (newLower) {
                    case 1:
                    case 2:
                    case 4:
                    case 8:
                    case 16:
                    case 32:
                        metro.TimeSignature = new TimeSignature2(metro.TimeSignature.Numerator, newLower);
                        break;
                }
                break;
            }

            case MetronomeCommand.TSAssignLowerIndex:
            {
                int index = (int)(value + 0.49f);
                // 0 = 1 (1, 2, 4, 8, 16, 32)
                // 1 = 2 (2, 4, 8, 16, 32)
                // 2 = 4 (4, 8, 16, 32)
                // 3 = 8 (8, 16, 32)
                // 4 = 16 (16, 32)
                // 5 = 32 (32)

                if (index < 0)
                    index = 0;
                if (index > 5)
                    index = 5;

                // The index, clamped to 0..5, becomes the denominator 2^index, so 3 gives 8.
                metro.TimeSignature = new TimeSignature2(metro.TimeSignature.Numerator, 1<<index);
                break;
            }

            case MetronomeCommand.Gain:
                metro.SetSoundsGain(value);
                break;

            case MetronomeCommand.TempoTap:
                // The timestamp is divided by 1000 before it is registered, and a tempo is set
                // only once the estimator reports enough taps.
                tapTempo.RegisterTap(timestamp / 1000.0);
                if (tapTempo.HasEnoughTaps()) {
                    // Rounded to nearest and clamped to 30..300: 121.6 gives 122, and 350 gives
                    // 300.
                    int newTempo = (int)(tapTempo.GetBpm() + 0.5);
                    if (newTempo < 30)
                        newTempo = 30;
                    if (newTempo > 300)
                        newTempo = 300;
                    metro.Tempo = newTempo;
                }
                break;

            case MetronomeCommand.NextMarker:
                // NextMarker and PreviousMarker drive the ControllerLink flashing settings, and
                // nothing happens when there is no link.
                if (host.ControllerLink != null)
                    host.ControllerLink.SetFlashingEnabled(ParameterBinding.IsAboveHalf(value));
                break;
            
            case MetronomeCommand.PreviousMarker:
                if (host.ControllerLink != null)
                    host.ControllerLink.SetFlashWhenStopped(ParameterBinding.IsAboveHalf(value));
                break;
        }
    }

    public float GetBindingValue(int point) {
        // With no song open, every point reads as 0, even one the switch below would reject.
        if (host.GetCurrentSong() == null)
            return 0;

        var metro = host.GetCurrentSong().Metronome;
        switch ((MetronomeCommand)point) {
            case MetronomeCommand.Gain:
                return metro.GetSoundsGain();

            case MetronomeCommand.Toggle:
                return metro.GetSoundsEnabled() ? 1 : 0;

            case MetronomeCommand.TempoAssign:
                return metro.Tempo;

            case MetronomeCommand.TSAssignUpper:
                return metro.TimeSignature.Numerator;

            case MetronomeCommand.TSAssignLower:
                return metro.TimeSignature.Denominator;

            case MetronomeCommand.TSAssignLowerIndex:
                return metro.TimeSignature.GetDenominatorExponent();

            case MetronomeCommand.TempoAbsolute:
            {
                var tempos = host.IndexListProvider();
                if (tempos == null)
                    return 0;

                // The position is normalized over the list count by
                // ParameterBinding.NormalizeValue; a tempo missing from the list passes -1.
                return ParameterBinding.NormalizeValue(tempos.IndexOf(metro.Tempo), tempos.Count);
            }

            case MetronomeCommand.TempoIndex:
            {
                var tempos = host.IndexListProvider();
                if (tempos == null)
                    return 0;

                // Returns -1 when the current tempo is not in the list.
                return tempos.IndexOf(metro.Tempo);
            }

            case MetronomeCommand.TSAbsolute:
            {
                var tsigs = host.ListProvider();
                if (tsigs == null)
                    return 0;

                return ParameterBinding.NormalizeValue(tsigs.IndexOf(metro.TimeSignature), tsigs.Count);
            }

            case MetronomeCommand.TSIndex:
            {
                var tsigs = host.ListProvider();
                if (tsigs == null)
                    return 0;

                return tsigs.IndexOf(metro.TimeSignature);
            }

            case MetronomeCommand.NextMarker:
                if (host.ControllerLink != null)
                    return host.ControllerLink.GetFlashingEnabled() ? 1 : 0;
                return 0;

            case MetronomeCommand.PreviousMarker:
                if (host.ControllerLink != null)
                    return host.ControllerLink.GetFlashWhenStopped() ? 1 : 0;
                return 0;

            default:
                // Reached by the command points TSUp, TSDown, TempoUp, TempoDown, TempoInc,
                // TempoDec and TempoTap, which have no readable value.
                throw new NotImplementedException("Bug!");
        }
    }

    public FloatRange GetBindingRange(int point) {
        // The ranges match the clamps and mappings SetBindingValue applies; only these six points
        // have a range, and any other point throws.
        switch ((MetronomeCommand)point) {
            case MetronomeCommand.TempoAssign:
                return new FloatRange(30, 300);

            case MetronomeCommand.TSAssignUpper:
                return new FloatRange(2, 12);

            case MetronomeCommand.TSAssignLower:
                return new FloatRange(1, 32);

            case MetronomeCommand.TSAssignLowerIndex:
                return new FloatRange(0, 5);

            case MetronomeCommand.TempoAbsolute:
            case MetronomeCommand.TSAbsolute:
                return new FloatRange(0, 1);

            default:
                throw new NotImplementedException("Bug!");
        }
    }

    string IBindingSource.GetStoredName() {
        // A fixed name, independent of the localized Label.
        return StringTable2.cca(-1952061420);
    }

    string IBindingSource.GetBindingDisplayName() {
        return Label;
    }

    IEnumerable<string> IBindingSource.GetBindingAliases() {
        yield break;
    }

    /// <summary>
    /// Availability follows the Metronome edition flag from AppInfo.
    /// </summary>
    bool IBindingSource.__n7b1c92a38126d36a3ff79155() {
        return AppInfo.HasEdition(FeatureFlag.Metronome);
    }

    bool IBindingSource.CanBindAsTarget() {
        return true;
    }

    int IBindingSource.GetIndexLevelCount() {
        // There are no index levels, so the three index-level methods below throw
        // NotSupportedException.
        return 0;
    }

    string IBindingSource.GetIndexLevelName(int index) {
        throw new NotSupportedException();
    }

    IEnumerable<int> IBindingSource.GetIndexLevelValues(int index) {
        throw new NotSupportedException();
    }

    string IBindingSource.GetIndexValueText(int index, int subIndex) {
        throw new NotSupportedException();
    }

    BindingSource IBindingSource.ResolveBindingPoints(int[] indices) {
        // No indices apply, so resolution yields this object itself.
        return this;
    }

    IBindingSource BindingSource.GetResolvedFrom() {
        return this;
    }

    string BindingSource.GetBindingDisplayName() => Label;

    public string Label {
        get { return Localizer.Localize(StringTable2.cca(-1952061379)); }
    }

    public string GetPickerDescription(bool detailed) {
        return StringTable2.cca(-1952061395);
    }

    /// <summary>
    /// isSource is not read; with includeOptional the 16 extra points come first, and Toggle,
    /// TempoAssign and Gain are always listed last.
    /// </summary>
    public IEnumerable<BindingPoint> ListBindingPoints(bool isSource, bool includeOptional) {
        if (includeOptional) {
            yield return new BindingPoint((int)MetronomeCommand.TempoInc, StringTable2.cca(-1952062397), Localizer.Localize(StringTable2.cca(-1952062353)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TempoDec, StringTable2.cca(-1952062438), Localizer.Localize(StringTable2.cca(-1952062458)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TSAssignUpper, StringTable2.cca(-1952062419), Localizer.Localize(StringTable2.cca(-1952062256)), BindingPointKind.Integer, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TSAssignLower, StringTable2.cca(-1952062223), Localizer.Localize(StringTable2.cca(-1952062314)), BindingPointKind.Integer, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TSAssignLowerIndex, StringTable2.cca(-1952062287), Localizer.Localize(StringTable2.cca(-1952062132)), BindingPointKind.Integer, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TempoTap, StringTable2.cca(-1952062107), Localizer.Localize(StringTable2.cca(-1952062192)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TempoUp, StringTable2.cca(-1952062208), Localizer.Localize(StringTable2.cca(-1952062162)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TempoDown, StringTable2.cca(-1952061994), Localizer.Localize(StringTable2.cca(-1952061960)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TempoAbsolute, StringTable2.cca(-1952062052), Localizer.Localize(StringTable2.cca(-1952062076)), BindingPointKind.Float, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TempoIndex, StringTable2.cca(-1952062047), Localizer.Localize(StringTable2.cca(-1952060858)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TSUp, StringTable2.cca(-1952060824), Localizer.Localize(StringTable2.cca(-1952060914)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TSDown, StringTable2.cca(-1952060887), Localizer.Localize(StringTable2.cca(-1952060725)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TSAbsolute, StringTable2.cca(-1952060698), Localizer.Localize(StringTable2.cca(-1952060794)), BindingPointKind.Float, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.TSIndex, StringTable2.cca(-1952060582), Localizer.Localize(StringTable2.cca(-1952060557)), BindingPointKind.Index, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.NextMarker, StringTable2.cca(-1952060660), Localizer.Localize(StringTable2.cca(-1952060619)), BindingPointKind.Switch, BindingPointParameterKind.None);
            yield return new BindingPoint((int)MetronomeCommand.PreviousMarker, StringTable2.cca(-1952060452), Localizer.Localize(StringTable2.cca(-1952060480)), BindingPointKind.Switch, BindingPointParameterKind.None);
        }

        yield return new BindingPoint((int)MetronomeCommand.Toggle, StringTable2.cca(-1952060447), Localizer.Localize(StringTable2.cca(-1952060526)), BindingPointKind.Switch, BindingPointParameterKind.None);
        yield return new BindingPoint((int)MetronomeCommand.TempoAssign, StringTable2.cca(-1952060482), Localizer.Localize(StringTable2.cca(-1952064580)), BindingPointKind.Float, BindingPointParameterKind.None);
        yield return new BindingPoint((int)MetronomeCommand.Gain, StringTable2.cca(-1952060494), Localizer.Localize(StringTable2.cca(-1952060511)), BindingPointKind.GainLevel, BindingPointParameterKind.None);
    }

    public IEnumerable<string> GetNames() {
        yield break;
    }

    /// <summary>
    /// The range provider and Updates share one table, the same one the change handlers notify.
    /// </summary>
    SubscriptionTable IBindingRangeProvider.Notifier() => Updates;

    public SubscriptionTable Updates {
        get { return updates; }
    }

    /// <summary>
    /// The values are the int point ids passed through the binding methods and cast back in each
    /// switch, so changing a number changes which command an id selects.
    /// </summary>
    internal enum MetronomeCommand {
        Toggle = 0,
        TSUp = 1,
        TSDown = 2,
        TSAbsolute = 3,
        TempoUp = 4,
        TempoDown = 5,
        TempoAbsolute = 6,
        TempoInc = 7,
        TempoDec = 8,
        TempoAssign = 9,
        Gain = 10,
        TempoTap = 11,
        TempoIndex = 12,
        TSIndex = 13,
        TSAssignUpper = 14,
        TSAssignLower = 15,
        TSAssignLowerIndex = 16,
        NextMarker = 17,
        PreviousMarker = 18,
    }
}

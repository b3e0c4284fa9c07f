/*
 * Exposes shell view switches, overlay commands and show-notes scrolling as binding points
 * addressed by integer id. ListBindingPoints lists the ids that the current edition allows.
 * GetBindingValue and SetBindingValue cast the id to BindingCommand and map it to calls on
 * AppHost.Shell. Switches read back as 1 or 0, and writes turn the incoming float into on or off
 * through ParameterBinding.IsAboveHalf. SongPosition is the only continuous point: its 0..1 value
 * maps onto the show-notes scrollbar position.
 */
using System;
using System.Collections.Generic;
using Cantabile;
using GuiKit.Composited;

internal sealed class ScrollBindings : IBindingTarget, BindingSource
{
    /// <summary>
    /// The numeric values are the ids that ListBindingPoints passes to BindingPoint as plain
    /// literals. Changing a value here without changing the matching literal would break the link
    /// between a listed point and its getter and setter.
    /// </summary>
    enum BindingCommand
    {
        Auto = 0,
        ShowOverlay = 1,
        HideOverlay = 2,
        NextOverlay = 3,
        Overlay = 4,
        PageUp = 5,
        PageDown = 6,
        LineUp = 7,
        LineDown = 8,
        SongPosition = 9,
        ShowPreset = 10,
        ShowDetails = 11,
        ShowInternal = 12,
        ShowLayout = 13,
        ShowDaw = 14,
        ScrollLock = 15,
        ShowNotes = 16,
        Reserved = 17,
        Transpose = 18,
        LoadSong = 19,
        Follow = 20,
    }

    /// <summary>
    /// The item source given to the constructor. It is returned as Host and, through Host, as the
    /// resolved binding source.
    /// </summary>
    ItemSource _source;

    public ScrollBindings(ItemSource source)
    {
        _source = source;
    }

    public string GetPickerDescription(bool enabled)
    {
        return Localizer.Localize(StringTable2.cca(-1951926752));
    }

    IBindingSource BindingSource.GetResolvedFrom() => Host;

    public IBindingSource Host
    {
        get { return _source; }
    }

    string BindingSource.GetBindingDisplayName() => Caption;

    public string Caption
    {
        get { return Localizer.Localize(StringTable2.cca(-1952079187)); }
    }

    /// <summary>
    /// With includeAdvanced false this yields zero points. Otherwise the points come out in listing
    /// order, not id order: with every edition flag set the order is 0, 18, 13, 12, 16, 17, 14, 10,
    /// 11, 1, 4, 5, 6, 7, 8, 9, 2, 3, 15, 19, 20.
    /// </summary>
    public IEnumerable<BindingPoint> ListBindingPoints(bool includeDynamic, bool includeAdvanced)
    {
        if (!includeAdvanced)
            yield break;

        // The Performer flag controls Auto (0), ShowInternal (12), Reserved (17) and the whole
        // block of ids 1 and 4 to 9 below.
        if (AppInfo.HasEdition(FeatureFlag.Performer))
            yield return new BindingPoint(0, StringTable2.cca(-1951927411), Localizer.Localize(StringTable2.cca(-1952106009)), BindingPointKind.Switch, BindingPointParameterKind.None);

        if (AppInfo.HasEdition(FeatureFlag.Transpose))
            yield return new BindingPoint(18, StringTable2.cca(-1951927422), Localizer.Localize(StringTable2.cca(-1952165604)), BindingPointKind.Switch, BindingPointParameterKind.None);

        yield return new BindingPoint(13, StringTable2.cca(-1951927380), Localizer.Localize(StringTable2.cca(-1951927390)), BindingPointKind.Switch, BindingPointParameterKind.None);

        if (AppInfo.HasEdition(FeatureFlag.Performer))
            yield return new BindingPoint(12, StringTable2.cca(-1951928240), Localizer.Localize(StringTable2.cca(-1951928196)), BindingPointKind.Switch, BindingPointParameterKind.None);

        yield return new BindingPoint(16, StringTable2.cca(-1952130471), Localizer.Localize(StringTable2.cca(-1952061379)), BindingPointKind.Switch, BindingPointParameterKind.None);

        if (AppInfo.HasEdition(FeatureFlag.Performer))
            yield return new BindingPoint(17, StringTable2.cca(-1951928213), Localizer.Localize(StringTable2.cca(-1951928293)), BindingPointKind.Switch, BindingPointParameterKind.None);

        if (AppInfo.HasEdition(FeatureFlag.Daw))
            yield return new BindingPoint(14, StringTable2.cca(-1952079926), Localizer.Localize(StringTable2.cca(-1952079168)), BindingPointKind.Switch, BindingPointParameterKind.None);

        yield return new BindingPoint(10, StringTable2.cca(-1951928310), Localizer.Localize(StringTable2.cca(-1952078528)), BindingPointKind.Switch, BindingPointParameterKind.None);
        yield return new BindingPoint(11, StringTable2.cca(-1951928261), Localizer.Localize(StringTable2.cca(-1951928287)), BindingPointKind.Switch, BindingPointParameterKind.None);

        if (AppInfo.HasEdition(FeatureFlag.Performer))
        {
            // ShowOverlay and the four scroll ids are one-shot Commands. Overlay is a Switch.
            // SongPosition is the one Float, and its range comes from GetBindingRange.
            yield return new BindingPoint(1, StringTable2.cca(-1951928127), Localizer.Localize(StringTable2.cca(-1952165435)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(4, StringTable2.cca(-1951928079), Localizer.Localize(StringTable2.cca(-1951928165)), BindingPointKind.Switch, BindingPointParameterKind.None);
            yield return new BindingPoint(5, StringTable2.cca(-1951928190), Localizer.Localize(StringTable2.cca(-1951928150)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(6, StringTable2.cca(-1951927985), Localizer.Localize(StringTable2.cca(-1951927951)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(7, StringTable2.cca(-1951928044), Localizer.Localize(StringTable2.cca(-1951928062)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(8, StringTable2.cca(-1951928027), Localizer.Localize(StringTable2.cca(-1951927859)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(9, StringTable2.cca(-1951927818), Localizer.Localize(StringTable2.cca(-1951927911)), BindingPointKind.Float, BindingPointParameterKind.None);
        }

        // HideOverlay is listed in every edition, but NextOverlay only when the Overlays flag is
        // present.
        yield return new BindingPoint(2, StringTable2.cca(-1951927880), Localizer.Localize(StringTable2.cca(-1952164264)), BindingPointKind.Command, BindingPointParameterKind.None);

        if (AppInfo.HasEdition(FeatureFlag.Overlays))
            yield return new BindingPoint(3, StringTable2.cca(-1951927890), Localizer.Localize(StringTable2.cca(-1952164320)), BindingPointKind.Command, BindingPointParameterKind.None);
        yield return new BindingPoint(15, StringTable2.cca(-1951926689), Localizer.Localize(StringTable2.cca(-1951926705)), BindingPointKind.Switch, BindingPointParameterKind.None);

        if (includeAdvanced)
        {
            yield return new BindingPoint(19, StringTable2.cca(-1951926658), Localizer.Localize(StringTable2.cca(-1951926684)), BindingPointKind.Command, BindingPointParameterKind.None);
            yield return new BindingPoint(20, StringTable2.cca(-1951926772), Localizer.Localize(StringTable2.cca(-1951926725)), BindingPointKind.Switch, BindingPointParameterKind.None);
        }
    }

    /// <summary>
    /// Only SongPosition has a range, 0 to 1. Any other id throws, so callers should ask only for
    /// the Float point's range.
    /// </summary>
    public FloatRange GetBindingRange(int id)
    {
        var command = (BindingCommand)id;
        if (command == BindingCommand.SongPosition)
            return new FloatRange(0f, 1f);
        throw new NotImplementedException(StringTable2.cca(-1951926577));
    }

    /// <summary>
    /// Switch ids return 1 or 0 from the matching shell query, and SongPosition returns a fraction.
    /// Command-only ids (ShowOverlay, HideOverlay, NextOverlay, the four scroll ids, LoadSong and
    /// Reserved) fall to default and throw.
    /// </summary>
    public float GetBindingValue(int id)
    {
        switch ((BindingCommand)id)
        {
            case BindingCommand.Auto:
                return AppHost.Shell.IsAuto() ? 1 : 0;

            case BindingCommand.Transpose:
                return AppHost.Shell.IsTransposeShown() ? 1 : 0;

            // This reads inverted compared with the other switches: 1 when GetOverlay() returns zero,
            // otherwise 0.
            case BindingCommand.Overlay:
                return AppHost.Shell.GetOverlay() != 0 ? 0 : 1;

            case BindingCommand.ShowLayout:
                return AppHost.Shell.IsLayoutShown() ? 1 : 0;

            case BindingCommand.ShowInternal:
                return AppHost.Shell.IsInternalShown() ? 1 : 0;

            case BindingCommand.ShowDaw:
                return AppHost.Shell.IsDawShown() ? 1 : 0;

            case BindingCommand.ShowPreset:
                return AppHost.Shell.IsPresetShown() ? 1 : 0;

            case BindingCommand.ShowDetails:
                return AppHost.Shell.IsDetailsShown() ? 1 : 0;

            case BindingCommand.ScrollLock:
                return AppHost.Shell.IsScrollLocked() ? 1 : 0;

            case BindingCommand.ShowNotes:
                return AppHost.Shell.IsNotesShown() ? 1 : 0;

            case BindingCommand.Follow:
                // Follow reads its state from the song follower, not from a flag on the shell
                // itself.
                return AppHost.Shell.GetSongFollower().IsFollowing() ? 1 : 0;

            case BindingCommand.SongPosition:
                // Position is read as a fraction of MaxPosition: Position 250 with MaxPosition
                // 1000 gives 0.25. A MaxPosition of 0 returns 0 straight away, because the
                // division would give NaN or infinity.
                double maxPosition = AppHost.Shell.GetShowNotesView().GetVerticalScrollbar().MaxPosition;
                if (maxPosition == 0)
                    return 0f;
                return (float)(AppHost.Shell.GetShowNotesView().GetVerticalScrollbar().Position / maxPosition);

            default:
                throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Switch ids pass IsAboveHalf(value) to the matching shell setter. Command ids ignore value
    /// and act on every call, so a binding that sends a value twice acts twice. Reserved and
    /// unknown ids return without doing anything, while the getter throws for them.
    /// </summary>
    public void SetBindingValue(int id, float value, uint timestamp, int origin)
    {
        switch ((BindingCommand)id)
        {
            case BindingCommand.Auto:
                AppHost.Shell.SetAuto(ParameterBinding.IsAboveHalf(value));
                return;

            case BindingCommand.Transpose:
                AppHost.Shell.SetTransposeShown(ParameterBinding.IsAboveHalf(value));
                return;

            case BindingCommand.ShowOverlay:
                // Runs a named command through the shell's command dispatcher with a null
                // argument. The Overlay switch below runs the same command when it turns on.
                AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952080271), null);
                return;

            // Each of the four scroll ids presses one button on the show-notes view's vertical
            // scrollbar, using the Scrollbar.Button named in its case. The value is ignored.
            case BindingCommand.PageUp:
                AppHost.Shell.GetShowNotesView().GetVerticalScrollbar().OnScrollButton(Scrollbar.Button.LineUp);
                return;

            case BindingCommand.PageDown:
                AppHost.Shell.GetShowNotesView().GetVerticalScrollbar().OnScrollButton(Scrollbar.Button.LineDown);
                return;

            case BindingCommand.LineUp:
                AppHost.Shell.GetShowNotesView().GetVerticalScrollbar().OnScrollButton(Scrollbar.Button.PageUp);
                return;

            case BindingCommand.LineDown:
                AppHost.Shell.GetShowNotesView().GetVerticalScrollbar().OnScrollButton(Scrollbar.Button.PageDown);
                return;

            case BindingCommand.SongPosition:
                // The target is MaxPosition times value, so 0.5 with MaxPosition 800 scrolls to
                // 400. Nothing is clamped here, so the result depends on value staying within the
                // 0..1 range that GetBindingRange reports.
                AppHost.Shell.GetShowNotesView().GetVerticalScrollbar().SetScrollPosition(AppHost.Shell.GetShowNotesView().GetVerticalScrollbar().MaxPosition * value, true);
                return;

            case BindingCommand.Overlay:
                // Above half runs the same command as ShowOverlay, and otherwise the same command
                // as HideOverlay. One switch can therefore both open and close the overlay.
                if (ParameterBinding.IsAboveHalf(value))
                    AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952080271), null);
                else
                    AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952079877), null);
                return;

            case BindingCommand.HideOverlay:
                AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952079877), null);
                return;

            case BindingCommand.NextOverlay:
                AppHost.Shell.GetCommandDispatcher().ExecuteCommand(StringTable2.cca(-1952080138), null);
                return;

            case BindingCommand.ShowLayout:
                AppHost.Shell.SetLayoutShown(ParameterBinding.IsAboveHalf(value));
                return;

            case BindingCommand.ShowInternal:
                AppHost.Shell.SetInternalShown(ParameterBinding.IsAboveHalf(value));
                return;

            case BindingCommand.ShowDaw:
                AppHost.Shell.SetDawShown(ParameterBinding.IsAboveHalf(value));
                return;

            case BindingCommand.ShowPreset:
                AppHost.Shell.SetPresetShown(ParameterBinding.IsAboveHalf(value));
                return;

            case BindingCommand.ShowDetails:
                AppHost.Shell.SetDetailsShown(ParameterBinding.IsAboveHalf(value));
                return;

            case BindingCommand.ScrollLock:
                AppHost.Shell.SetScrollLocked(ParameterBinding.IsAboveHalf(value));
                return;

            case BindingCommand.ShowNotes:
                AppHost.Shell.SetNotesShown(ParameterBinding.IsAboveHalf(value));
                return;

            case BindingCommand.LoadSong:
                // Shows the host controller's current song in the song follower. The incoming
                // value is ignored.
                AppHost.Shell.GetSongFollower().ShowSong(HostController.GetInstance().GetCurrentSong());
                return;

            case BindingCommand.Follow:
                AppHost.Shell.GetSongFollower().SetFollowing(ParameterBinding.IsAboveHalf(value));
                return;

            // Accepted and ignored, the same as any unknown id in the default case.
            case BindingCommand.Reserved:
                return;

            default:
                return;
        }
    }
}

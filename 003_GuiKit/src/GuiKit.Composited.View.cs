/*
 * Contracts between composited views and the native host that holds them. Some cover check, text
 * and click behaviour. The host contract covers repaint and layout scheduling, region
 * invalidation, focus tracking, and conversion between screen and client coordinates. It also
 * covers capture keyed by pointer id, drop-format registration, and subscriptions to
 * clipped-bounds changes.
 */
using System;
using SkiaSharp;
using GuiKit.Debug;
using GuiKit.Composited;

internal interface ITriStateCheckable
{
    bool IsChecked();

    /// <summary>
    /// The nullable result allows a third value besides true and false.
    /// </summary>
    System.Nullable<bool> GetCheckState();

    void SetCheckState(System.Nullable<bool> state);

    void Toggle();
}

internal interface ITextEditable
{
    bool IsEnabled();

    bool IsReadOnly();

    string GetText();

    void SetText(string text);
}

internal interface IRefreshable
{
    bool IsVisible();

    void PerformClick();
}

internal interface IViewHost
{
    void ScheduleRepaint();

    void ScheduleLayout();

    void InvalidateRect(GuiKit.Rectangle rect);

    void InvalidateLayout(GuiKit.Composited.View view);

    void ViewDetaching(GuiKit.Composited.View view);

    void SetFocus(GuiKit.Composited.View view);

    GuiKit.Composited.View GetFocus();

    GuiKit.Composited.View GetLastFocus();

    /// <summary>
    /// ToScreen and ToClient convert points in opposite directions.
    /// </summary>
    GuiKit.Vector ToScreen(GuiKit.Vector point);

    GuiKit.Vector ToClient(GuiKit.Vector point);

    IntPtr Handle { get; }

    GuiKit.Window ContainingWindow { get; }

    /// <summary>
    /// Each pointer call takes a pointer id, so capture is kept per pointer.
    /// </summary>
    void CapturePointer(int pointerId, GuiKit.Composited.View view);

    void ReleasePointer(int pointerId, GuiKit.Composited.View view);

    bool TrackPointer(int pointerId, GuiKit.Composited.View view);

    bool IsPointerCaptured(int pointerId, GuiKit.Composited.View view);

    void CancelPointer(int pointerId);

    /// <summary>
    /// The register flag selects adding or removing these formats.
    /// </summary>
    void UpdateDropFormats(string[] formats, bool register);

    void RegisterForOnClippedBoundsChanged(GuiKit.Composited.View view, bool register);

    void FireClippedBoundsChange(GuiKit.Composited.View view);
}

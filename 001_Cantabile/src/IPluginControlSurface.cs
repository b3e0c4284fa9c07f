using System;
using Cantabile;

/// <summary>
/// A rack slot (plug-in, media player or rack) as the track bindings and control surfaces see
/// it. Members an object does not have keep the neutral values given here; the content-changed
/// handlers and the colour come from RoutableObject.
/// </summary>
public interface IPluginControlSurface
{
    string GetDisplayName() => (this as RoutableObject)?.ReadName();

    string GetNotes() => null;

    string GetStatusText() => null;

    string GetStateName() => null;

    int GetProgramCount() => 0;

    int GetProgramIndex() => 0;

    void SetProgramIndex(int index)
    {
    }

    float Gain { get; set; }

    float GetLevel() => 1f;

    void SetLevel(float value)
    {
    }

    float GetValue() => 0f;

    void SetValue(float value)
    {
    }

    float GetPan() => 0f;

    void SetPan(float value)
    {
    }

    float GetBalance() => 0f;

    void SetBalance(float value)
    {
    }

    float GetWidth() => 0f;

    void SetWidth(float value)
    {
    }

    float PanPosition { get => 0f; set { } }

    float FadePosition { get => 0f; set { } }

    float PlaybackPosition { get => 0f; set { } }

    float Speed { get => 1f; set { } }

    int SelectedFileIndex { get => 0; set { } }

    int FileCount => 0;

    string Name => GetDisplayName();

    string Category => GetStatusText();

    string Description => GetNotes();

    BasicColor Color { get; set; }

    void AddContentChanged(Action handler);

    void RemoveContentChanged(Action handler);
}

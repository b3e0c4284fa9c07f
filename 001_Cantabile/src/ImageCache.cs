/// <summary>
/// Names of the control images of the program's resources (each resolved by GuiKit.Image through
/// the resource manager; a missing resource gives an empty bitmap).
/// </summary>
public static class ImageCache
{
    public const string Control_Knob = "Control_Knob";
    public const string Control_HSlider_Track = "Control_HSlider_Track";
    public const string Control_HSlider_Track_Selected = "Control_HSlider_Track_Selected";
    public const string Control_FaderCursor = "Control_FaderCursor";
    public const string Control_FaderCursor_Focused = "Control_FaderCursor_Focused";
}

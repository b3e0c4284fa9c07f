/// <summary>
/// Value scale of a ValueSlider. Integer is a plain number; gain sliders use the shared gain
/// scale (Gain and Decibels are that scale); the scrubber slider is a time position.
/// </summary>
public enum SliderMode
{
    Integer = 0,
    Time,
    Scale,
    Percent,
    Balance,
    Pan,
    Gain = Scale,
    Decibels = Scale,
    Horizontal = Time,
}

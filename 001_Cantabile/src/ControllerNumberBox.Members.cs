using Cantabile;

/// <summary>
/// The names callers use for the box's value and its "empty" special entry.
/// </summary>
internal sealed partial class ControllerNumberBox
{
    public int GetController() { return ParseValue(); }
    public int GetValue() { return ParseValue(); }
    public void SetController(int value) { DisplayValue(value); }
    public void SetValue(int value) { DisplayValue(value); }
    public void SetMinimum(int value) { SetMinimumValue(value); }

    // A negative value then reads and shows as the empty ("any") entry.
    public void SetAllowNone(bool value) { SetShowsFirstSpecialText(value); }
    public void SetAllowsNone(bool value) { SetShowsFirstSpecialText(value); }
    public void SetAllowsEmpty(bool value) { SetShowsFirstSpecialText(value); }
}

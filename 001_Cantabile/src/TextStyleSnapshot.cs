/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// one show note with its text style and image.
/// </summary>
internal sealed class TextStyleSnapshot<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>
{
    /// <summary>
    /// Each of the twelve arguments is stored unchanged in the property at the same position, from
    /// T0 in BackgroundColor to T11 in TextColor; nothing is checked, so a null argument stays
    /// null.
    /// </summary>
    public TextStyleSnapshot(T0 backgroundColor, T1 bold, T2 fixedPitch, T3 fontSize, T4 hidden, T5 image,
        T6 imageScale, T7 imageWidth, T8 imageHeight, T9 text, T10 textAlignment, T11 textColor)
    {
        BackgroundColor = backgroundColor;
        Bold = bold;
        FixedPitch = fixedPitch;
        FontSize = fontSize;
        Hidden = hidden;
        Image = image;
        ImageScale = imageScale;
        ImageWidth = imageWidth;
        ImageHeight = imageHeight;
        Text = text;
        TextAlignment = textAlignment;
        TextColor = textColor;
    }

    /// <summary>
    /// The properties are get-only, so their values are fixed once the constructor has run; each
    /// property's type is the matching type argument, chosen by the caller.
    /// </summary>
    public T0 BackgroundColor { get; }
    public T1 Bold { get; }
    public T2 FixedPitch { get; }
    public T3 FontSize { get; }
    public T4 Hidden { get; }
    public T5 Image { get; }
    public T6 ImageScale { get; }
    public T7 ImageWidth { get; }
    public T8 ImageHeight { get; }
    public T9 Text { get; }
    public T10 TextAlignment { get; }
    public T11 TextColor { get; }
}

using Cantabile;

/// <summary>
/// Something whose basic colour can be chosen from the colour menu.
/// </summary>
public interface ColorTarget
{
    BasicColor Color { get; set; }
}

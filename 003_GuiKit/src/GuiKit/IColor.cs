namespace GuiKit
{
    /// <summary>
    /// Interface that represents color consisting of red, green and blue color components.
    /// </summary>
    public interface IColor : IDrawable
    {
        /// <summary>
        ///  Returns an instance of the <see cref="GuiKit.Color"/>.
        /// </summary>
        /// <returns>The internal color.</returns>
        Color GetColor();
    }
}

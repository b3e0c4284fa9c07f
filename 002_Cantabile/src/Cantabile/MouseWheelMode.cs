namespace Cantabile
{
    /// <summary>
    /// Controls how the mouse wheel changes control movements
    /// </summary>
    internal enum MouseWheelMode
    {
        /// <summary>
        /// Mouse wheel has no affect
        /// </summary>
        Disabled,

        /// <summary>
        /// Mouse wheel always changes value (when mouse is over control)
        /// </summary>
        Enabled,

        /// <summary>
        /// Mouse wheel adjusts control when the designated key is pressed
        /// </summary>
        OnlyWithKey,
    }
}

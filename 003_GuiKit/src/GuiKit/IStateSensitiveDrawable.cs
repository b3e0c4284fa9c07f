namespace GuiKit
{
    /// <summary>
    /// Interface that controls do not have to be redrawn when their state changes.
    /// </summary>
    public interface IStateSensitiveDrawable
    {
        /// <summary>
        /// Returns true if the <see cref="IDrawable"/> needs to be redrawn after the state change.
        /// </summary>
        /// <param name="oldState">The old state.</param>
        /// <param name="newState">The new state.</param>
        /// <returns>True if the <see cref="IDrawable"/> needs to be redrawn.</returns>
        bool DoesNeedRedraw(ControlState oldState, ControlState newState);
    }
}

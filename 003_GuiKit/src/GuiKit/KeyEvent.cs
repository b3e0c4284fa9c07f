namespace GuiKit
{
    /// <summary>
    /// Specifies the phase of a key notification.
    /// </summary>
    public enum KeyEvent
    {
        /// <summary>Key pressed.</summary>
        Press,

        /// <summary>Key released.</summary>
        Release,

        /// <summary>Character produced by keyboard (e.g. respecting keyboard layout).</summary>
        Character,
    }
}

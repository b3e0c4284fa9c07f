namespace Cantabile
{
    /// <summary>
    /// The various runmodes that a plugin can be in
    /// </summary>
    internal enum RunMode
    {
        /// <summary>
        /// Implicit values 0, 1 and 2. Inserting a member renumbers those after it.
        /// </summary>
        Unloaded,       // Plugin physically unloaded
        Suspended,      // Suspended, shutting down or waiting for cleanup 
        Running,        // Plugin loaded and running
    }
}

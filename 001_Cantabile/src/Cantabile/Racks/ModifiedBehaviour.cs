namespace Cantabile.Racks
{
    /// <summary>
    /// The values are implicit and follow declaration order, so add new behaviours at the end.
    /// </summary>
    public enum ModifiedBehaviour
    {
        Never,                          // Changes never considered significant
        SignificantChanges,             // Parameter values and morph position are significant
        AnyChange,                      // Any change counts as being modified
        AnyChangeExceptViaBindings,     // Any change that doesn't go via an ActionKind.State.Modify binding counts as modified
        Always,                         // Any change resets back to unmodified
    }
}

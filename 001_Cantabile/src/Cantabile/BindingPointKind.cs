namespace Cantabile
{
    /// <summary>
    /// Value kind of a binding point. The first thirteen index TransitionTable.Table (source row,
    /// target column), so their order must match its rows: Object only triggers commands or feeds
    /// variants, the seven numeric kinds sit between Switch and Variant, and Midi is resolved to
    /// a concrete kind before any lookup.
    /// </summary>
    public enum BindingPointKind
    {
        None,
        Object,
        Command,
        Switch,
        Float,
        GainLevel,
        Integer,
        Index,
        PitchBend,
        ProgramNumber,
        BankedProgramNumber,
        Variant,
        Midi,
        Count,
    }
}

/// <summary>
/// What asked for a song change or update; it picks the auto-save setting used when the current
/// song is modified.
/// </summary>
public enum ItemActionKind
{
    User,
    Midi,
    SetList,
    Remote,
    ForceLoad,
    Changed,
    Self,
    Delete,

    MidiOperation = Midi,
    UserSelected = User,
    Select = SetList,
    UserSelect = SetList,
    JumpToSong = SetList,
}

/// <summary>
/// Media kind of a file, from MediaPlayerRack.GetFileKind; Wave and Nonaudio are other names for
/// Audio and Unknown.
/// </summary>
public enum SourceKind
{
    Unknown = 0,
    Audio = 1,
    Midi = 2,
    Wave = Audio,
    Nonaudio = Unknown,
}

/// <summary>
/// Style of a NavigableListRow: background and bottom border. The other names used by the row
/// classes are the same styles: Default, Route, TreeItem and Detail are regular highlighted rows,
/// Footer and Toolbar regular rows without highlight, Normal a group row, Center a centred group.
/// </summary>
public enum ViewKind
{
    TrackHeader = 0,
    RegularHilite,
    RegularNoHilite,
    TrackGroup,
    TrackGroupCenter,
    Instrument,
    Default = RegularHilite,
    Route = RegularHilite,
    TreeItem = RegularHilite,
    Detail = RegularHilite,
    Footer = RegularNoHilite,
    Toolbar = RegularNoHilite,
    Normal = TrackGroup,
    Center = TrackGroupCenter,
}

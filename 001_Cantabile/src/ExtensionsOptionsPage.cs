/*
 * CreateLayout builds the list and stores it in _list, and OnDidLoad then clears and refills it,
 * so the page relies on the layout being created before it loads. Rows come from HostController
 * and are sorted by display name; FormatItem shows each row's display name in one column and
 * DescribeKind's text in the other.
 */
using System.Linq;
using GuiKit;
using GuiKit.Forms;

/// <summary>
/// Options page listing the binding sources available to bindings: the built-in ones and those
/// added by extensions, with whether each can be a binding's source and/or target.
/// </summary>
internal sealed class ExtensionsOptionsPage : OptionsPage
{
    /// <summary>
    /// Ids handed to each ListViewColumn and compared in FormatItem; any column id other than
    /// NameColumn shows the kind.
    /// </summary>
    const int NameColumn = 0;
    const int KindColumn = 1;

    ListView<IBindingSource> _list;

    public ExtensionsOptionsPage() : base(Localizer.Localize("#Extensions"))
    {
    }

    public override void OnDidLoad()
    {
        base.OnDidLoad();
        // Clearing first makes a second load replace the rows rather than append duplicates.
        _list.Items.Clear();
        _list.Items.AddRange(HostController.GetInstance().EnumeratePlugins().OrderBy(x => x.GetBindingDisplayName()));
    }

    static string DescribeKind(IBindingSource source)
    {
        // input is whatever __n7b1c92a38126d36a3ff79155 returns; output is whether the source can
        // be a binding target.
        bool input = source.__n7b1c92a38126d36a3ff79155();
        bool output = source.CanBindAsTarget();
        // For example, input true and output false gives "#Source"; both false gives "#None".
        return Localizer.Localize(input && output ? "#SourceAndTarget" : input ? "#Source" : output ? "#Target" : "#None");
    }

    public override View CreateLayout()
    {
        return new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(20, -5, 10, 10),
            Spacing = 7,
            InitSubViews = new View[]
            {
                new SectionHeader(Title),
                (_list = new ListView<IBindingSource>()
                {
                    Width = -1,
                    Height = -1,
                    Weight = 1,
                    LoadColumns = new ListViewColumn[]
                    {
                        new ListViewColumn(Localizer.Localize("#Name"), 280, NameColumn, Gravity.Left),
                        new ListViewColumn(Localizer.Localize("#Kind"), 150, KindColumn, Gravity.Left),
                    },
                    FormatItem = (row, col) => col == NameColumn ? row.GetBindingDisplayName() : DescribeKind(row),
                }),
            }
        };
    }
}

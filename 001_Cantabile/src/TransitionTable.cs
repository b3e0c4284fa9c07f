/// <summary>
/// Holds a fixed 13 by 13 grid of BindingMode values that is read by indexing with two numbers from
/// 0 to 12; any index outside that range throws IndexOutOfRangeException. The constructor does
/// nothing, and all data sits in the static Table field. Row 0 and columns 0, 1 and 12 are Invalid
/// everywhere. Column 11 is None in every other row.
/// </summary>
internal sealed class TransitionTable
{
    public TransitionTable() : base()
    {
    }
    /// <summary>
    /// Table[3,5] gives OnOffValue and Table[6,7] gives EncodedIndex; that is the only EncodedIndex
    /// cell. InvokeOnOff appears only at [3,2] and Invertable only at [3,3]. Apart from row 1,
    /// which is Invalid, column 3 is LatchMode in rows 2 and 4 through 12. The field is public and
    /// not readonly, so its cells can be changed at run time.
    /// </summary>
    public static BindingMode[,] Table = new BindingMode[,]
    {
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.LatchMode, BindingMode.SingleValue, BindingMode.SingleValue, BindingMode.SingleValue, BindingMode.SingleValue, BindingMode.SingleValue, BindingMode.SingleValue, BindingMode.SingleValue, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.InvokeOnOff, BindingMode.Invertable, BindingMode.OnOffValue, BindingMode.OnOffValue, BindingMode.OnOffValue, BindingMode.OnOffValue, BindingMode.OnOffValue, BindingMode.OnOffValue, BindingMode.OnOffValue, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.LatchMode, BindingMode.Mapping, BindingMode.Mapping, BindingMode.Mapping, BindingMode.Invalid, BindingMode.Mapping, BindingMode.Mapping, BindingMode.Mapping, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.LatchMode, BindingMode.Mapping, BindingMode.Mapping, BindingMode.Mapping, BindingMode.Invalid, BindingMode.Mapping, BindingMode.Mapping, BindingMode.Mapping, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.LatchMode, BindingMode.Mapping, BindingMode.Mapping, BindingMode.Mapping, BindingMode.EncodedIndex, BindingMode.Mapping, BindingMode.None, BindingMode.None, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.LatchMode, BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.None, BindingMode.Invalid, BindingMode.None, BindingMode.None, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.LatchMode, BindingMode.Mapping, BindingMode.Mapping, BindingMode.Mapping, BindingMode.Invalid, BindingMode.Mapping, BindingMode.Mapping, BindingMode.Mapping, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.LatchMode, BindingMode.Mapping, BindingMode.Mapping, BindingMode.None, BindingMode.None, BindingMode.Mapping, BindingMode.None, BindingMode.None, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.LatchMode, BindingMode.Mapping, BindingMode.Mapping, BindingMode.None, BindingMode.None, BindingMode.Mapping, BindingMode.None, BindingMode.None, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.LatchMode, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.Invalid },
        { BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.LatchMode, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.Invalid, BindingMode.None, BindingMode.Invalid },
    };
}

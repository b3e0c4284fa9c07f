/// <summary>
/// How a source drives a target, looked up from the two point kinds in TransitionTable.
/// </summary>
public enum BindingMode
{
    Invalid,
    None,
    LatchMode,
    SingleValue,
    OnOffValue,
    InvokeOnOff,
    Invertable,
    Mapping,
    EncodedMapping,
    EncodedIndex,
}

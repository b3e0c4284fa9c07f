/// <summary>
/// Describes one bindable point by id, name, label and kind. IsCommand is derived from the kind at
/// construction. IsNone compares only the name, so any point named "none", not just None, counts as
/// none.
/// </summary>
public struct BindingPoint
{
    public int Id;
    public string Name;
    public string Label;
    public Cantabile.BindingPointKind Kind;
    public Cantabile.BindingPointParameterKind ParameterKind;
    public bool IsCommand;

    // Constructs
    public BindingPoint(int id, string name, string label, Cantabile.BindingPointKind kind, 
        Cantabile.BindingPointParameterKind parameterKind = Cantabile.BindingPointParameterKind.None)
    {
        Id = id;
        Name = name;
        Label = label;
        Kind = kind;
        ParameterKind = parameterKind; 
        IsCommand = kind == Cantabile.BindingPointKind.Command;
    }

    public static BindingPoint None = new BindingPoint(-1, "none", null, Cantabile.BindingPointKind.None);

    public bool IsNone()
    {
        return Name == "none";
    }
}

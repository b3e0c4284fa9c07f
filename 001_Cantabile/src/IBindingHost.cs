/// <summary>
/// A view that tells the shell which object bindings created from it should refer to.
/// </summary>
public interface IBindingHost
{
    /// <summary>True to leave the shell's binding object unchanged when this view gets focus.</summary>
    bool __naf8fbde428d30b68a1b9acdf();

    /// <summary>The object this view shows; only asked when the first member is false.</summary>
    object __n2199850ec9b582bccaaf36a4() => null;
}

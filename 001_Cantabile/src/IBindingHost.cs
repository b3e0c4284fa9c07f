/// <summary>
/// A view that tells the shell which object bindings created from it should refer to.
/// </summary>
public interface IBindingHost
{
    /// <summary>True to leave the shell's binding object unchanged when this view gets focus.</summary>
    bool KeepsBindingObject();

    /// <summary>The object this view shows; only asked when the first member is false.</summary>
    object GetBindingObject() => null;
}

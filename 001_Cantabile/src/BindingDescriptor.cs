/// <summary>
/// Carries a caption, a tag and its own options bag, created empty.
/// </summary>
public sealed class BindingDescriptor
{
	public string Caption;
	public string Tag;
	public PropertyBag2 Options = new PropertyBag2();
}

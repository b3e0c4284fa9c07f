/// <summary>
/// An object that can be picked from a list by its title (ItemPickerDialog).
/// </summary>
public interface IDescribable
{
    // Objects without a title of their own use their binding-source name, their path or text
    string GetTitle() => (this as IBindingSource)?.GetStoredName() ?? (this as ProjectItem)?.DescribePath() ?? ToString();
}

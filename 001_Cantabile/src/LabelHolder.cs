/// <summary>
/// Holds a string passed to the constructor and returns it unchanged from ToString.
/// </summary>
internal sealed class LabelHolder
{
    private string label;

    public LabelHolder(string a)
    {
        this.label = a;
    }

    public override string ToString()
    {
        return this.label;
    }
}

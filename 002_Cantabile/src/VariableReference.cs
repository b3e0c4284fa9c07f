/// <summary>
/// The result of a "var name = value" declaration: a name and the value given to it.
/// </summary>
internal sealed class VariableReference
{
	private readonly string mName;
	private readonly object mValue;

	public VariableReference( string name, object value )
	{
		mName = name;
		mValue = value;
	}

	public string GetName()
	{
		return mName;
	}

	public object GetValue()
	{
		return mValue;
	}
}

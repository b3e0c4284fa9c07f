/// <summary>
/// Mutable string pair whose constructor copies both arguments into public fields.
/// </summary>
public sealed class KeyValuePair2
{
	public string Key;
	public string Value;

	public KeyValuePair2(string key, string value)
	{
		this.Key = key;
		this.Value = value;
	}
}

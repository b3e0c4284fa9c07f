/// <summary>
/// Colored item with a title, configurable under the key "title".
/// </summary>
public sealed class TitledSetting : ColoredItemBase
{
	string _title;

	[Configurable("title")]
	public string Title
	{
		get
		{
			return _title;
		}
		set
		{
			_title = value;
		}
	}
}

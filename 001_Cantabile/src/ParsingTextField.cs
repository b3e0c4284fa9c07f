/// <summary>
/// Text field that holds a ParsedValue. When focus leaves, the text is parsed and rewritten in its
/// formatted form, so text that fails to parse is replaced by whatever TryParse leaves in its out
/// value. TookFocus is raised after the base focus handling.
/// </summary>
internal sealed class ParsingTextField : GuiKit.Forms.TextField
{
	// Raised when the field receives the keyboard focus
	public System.Action TookFocus;

	public ParsingTextField()
	{
	}

	public ParsedValue ReadValue()
	{
		ParsedValue value;
		ParsedValue.TryParse(Text, out value);
		return value;
	}

	public void WriteValue(ParsedValue value)
	{
		Text = value.FormatValue();
	}

	public bool TryReadValue()
	{
		ParsedValue value;
		return ParsedValue.TryParse(Text, out value);
	}

	protected override void OnSetFocus()
	{
		base.OnSetFocus();
		TookFocus?.Invoke();
	}

	protected override void OnKillFocus()
	{
		WriteValue(ReadValue());
		base.OnKillFocus();
	}
}

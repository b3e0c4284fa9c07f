/*
 * Dialog that opens with the transport's current position, formatted as time text, for the user to
 * edit. On apply, it parses the text as a TimeCode and seeks the transport to it. A rejected value
 * raises a ValidationError on the field before any seek happens.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class TextValueDialog : GuiKit.Dialog
{
	HostTransport _transport;

	public TextValueDialog(HostTransport transport, bool alternateFormat)
	{
		_transport = transport;
		Title = LC.Edit_VariationName;

		Content = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(10),
			Spacing = 8,
			InitSubViews = new View[]
			{
				new Label(LC.Name),
				_nameEditor = new TextField()
				{
					Width = 300,
					MarginTop = -3,
					Text = transport.FormatTime(transport.GetPosition(), alternateFormat),
				},
				new Label("M 99"),
				new OKCancelButtons(Orientation.Horizontal),
			},
		};
	}

	/// <summary>
	/// Assigned inside the constructor's view initializer, so it exists before ApplyChanges can
	/// run.
	/// </summary>
	TextField _nameEditor;

	public override void ApplyChanges()
	{
		TimeCode timeCode;
		// Both unparsable text and a non-zero Sign are rejected; the error names the field.
		if (!TimeCode.TryParse(_nameEditor.Text, out timeCode) || timeCode.Sign != 0)
			throw new ValidationError(IDC.themename_invalid, _nameEditor);

		// The seek happens before base.ApplyChanges, so a rejected value leaves the position
		// unchanged.
		_transport.SeekTo(_transport.ConvertTimeCode(timeCode));

		base.ApplyChanges();
	}
}

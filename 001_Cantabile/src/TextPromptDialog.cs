/*
 * Shows a modal prompt with a label, one text field and OK/Cancel buttons, and hands the accepted
 * text to a caller-supplied callback. Confirming runs through OnOK. Unchanged text can close the
 * dialog without calling the callback, and empty input can be rejected. Any exception from
 * validation or the callback keeps the dialog open.
 */
using System;
using GuiKit;
using GuiKit.Forms;

/// <summary>
/// A simple dialog that prompts for a line of text
/// </summary>
internal sealed class TextPromptDialog : Dialog
{
    private bool _allowEmpty;
    private Action<string> _onAccept;
    private TextField _textField;
    private string _originalText;
    private string _enteredText;
    private bool _closeIfUnchanged;

    public TextPromptDialog(string title, string initialText, Action<string> onAccept)
    {
        Title = title;
        // Closing on unchanged text is on by default, so a caller has to opt out to get the
        // callback for unchanged input.
        SetCloseIfUnchanged(true);

        var layout = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
        };
        layout.InitSubViews = new View[]
        {
            new Label(Localizer.Localize(StringTable2.Get(-1952091317))),
            _textField = new TextField
            {
                Text = initialText,
                Width = 300,
                MarginTop = -3,
            },
            new OKCancelButtons(Orientation.Horizontal),
        };
        Content = layout;

        // Kept for the unchanged check in OnOK, which compares the raw field text against this
        // string.
        _originalText = initialText;
        _onAccept = onAccept;
    }

    public bool GetAllowEmpty()
    {
        return _allowEmpty;
    }

    public void SetAllowEmpty(bool value)
    {
        _allowEmpty = value;
    }

    public string GetEnteredText()
    {
        return _enteredText;
    }

    public bool GetCloseIfUnchanged()
    {
        return _closeIfUnchanged;
    }

    public void SetCloseIfUnchanged(bool value)
    {
        _closeIfUnchanged = value;
    }

    /// <summary>
    /// Unchanged text ends the dialog with a false result and never calls the callback.
    /// </summary>
    public override void OnOK()
    {
        // Nothing changed?
        if (GetCloseIfUnchanged() && _textField.Text == _originalText)
        {
            EndModal(false);
            return;
        }

        try
        {
            // The trimmed text is what the empty check sees, so input of only spaces counts as
            // empty. The callback receives the untrimmed field text.
            _enteredText = _textField.Text.Trim();
            if (!GetAllowEmpty() && string.IsNullOrEmpty(_enteredText))
                throw new InvalidOperationException(Localizer.Localize(StringTable2.Get(-1952091270)));

            _onAccept(_textField.Text);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the callback leaves the dialog open with no message.
            return;
        }
        catch (Exception x)
        {
            // Any other failure, including the empty-text rejection, puts focus back in the field,
            // shows the exception message and keeps the dialog open.
            _textField.TakeFocus();
            MessageBox.Error(x.Message);
            return;
        }

        // Reached only when the callback returned normally.
        base.OnOK();
    }
}

/// <summary>
/// Default contents of the feedback form's e-mail field.
/// </summary>
internal sealed class EmailDefaults
{
    /// <summary>
    /// No address is known before the user's saved details are loaded, so the field starts empty.
    /// </summary>
    public string GetEmail()
    {
        return string.Empty;
    }
}

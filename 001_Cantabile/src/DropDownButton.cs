/*
 * Button with success-coloured text and an image drawn at its east edge; each click flips its
 * checked state.
 */
using GuiKit;
using GuiKit.Composited;

internal sealed class DropDownButton : GuiKit.Composited.Button
{
    public DropDownButton(string title) : base(title)
    {
        TextColor = GuiTheme.SuccessColor;

        Image = new SelectDrawable(
            normal: new ImageDrawable(StringTable2.cca(-1952079971), Gravity.East),
            null,
            null,
            normalAndChecked: new ImageDrawable(StringTable2.cca(-1952079940), Gravity.East),
            null,
            null,
            null,
            null,
            null);
        DrawPadding = new EdgeInsets(left: 20, 0,0,0);
    }

    public override void OnClick()
    {
        // The toggle happens before base.OnClick, so that call already sees the new checked state.
        StateChecked = !StateChecked;
        base.OnClick();
    }
}

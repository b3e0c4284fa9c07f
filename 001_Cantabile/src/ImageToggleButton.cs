/*
 * Builds a 22-by-22 image button whose icon is chosen from the control's state, with an optional
 * toggle mode that flips its checked state on each click. SetImage stores a normal and a checked
 * image path and rebuilds the icon through UpdateIcon, which also runs whenever recoloring
 * changes. When the base finds no hit, a visible button accepts any point whose X falls between
 * its frame's left and right edges, regardless of Y.
 */
using GuiKit;
using GuiKit.Composited;
using Option = GuiKit.StyleSelector<GuiKit.IDrawable>.Option;

internal class ImageToggleButton : Button
{
	string imagePath;
	string checkedImagePath;
	bool isToggle;
	bool useRecolor = true;

	public ImageToggleButton(string P_0) :
		base(string.Empty)
	{
		AccessibilityText = P_0;
		Width = 22;
		Height = 22;

		// The background shows the button drawable while pressed and the input image while the
		// mouse is over it.
		Background = new SelectDrawable(new Option[]
		{
			new Option(ControlState.Pressed, ControlState.Pressed, GuiTheme.ButtonDrawable),
			new Option(ControlState.MouseOver, ControlState.MouseOver, GuiTheme.InputImage)
		});

		TakesFocusOnClick = false;
	}
	public ImageToggleButton(string P_0, string P_1) :
		this(P_0)
	{
		SetImage(P_1);
	}
	public ImageToggleButton(string P_0, string P_1, string P_2) :
		this(P_0)
	{
		SetImage(P_1, P_2);
	}
	public void SetImage(string P_1)
	{
		// The checked path comes from replacing one fixed substring in the normal path. If that
		// substring is absent, both paths are the same; a null path throws here.
		SetImage(P_1, P_1.Replace(StringTable2.cca(-1952175257), StringTable2.cca(-1952175336)));
	}
	public void SetImage(string P_1, string P_2)
	{
		imagePath = P_1;
		checkedImagePath = P_2;
		UpdateIcon();
	}
	/// <summary>
	/// Both images are reloaded on every call. The options list each checked variant ahead of its
	/// unchecked counterpart and put the unconditional default last.
	/// </summary>
	void UpdateIcon()
	{
		Image img, imgguest;

		img = new Image(imagePath);
		imgguest = new Image(checkedImagePath);

		var drawable = new SelectDrawable();

		// With recolor on, the hover and press states show white-tinted copies of the images; with
		// it off, only the checked and default images are used.
		if (useRecolor)
		{
			var imgOver = new ImageDrawable(img.Recolor(Color.White), Gravity.Center);
			var imgGuestOver = new ImageDrawable(imgguest.Recolor(Color.White), Gravity.Center);

			drawable.Add(new Option(ControlState.MouseDown | ControlState.Checked, ControlState.MouseDown | ControlState.Checked, imgGuestOver));
			drawable.Add(new Option(ControlState.MouseDown, ControlState.MouseDown, imgOver));
			drawable.Add(new Option(ControlState.MouseOver | ControlState.Checked, ControlState.MouseOver | ControlState.Checked, imgGuestOver));
			drawable.Add(new Option(ControlState.MouseOver, ControlState.MouseOver, imgOver));
		}

		drawable.Add(new Option(ControlState.Checked, ControlState.Checked, new ImageDrawable(imgguest, Gravity.Center)));
		drawable.Add(new Option(new ImageDrawable(img, Gravity.Center)));

		Image = drawable;
	}
	public bool GetUseRecolor()
	{
		return useRecolor;
	}
	public void SetUseRecolor(bool P_1)
	{
		// Returns early when the value is unchanged, since UpdateIcon reloads both images.
		if (useRecolor == P_1)
			return;

		useRecolor = P_1;
		UpdateIcon();
	}
	public bool GetIsToggle()
	{
		return isToggle;
	}
	public void SetIsToggle(bool P_1)
	{
		isToggle = P_1;
	}
	public override void OnClick()
	{
		// Toggle mode flips the checked state before the base click handling runs, so that
		// handling already sees the new state.
		if (GetIsToggle())
			StateChecked = !StateChecked;

		base.OnClick();
	}
	public override View HitTest(PointerKind P_1, Vector P_2, bool P_3)
	{
		View result;

		result = base.HitTest(P_1, P_2, P_3);

		if (result != null)
			return result;

		if (Visibility != Visibility.Visible)
			return null;

		// The check covers only the horizontal range [Left, Right), so a point above or below the
		// frame still hits.
		if (P_2.X >= Frame.Left && P_2.X < Frame.Right)
			return this;

		return null;
	}
}

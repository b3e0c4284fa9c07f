/*
 * A notice panel with a colored message label and two buttons: one hides the panel, the other
 * opens the URL set through SetUrl. Every instance is recorded in a static list, so one bitmask
 * can hide or show all notices together. Each view carries its own flag bits, and the mask is
 * matched against them. GetHiddenMask builds a mask from the views that are currently hidden, and
 * ApplyHiddenMask later sets Gone on each view again from such a mask.
 */
using GuiKit;
using GuiKit.Composited;
using System.Linq;

public sealed class DismissibleNoticeView : LinearLayout
{
    public DismissibleNoticeView()
        : base(Orientation.Vertical)
    {
        Width = -1;
        Height = -2;
        Background = GuiTheme.ButtonFaceColor;
        Padding = new EdgeInsets(10);
        Spacing = 10;

        // _label is assigned inside this initializer, so GetMessage and SetMessage only work once
        // the constructor has run.
        InitSubViews = new View[]
        {
            _label = new Label
            {
                Background = GuiTheme.ButtonFaceColor,
                TextColor = GuiTheme.SuccessColor,
                Gravity = Gravity.Left | Gravity.CenterV,
                Width = -1,
                Height = -2,
            },
            new LinearLayout(Orientation.Horizontal)
            {
                Spacing = 10,
                Gravity = Gravity.Left | Gravity.CenterV,
                InitSubViews = new View[]
                {
                    new Button(Localizer.Localize("FoldBox.Hide"))
                    {
                        // When pressed or highlighted, the text uses the backdrop color, otherwise
                        // the success color. The background uses the button drawable when
                        // highlighted, otherwise the panel image.
                        TextColor = new SelectColor(new StyleSelector<Color>.Option(ControlState.Pressed, ControlState.Pressed, GuiTheme.BackdropColor), new StyleSelector<Color>.Option(ControlState.Highlighted, ControlState.Highlighted, GuiTheme.BackdropColor), new StyleSelector<Color>.Option(GuiTheme.SuccessColor)),
                        Background = new SelectDrawable(new StyleSelector<IDrawable>.Option(ControlState.Highlighted, ControlState.Highlighted, GuiTheme.ButtonDrawable), new StyleSelector<IDrawable>.Option(GuiTheme.PanelImage)),
                        TakesFocus = false,
                        Padding = new EdgeInsets(10, 3, 10, 3),
                        Click = OnHide,
                    },
                    new Button(Localizer.Localize("FoldBox.GoToToolSettings"))
                    {
                        TextColor = new SelectColor(new StyleSelector<Color>.Option(ControlState.Pressed, ControlState.Pressed, GuiTheme.BackdropColor), new StyleSelector<Color>.Option(ControlState.Highlighted, ControlState.Highlighted, GuiTheme.BackdropColor), new StyleSelector<Color>.Option(GuiTheme.SuccessColor)),
                        Background = new SelectDrawable(new StyleSelector<IDrawable>.Option(ControlState.Highlighted, ControlState.Highlighted, GuiTheme.ButtonDrawable), new StyleSelector<IDrawable>.Option(GuiTheme.PanelImage)),
                        TakesFocus = false,
                        Padding = new EdgeInsets(10, 3, 10, 3),
                        Click = OnGoToToolSettings,
                    },
                }
            }
        };

        // Registration puts this view within reach of ApplyHiddenMask and GetHiddenMask.
        _instances.Add(this);
    }

    /// <summary>
    /// A registry shared by all instances; the constructor is the only place that fills it.
    /// </summary>
    static WeakReferenceList<DismissibleNoticeView> _instances = new WeakReferenceList<DismissibleNoticeView>();

    public static void ApplyHiddenMask(uint hiddenMask)
    {
        // A view is hidden when its flags share any bit with the mask. With mask 0b0101, flags
        // 0b0100 give Gone true and flags 0b0010 give Gone false. A view with flags 0 is never
        // hidden by a mask.
        _instances.GetItems().ForEach(x => x.Gone = (hiddenMask & x.GetVisibilityFlags()) != 0);
    }

    public static uint GetHiddenMask()
    {
        uint hiddenMask = 0;

        // ORs together the flags of every hidden view. Views hidden with flags 0b0001 and 0b0100
        // yield 0b0101. Passing that back to ApplyHiddenMask also hides any other view that shares
        // one of those bits.
        _instances.GetItems().Where(x => x.Gone).ForEach(x => hiddenMask |= x.GetVisibilityFlags());
        return hiddenMask;
    }

    uint _visibilityFlags;
    string _url;

    public uint GetVisibilityFlags()
    {
        return _visibilityFlags;
    }

    public void SetVisibilityFlags(uint flags)
    {
        _visibilityFlags = flags;
    }

    public string GetUrl()
    {
        return _url;
    }

    public void SetUrl(string url)
    {
        _url = url;
    }

    Label _label;

    public string GetMessage()
    {
        return _label.Text;
    }

    public void SetMessage(string message)
    {
        _label.Text = message;
    }

    void OnGoToToolSettings()
    {
        Platform.OpenURL(GetUrl());
    }

    void OnHide()
    {
        // Hides only this view. The hidden state is carried to other notices only through
        // GetHiddenMask and ApplyHiddenMask.
        Gone = true;
    }
}

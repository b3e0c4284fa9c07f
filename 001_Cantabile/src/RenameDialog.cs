/*
 * A dialog that asks for a name and a filename prefix, both filled in from the constructor
 * arguments. Each text field has a dropdown button next to it. The popup menu on that button
 * reaches its field through a delegate: the name field uses a file menu and the prefix field uses
 * a folder menu. Callers read the current text back through the two getters.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class RenameDialog : Dialog
{
    /// <summary>
    /// Both fields are assigned inside the layout initializer. The popup-menu delegates read them
    /// only when called, after the assignments have run.
    /// </summary>
    TextField _txtName;
    TextField _txtPrefix;

    public RenameDialog(string name, string prefix)
    {
        Title = Localizer.Localize("SaveSetup");

        var ls = new LinearLayout(Orientation.Vertical)
        {
            Spacing = 10,
            Padding = new EdgeInsets(10),
            MinWidth = 480
        };

        // The negative bottom margin on each label pulls its field up closer to it.
        ls.InitSubViews = new View[] {
                	new Label(Localizer.Localize("SaveSetupDescription")) { MarginBottom = -7 },
                	new LinearLayout(GuiKit.Orientation.Horizontal)
				          {
					          Height = GuiKit.Measure.Auto,
					         Spacing = 5,

					         InitSubViews = new View[] {
						         (_txtName = new TextField() { Width = GuiKit.Measure.Stretch, Text = name }),
						         new Button(SpecialButton.Dropdown)
					        { MinHeight = 22, Height = GuiKit.Measure.Stretch,  PopupMenu = EditorMenus.CreateFileMenu(true,()=>_txtName), PopupMenuBelow = false}
					         }
				         },
                	new Label(Localizer.Localize("FilenamePrefix")) { MarginBottom = -7 },
                	new LinearLayout(GuiKit.Orientation.Horizontal)
				          {
					          Height = GuiKit.Measure.Auto,
					         Spacing = 5,

					         InitSubViews = new View[] {
						         (_txtPrefix = new TextField() { Width = GuiKit.Measure.Stretch, Text = prefix} ),
						         new Button(SpecialButton.Dropdown)
					        { MinHeight = 22, Height = GuiKit.Measure.Stretch,  PopupMenu = EditorMenus.CreateFolderMenu(()=>_txtPrefix), PopupMenuBelow = false}
					         }
				         },
                	new OKCancelButtons(GuiKit.Orientation.Horizontal)
            };
        Content = ls;
    }

    public string GetNameText()  { return _txtName.Text; }
    /// <summary>
    /// Returns the prefix field's text, despite the method's name.
    /// </summary>
    public string GetValueText()  	{ return _txtPrefix.Text; }


}

/*
 * Asks where to write an exported file. It shows the source file read-only and proposes a name in
 * the songs folder with the source file's name and a .py extension. The Browse button and the
 * Python/Lua radio group keep the file name and format in step, and the radio group is hidden
 * unless the edition has Lua scripting. OnOK confirms overwriting an existing file and creating a
 * missing folder before calling the base OnOK; callers read the chosen path with GetFilePath.
 */
using GuiKit;
using GuiKit.Forms;
using System;

public sealed class ExportFileDialog : GuiKit.Dialog
{
    string filename;
    TextField textFile;
    ViewGroup radioFormat;

    public ExportFileDialog(string filename)
    {
        Title = "Input";
        Resizeable = true;
        this.filename = filename;
        var content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            MinWidth = 450,
            InitSubViews = new View[]
            {
                new Label("Save inputs to:"),
                new TextField()
                {
                    Text = filename,
                    Width = -1,
                    ReadOnly = true,
                },

                new Label("Output file name:"),
                textFile = new TextField() { Text = System.IO.Path.ChangeExtension(System.IO.Path.Combine(HostController.GetInstance().GetSongsFolder(), System.IO.Path.GetFileName(filename)), ".py"), Width = -1 },
                new Button("Browse...")
                {
                    GravityOverride = Gravity.Right,
                    Click = () =>
                    {
                        // The browse dialog opens in the songs folder with the current text as the
                        // suggested name.
                        FileDialog dlg = new FileDialog()
                        {
                            Directory = HostController.GetInstance().GetSongsFolder(),
                            FileName = textFile.Text,
                        };

                        // File types are label/pattern pairs; Lua files are offered only when the
                        // edition has Lua scripting.
                        if (AppInfo.HasEdition(FeatureFlag.LuaScripting))
                        {
                            dlg.LoadFileTypes = new string[]
                            {
                                Localizer.Localize("All Files"), "*.*", Localizer.Localize("Lua Files"), "*.lua"
                            };
                        }
                        else
                        {
                            dlg.LoadFileTypes = new string[]
                            {
                                Localizer.Localize("All Files"), "*.*"
                            };
                        }
                        // Cancelling the save prompt leaves both the text and the selected format
                        // untouched.
                        if (!dlg.PromptSave())
                            return;

                        textFile.Text = dlg.FileName;
                        // The format follows the picked extension, compared in lower case: ".LUA"
                        // selects Lua (index 1), and anything else selects Python (index 0).
                        radioFormat.SelectedRadioIndex =
                            System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant() == ".lua" ? 1 : 0;
                    }
                },

                radioFormat = new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 8,
                    RadioGroup = true,
                    Gone = !AppInfo.HasEdition(FeatureFlag.LuaScripting),
                    InitSubViews = new View[]
                    {
                        new Label("Format:"),
                        new RadioButton("Python")
                        {
                            MinWidth = 40,
                            Click = OnRadioFormatClick,
                        },
                        new RadioButton("Lua")
                        {
                            MinWidth = 40,
                            Click = OnRadioFormatClick,
                        }
                    }
                },
                new LinearLayout(Orientation.Horizontal)
                {
                    Width = -1,
                    Height = -2,
                    Gravity = Gravity.Middle | Gravity.Right,
                    Spacing = 5,
                    InitSubViews = new View[]
                    {
                        new Button("API Reference")
                        {
                            Click = () =>
                            {
                                Platform.OpenURL("https://developer.example/api/index.html");
                            }
                        },
                        new FrameLayout(){Width=-1},
                        new Button(Localizer.Localize("OK")) { IsDefault = true },
                        new Button(Localizer.Localize("Cancel")) { IsCancel = true }
                    }
                }
            }
        };
        Content = content;
        // Python is selected to match the .py name proposed above; radioFormat is only assigned
        // inside the initializer, so this has to come after it.
        radioFormat.SelectedRadioIndex = 0;
    }

    void OnRadioFormatClick()
    {
        try
        {
            // Only the extension is swapped, so "Set.py" becomes "Set.lua"; any exception from
            // ChangeExtension is swallowed and the text stays as it was.
            var fmt = radioFormat.SelectedRadioIndex == 0 ? ".py" : ".lua";
            textFile.Text = System.IO.Path.ChangeExtension(textFile.Text, fmt);
        }
        catch { }
    }


    /// <summary>
    /// Returns the field text as is; the checks on it happen in OnOK.
    /// </summary>
    public string GetFilePath()
    {
        return textFile.Text;
    }

    public override void OnOK()
    {
        try
        {
            // Declining to overwrite returns without calling base.OnOK, so the dialog stays open.
            if (System.IO.File.Exists(textFile.Text) &&
                !MessageBox.PromptYesNo(string.Format("The file '{0}' already exists.  Do you want to overwrite it?", textFile.Text)))
                return;

            var dir = System.IO.Path.GetDirectoryName(textFile.Text);
            if (!System.IO.Directory.Exists(dir))
            {
                if (!MessageBox.PromptYesNo(string.Format("The directory '{0}' doesn't exist.  Do you want to create it?", dir)))
                    return;

                // The folder is created as soon as the user confirms, before base.OnOK runs.
                System.IO.Directory.CreateDirectory(dir);
            }
        }
        catch (Exception x)
        {
            // Errors from the file checks or from creating the folder are shown, and the dialog
            // stays open.
            MessageBox.Error(x.Message);
            return;
        }

        // Reached only when the file is new or overwriting was confirmed, and the folder exists or
        // was just created.
        base.OnOK();
    }
}

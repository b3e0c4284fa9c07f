/*
 * Dialog that asks for a file name, saves an empty Rack under that name in the racks folder, and
 * closes only when the save succeeds. OnOK checks in order for a blank name, a missing folder, bad
 * characters and an existing file. Each failed or declined check returns and leaves the dialog
 * open.
 */
using GuiKit;
using GuiKit.Forms;
using System;
using System.IO;
using System.Linq;

internal sealed class NewFileDialog : Dialog
{
    TextField _txtFilename;
    TextField _txtWorkingDirectory;

    public NewFileDialog()
    {
        Title = Localizer.Localize(StringTable2.cca(-1952094015));
        // The folder field is read-only and prefilled, so only the file name is user input.
        Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize(StringTable2.cca(-1952093969))),
                _txtFilename = new TextField{ Width=300, MarginTop=-3 },
                new Label(Localizer.Localize(StringTable2.cca(-1952094055))),
                _txtWorkingDirectory = new TextField{ Width=300, MarginTop=-3, ReadOnly=true, Text=HostController.GetInstance().GetRacksFolder() },
                new OKCancelButtons(Orientation.Horizontal),
            }
        };
    }


    public string BuildFilePath()
    {
        // The extension is added here, so the user types the name without it.
        return Path.Combine(_txtWorkingDirectory.Text, _txtFilename.Text + StringTable2.cca(-1952094021));
    }

    public override void OnOK()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_txtFilename.Text))
            {
                MessageBox.Error(Localizer.Localize("You must enter a filename"));
                return;
            }

            if (!Directory.Exists(_txtWorkingDirectory.Text))
            {
                if (!MessageBox.PromptYesNo(Localizer.Localize("Directory does not exist. Create it?")))
                    return;

                // Declining the prompt leaves the dialog open. Accepting creates every missing
                // folder on the path.
                Directory.CreateDirectory(_txtWorkingDirectory.Text);
            }
            else
            {
                if (_txtFilename.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || _txtFilename.Text.Contains(Path.DirectorySeparatorChar))
                {
                    MessageBox.Error(Localizer.Localize(StringTable2.cca(-1952093941)));
                    return;
                }
            }

            if (File.Exists(BuildFilePath()))
            {
                if (!MessageBox.PromptYesNo(Localizer.Localize(StringTable2.cca(-1952093697))))
                    return;
            }

            var f = new Rack();
            // Any exception from here on is shown by the catch below and skips base.OnOK.
            f.SaveAs(BuildFilePath(), true);

            base.OnOK();
        }
        catch (Exception x)
        {
            MessageBox.Error(x.Message);
            return;
        }
    }
}

using System;
using System.IO;
using System.Xml.Serialization;
using GuiKit.Forms;

public sealed partial class SaveFileDialog : GuiKit.Dialog
{
    public SaveFileDialog(string path)
    {
        Title = StringTable2.cca(-1952088575);
        Resizeable = true;

        _path = path;

        GuiKit.Forms.LinearLayout inner = new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical)
        {
            Padding = new GuiKit.EdgeInsets(10),
            Spacing = 8,
            MinWidth = 450,
            InitSubViews = new GuiKit.Forms.View[] {
                new GuiKit.Forms.Label(StringTable2.cca(-1952088530)),
                new GuiKit.Forms.TextField() { Text = path, Width=-1, ReadOnly = true },

                new GuiKit.Forms.Label(StringTable2.cca(-1952088368)),
                _fileName = new GuiKit.Forms.TextField() { Text = Path.ChangeExtension(Path.Combine(HostController.GetInstance().GetSetListsFolder(), Path.GetFileName(path)), StringTable2.cca(-1952088339)), Width = -1 },
                new GuiKit.Forms.Button (StringTable2.cca(-1952089745)) { GravityOverride = GuiKit.Gravity.Right, Click = OnBrowse },
                _writeIntoProject = new GuiKit.Forms.CheckBox(StringTable2.cca(-1952088422)),
                new LinearLayout(GuiKit.Orientation.Horizontal) {
                    Width = -1,
                    Height = -2,
                    Gravity = GuiKit.Gravity.Right | GuiKit.Gravity.Center,
                    Spacing = 5,
                    InitSubViews = new GuiKit.Forms.View[] {
                        new GuiKit.Forms.Button(StringTable2.cca(-1952098263)) { Click = ()=>GuiKit.Platform.OpenURL(StringTable2.cca(-1952089901)) },
                        new FrameLayout() { Width=-1 },
                        new GuiKit.Forms.Button(Localizer.Localize(StringTable2.cca(-1952100490))) { IsDefault = true },
                        new GuiKit.Forms.Button(Localizer.Localize(StringTable2.cca(-1952100503))) { IsCancel = true }
                    }
                }
            }
        };

        Content = inner;
    }

    void OnBrowse()
    {
        // Display filename prompt
        GuiKit.FileDialog dlg = new GuiKit.FileDialog()
        {
            Directory = HostController.GetInstance().GetSongsFolder(),
            FileName = _fileName.Text,
            LoadFileTypes = new string[] {
                    Localizer.Localize(StringTable2.cca(-1952088404)),
                    StringTable2.cca(-1952088229)
                },
        };
        if (!dlg.PromptSave())
            return;
        _fileName.Text = dlg.FileName;
    }

    public string GetFilePath()
    {
        return _fileName.Text;
    }

    public bool IsOptionChecked()
    {
        return _writeIntoProject.Checked;
    }



    public override void OnOK()
    {
        try 
        {
            if (File.Exists(_fileName.Text) && !GuiKit.MessageBox.PromptYesNo(string.Format(StringTable2.cca(-1952089719), _fileName.Text)))
                return;

            var folder = Path.GetDirectoryName(_fileName.Text);
            if (!Directory.Exists(folder))
            {
                if (!GuiKit.MessageBox.PromptYesNo(string.Format(StringTable2.cca(-1952088512), folder)))
                    return;

                Directory.CreateDirectory(folder);
            }
        } 
        catch (Exception x)
        {
            GuiKit.MessageBox.Error(x.Message);
            return;
        }

        base.OnOK();
    }
}

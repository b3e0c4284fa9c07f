/*
 * Fields for the dialog's source path, file-name text field and option checkbox.
 */
using System.Xml.Serialization;
using GuiKit.Forms;

public sealed partial class SaveFileDialog : GuiKit.Dialog
{
    string _path;
    GuiKit.Forms.TextField _fileName;
    GuiKit.Forms.CheckBox _writeIntoProject;
}

/*
 * Shows a modal help dialog with a bold heading, a centered message and three buttons. Two buttons
 * run LaunchHelperTool and differ only in the allUsers flag. The third opens a fixed URL through
 * Platform.OpenURL. LaunchHelperTool builds a directory path, runs a command formatted with it,
 * and closes the dialog only if that succeeds.
 */
using System;
using GuiKit;
using GuiKit.Forms;
using Path = System.IO.Path;

sealed class HelpDialog : Dialog
{
    public HelpDialog()
    {
        Title = Localizer.Localize(StringTable2.cca(-1952092369));

        Content = new LinearLayout(Orientation.Vertical)
        {
            Gravity = Gravity.Center | Gravity.Middle,
            Padding = new EdgeInsets(10),
            Spacing = 10,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize(StringTable2.cca(-1952092203))) { Font = GuiTheme.BoldFont },
                new Label(Localizer.Localize(StringTable2.cca(-1952092259))) { TextAlignment = Gravity.Center | Gravity.Middle },
                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 10,
                    InitSubViews = new View[]
                    {
                        new Button(Localizer.Localize(StringTable2.cca(-1952093080))) { IsDefault = true, Click = () => LaunchHelperTool(true) },
                        new Button(Localizer.Localize(StringTable2.cca(-1952093169))) {  Click = () => LaunchHelperTool(false) },
                        new Button(Localizer.Localize(StringTable2.cca(-1952093134))) { Click = () => { Platform.OpenURL(StringTable2.cca(-1952092307)); } },

                    },
                },
            },
        };

        // Lets the Escape key dismiss the dialog without launching anything.
        EscapeKeyCloses = true;
    }

    public void LaunchHelperTool(bool allUsers)
    {
        try
        {
            // With allUsers set, the base directory comes from an environment variable; otherwise
            // the 32-bit Program Files folder is used.
            var profile_dir = allUsers ? Environment.GetEnvironmentVariable(StringTable2.cca(-1952093150)) : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            profile_dir = Path.Combine(profile_dir, StringTable2.cca(-1952067102), StringTable2.cca(-1952067124), StringTable2.cca(-1952092977));
            Platform.Exec(string.Format(StringTable2.cca(-1952092933), profile_dir), null);
            // Reached only if Exec did not throw; on failure the dialog stays open and shows the
            // exception message instead.
            EndModal(false);
        }
        catch (Exception ex)
        {
            MessageBox.Error(ex.Message);
        }
    }
}

/*
 * Lets the user choose how a rack document reacts when it is modified and, for a Rack, whether
 * that behaviour is controlled per song. The constructor builds a vertical form with the file
 * path, a reveal button, a combo of ModifiedBehaviour values preselected from the document, and a
 * checkbox. Nothing is written back to the document until OnOK runs, which copies the combo
 * selection and, for a Rack only, the checkbox state.
 */
using System;
using System.Collections.Generic;
using Cantabile.Racks;
using GuiKit;
using GuiKit.Forms;

public sealed class ModifiedBehaviourDialog : Dialog
{
    /// <summary>
    /// The document being edited: it is read while the form is built and written in OnOK.
    /// </summary>
    RackDocument m_behaviour;
    ComboBox<ModifiedBehaviour> m_combo;
    CheckBox m_chkSongControlled;

    public ModifiedBehaviourDialog(RackDocument behaviour)
    {
        m_behaviour = behaviour;

        // Only a Rack carries SongControlled. When the cast gives null, the checkbox below is
        // marked Gone and its Checked value falls back to false.
        var songBehaviour = m_behaviour as Rack;

        // Setup
        Title = m_behaviour.GetNameOrFileName() + Localizer.Localize("s");

        // Setup dialog content
        Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize("File:")),
                new TextField()
                {
                    ReadOnly = true,
                    Width=450,
                    Text = string.IsNullOrEmpty(m_behaviour.GetFilePath()) ? Localizer.Localize("<none>") : m_behaviour.GetFilePath(),
                },
                new Button(GuiKit.Platform.IsWindows ? Localizer.Localize("Reveal in Explorer") : Localizer.Localize("Reveal in Finder"))
                {
                    GravityOverride=Gravity.Right,
                    Enabled = !string.IsNullOrEmpty(m_behaviour.GetFilePath()),
                    Click = OnReveal,
                },
                new LinearLayout(Orientation.Horizontal)
                {
                    InitSubViews = new View[]
                    {
                        new Label(m_behaviour.IsOrderedRack() ? Localizer.Localize("Stop when modified") : Localizer.Localize("Update when modified")),
                        (m_combo=new ComboBox<ModifiedBehaviour>()
                        {
                            Width=220,
                            FormatItem=item => 
                            {
                                // Turns each enum value into its localized label. Any value that
                                // reaches the combo without a case here throws when it is
                                // formatted, so a new entry in LoadItems needs a matching case.
                                switch (item)
                                {
                                    case ModifiedBehaviour.Never:
                                        return Localizer.Localize("Never");
                                    case ModifiedBehaviour.SignificantChanges:
                                        return Localizer.Localize("On Significant Changes");
                                    case ModifiedBehaviour.AnyChangeExceptViaBindings:
                                        return Localizer.Localize("On Any Changes except Bindings");
                                    case ModifiedBehaviour.AnyChange:
                                        return Localizer.Localize("On Any Changes");
                                    case ModifiedBehaviour.Always:
                                        return Localizer.Localize("Always");
                                    default:
                                        throw new InvalidOperationException();
                                }
                            },
                            LoadItems = new ModifiedBehaviour[] 
                            {
                                ModifiedBehaviour.Never,
                                ModifiedBehaviour.SignificantChanges,
                                ModifiedBehaviour.AnyChangeExceptViaBindings,
                                ModifiedBehaviour.AnyChange,
                                ModifiedBehaviour.Always,
                            },
                            SelectedItem = m_behaviour.GetModifiedBehaviour(),
                        }),
                    },
                },
                (m_chkSongControlled=new CheckBox(Localizer.Localize("This is a per-song controlled behaviour"))
                {
                    Checked = songBehaviour != null ? songBehaviour.SongControlled : false,
                    Gone = songBehaviour == null,
                }),
                new OKCancelButtons()
                {
                    MarginTop=10,
                },
            }
        };

        // An ordered rack's label reads "Stop when modified", so the list is cut from five choices
        // to four. This runs after the items and selection have already been set up.
        if (m_behaviour.IsOrderedRack())
        {
            // Can't "Always" stop...
            m_combo.Items.Remove(ModifiedBehaviour.Always);
        }
    }

    public override void OnOK()
    {
        base.OnOK();
        // The selection is stored exactly as chosen, with no mapping back through the labels.
        m_behaviour.SetModifiedBehaviour(m_combo.SelectedItem);

        var songBehaviour = m_behaviour as Rack;
        // This repeats the constructor's cast. For a non-Rack document the checkbox was hidden, so
        // its state is ignored here.
        if (songBehaviour != null)
        {
            songBehaviour.SongControlled = m_chkSongControlled.Checked;
        }
    }

    void OnReveal()
    {
        // The button is disabled when the path is null or empty, so this handler only runs with a
        // real path.
        Platform.SelectFileInShell(m_behaviour.GetFilePath());
    }
}

/*
 * Edits one TextNote in a resizable dialog: the constructor copies the note's text, alignment,
 * font size, bold, fixed-pitch, image file and hidden flag into controls, and ApplyChanges copies
 * them back. OnOK runs ApplyChanges through the owning ItemCollection's Modify when an owner was
 * given, or runs it directly otherwise, then calls base.OnOK. The window placement is restored
 * from AppHost.Shell when one is stored and written back there in OnWillDisappear. Toggling the
 * fixed-pitch box swaps the text area's font right away through UpdateTextFont.
 */
using System;
using GuiKit;
using GuiKit.Forms;

using SkiaSharp;
using Cantabile.ShowNotes;

internal sealed class ShowNoteEditorDialog : GuiKit.Dialog
{
    // Fields
    private GuiKit.Forms.TextArea noteTextArea;
    private GuiKit.Forms.TextField imageFileField;
    private GuiKit.Forms.CheckBox hiddenCheckBox;
    private GuiKit.Forms.ComboBox<Cantabile.ShowNotes.ShowNoteAlignment> alignmentComboBox;
    private GuiKit.Forms.DoubleField fontSizeField;
    private GuiKit.Forms.CheckBox boldCheckBox;
    private GuiKit.Forms.CheckBox fixedPitchCheckBox;
    /// <summary>
    /// This may be null. OnOK then applies the edits to the note directly instead of through
    /// Modify.
    /// </summary>
    private ItemCollection owner;
    /// <summary>
    /// ApplyChanges is called only from OnOK, so this note keeps its values unless OK is pressed.
    /// </summary>
    private TextNote note;

    public ShowNoteEditorDialog(ItemCollection parent, TextNote source)
    {
        this.owner = parent;
        this.note = source;
        base.Title = Localizer.Localize(StringTable2.cca(-1952091879));
        base.Resizeable = true;
        base.MinimumSize = new Size(480.0, 350.0);
        base.Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10.0),
            Spacing = 8.0,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize(StringTable2.cca(-1952091900)))
                {
                    Width = -1.0
                },
                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 5.0,
                    Width = -1.0,
                    Height = -1.0,
                    InitSubViews = new View[]
                    {
                        (this.noteTextArea = new TextArea
                        {
                            Width = -1.0,
                            Height = -1.0,
                            Text = this.note.Text
                        }),
                        new Button(SpecialButton.MacroMenu)
                        {
                            GravityOverride = Gravity.TopRight,
                            PopupMenu = EditorMenus.CreateMenu(new Func<TextBase>(() => this.noteTextArea), null),
                            PopupMenuBelow = false
                        }
                    }
                },
                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 8.0,
                    Height = -2.0,
                    InitSubViews = new View[]
                    {
                        new Label(Localizer.Localize(StringTable2.cca(-1952091845))),
                        (this.alignmentComboBox = new ComboBox<Cantabile.ShowNotes.ShowNoteAlignment>
                        {
                            FormatItem = delegate(Cantabile.ShowNotes.ShowNoteAlignment a)
                            {
                                Cantabile.ShowNotes.ShowNoteAlignment showNoteAlignment = a;
                                string result;
                                // Maps each of the three alignments offered in LoadItems to a
                                // localized caption. Any other value throws
                                // NotImplementedException, so adding an alignment to LoadItems
                                // also needs a matching case here.
                                switch (showNoteAlignment)
                                {
                                    case Cantabile.ShowNotes.ShowNoteAlignment.Left:
                                        result = Localizer.Localize(StringTable2.cca(-1952101100));
                                        break;
                                    case Cantabile.ShowNotes.ShowNoteAlignment.Right:
                                        result = Localizer.Localize(StringTable2.cca(-1952101111));
                                        break;
                                    case Cantabile.ShowNotes.ShowNoteAlignment.Center:
                                        result = Localizer.Localize(StringTable2.cca(-1952091798));
                                        break;
                                    default:
                                        throw new NotImplementedException();
                                }

                                return result;
                            },
                            LoadItems = new Cantabile.ShowNotes.ShowNoteAlignment[]
                            {
                                ShowNoteAlignment.Left,
                                ShowNoteAlignment.Center,
                                ShowNoteAlignment.Right
                            },
                            SelectedItem = source.TextAlignment
                        }),
                        new Label(Localizer.Localize(StringTable2.cca(-1952091872))),
                        (this.fontSizeField = new DoubleField
                        {
                            MinValue = new double?((double)10),
                            MaxValue = new double?((double)100),
                            Format = StringTable2.cca(-1952062643),
                            Value = (double)source.FontSize
                        }),
                        (this.boldCheckBox = new CheckBox(Localizer.Localize(StringTable2.cca(-1952092051)))
                        {
                            Checked = source.Bold
                        }),
                        (this.fixedPitchCheckBox = new CheckBox(Localizer.Localize(StringTable2.cca(-1952091694)))
                        {
                            // The box is seeded from the note, and each click reapplies the text
                            // area's font so the preview follows the box without waiting for OK.
                            Checked = source.FixedPitch,
                            Click = delegate()
                            {
                                this.UpdateTextFont();
                            }
                        })
                    }
                },
                new Label(Localizer.Localize(StringTable2.cca(-1952091649))),
                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 8.0,
                    Height = -2.0,
                    InitSubViews = new View[]
                    {
                        (this.imageFileField = new TextField
                        {
                            Width = -1.0,
                            Text = source.ImageFile
                        }),
                        new Button(Localizer.Localize(StringTable2.cca(-1952097528)))
                        {
                            // The Click handler browses for an image. The file dialog starts from
                            // the field's current text and, only if PromptOpen returns true,
                            // writes the chosen path back and focuses the field. Otherwise the
                            // field is left unchanged.
                            GravityOverride = Gravity.BottomLeft,
                            Click = delegate()
                            {
                                FileDialog fileDialog = new FileDialog();
                                // The filter list holds four pairs, each a localized entry
                                // followed by an unlocalized one.
                                fileDialog.LoadFileTypes = new string[]
                                {
                                    Localizer.Localize(StringTable2.cca(-1952091756)),
                                    StringTable2.cca(-1952091770),
                                    Localizer.Localize(StringTable2.cca(-1952091735)),
                                    StringTable2.cca(-1952090536),
                                    Localizer.Localize(StringTable2.cca(-1952090548)),
                                    StringTable2.cca(-1952090498),
                                    Localizer.Localize(StringTable2.cca(-1952098129)),
                                    StringTable2.cca(-1952097953)
                                };
                                fileDialog.FileName = this.imageFileField.Text;
                                if (fileDialog.PromptOpen())
                                {
                                    this.imageFileField.Text = fileDialog.FileName;
                                    this.imageFileField.TakeFocus();
                                }
                            }
                        }
                    }
                },
                (this.hiddenCheckBox = new CheckBox(Localizer.Localize(StringTable2.cca(-1952091674)))
                {
                    Checked = source.Hidden
                }),
                new OKCancelButtons(Orientation.Horizontal)
            }
        };
        // A placement is applied only when one has been stored, as OnWillDisappear does. Otherwise
        // the dialog keeps its default placement.
        if (AppHost.Shell.ShowNotesEditorWindowPlacement != null)
        {
            base.Placement = AppHost.Shell.ShowNotesEditorWindowPlacement;
        }

        // Runs after the layout is built because UpdateTextFont reads fixedPitchCheckBox and
        // writes noteTextArea. It makes the first font shown match the note's FixedPitch flag.
        this.UpdateTextFont();
    }

    private void UpdateTextFont()
    {
        bool @checked = this.fixedPitchCheckBox.Checked;
        if (@checked)
        {
            // Fixed pitch keeps the system font's size and only changes the face to the theme's
            // font resource, so both modes show text at the same size.
            this.noteTextArea.Font = new Font(GuiTheme.FontResourceName, SystemMetrics.SystemFont.Size, false);
        }
        else
        {
            this.noteTextArea.Font = SystemMetrics.SystemFont;
        }
    }

    protected override void OnWillDisappear()
    {
        // Stores the current placement before the base handler runs, so the next instance reads it
        // back in its constructor.
        AppHost.Shell.ShowNotesEditorWindowPlacement = base.Placement;
        base.OnWillDisappear();
    }

    private void ApplyChanges()
    {
        // Copies every edited control back onto the note as one method, so OnOK can hand the whole
        // set of assignments to Modify as a single action.
        this.note.ImageFile = this.imageFileField.Text;
        this.note.Text = this.noteTextArea.Text;
        this.note.TextAlignment = this.alignmentComboBox.SelectedItem;
        // The field edits a double limited to 10 through 100 while the note stores a float, so the
        // value is narrowed here. For example, 12.5 stays exactly 12.5.
        this.note.FontSize = (float)this.fontSizeField.Value;
        this.note.Hidden = this.hiddenCheckBox.Checked;
        this.note.Bold = this.boldCheckBox.Checked;
        this.note.FixedPitch = this.fixedPitchCheckBox.Checked;
    }

    public override void OnOK()
    {
        if (this.owner != null)
        {
            // With an owner, the note and ApplyChanges are handed to Modify rather than applied
            // here. base.OnOK runs in both branches, after the changes are passed on or made.
            this.owner.Modify(this.note, new Action(this.ApplyChanges));
        }
        else
        {
            this.ApplyChanges();
        }

        base.OnOK();
    }
}

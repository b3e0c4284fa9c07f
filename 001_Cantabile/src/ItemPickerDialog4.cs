/*
 * Modal dialog that lists song projects with a checkbox per row. The ticked set is kept in
 * _loaded, and every passed project starts ticked. OK saves each ticked project with SongSaver and
 * calls CommitModified on each unticked one. The "All" button calls CommitModified on every listed
 * project, whatever its tick state, and then ends the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed class ItemPickerDialog4 : GuiKit.Dialog
{
    public ItemPickerDialog4(IEnumerable<SongProject> arrangements)
    {
        this.Title = Localizer.Localize(Strings.frmManageLoadedArrangements_TitleText);

        Resizeable = true;
        MinimumSize = new GuiKit.Size(480, 240);
        // The set starts with every passed project, so every row starts ticked. LoadItems uses
        // Distinct, so a project passed twice gets only one row.
        _loaded = new HashSet<SongProject>(arrangements);

        // The row formatter shows the untitled text when a project has no file path. Otherwise it
        // shows the file name without its extension.
        Content = new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical)
        {
            Padding = new GuiKit.EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new GuiKit.Forms.View[]
            {
                new GuiKit.Forms.Label(Localizer.Localize(Strings.frmManageLoadedArrangements_HelpText)),
                _arrangements=new GuiKit.Forms.ListView<SongProject>
                {
                    ShowColumnHeaders=false,
                    LoadColumns=new GuiKit.Forms.ListViewColumn[] {
                        new GuiKit.Forms.ListViewColumn(Localizer.Localize(string.Empty),400, data_format: GuiKit.Gravity.Left ),
                    },
                    Width=-1,
                    Height=-1,
                    HasCheckBoxes=true,
                    GetItemCheck=GetItemCheck,
                    SetItemCheck=SetItemCheck,
                    FormatItem = (arr,index)=> { return string.IsNullOrEmpty(arr.GetFilePath()) ? string.Format(Localizer.Localize(Strings.frmArrangements_UntitledText)) : string.Format(Strings.NewArrangementText, Path.GetFileNameWithoutExtension(arr.GetFilePath())); },
                    LoadItems=arrangements.Distinct(),
                },
                        new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
                        {
                            Width=-1,
                            Height=-2,
                            Gravity=GuiKit.Gravity.Center|GuiKit.Gravity.Bottom,
                            Spacing=5,
                            InitSubViews=new GuiKit.Forms.View[]
                            {
                                _btnOkay=new GuiKit.Forms.Button("OK") { IsDefault = true },
                                new GuiKit.Forms.Button("All") {Click=Navigate},
                                new GuiKit.Forms.Button(GuiKit.Strings.Cancel) { IsCancel=true },
                            }
                        }
                    }
        };

    }

    protected override void OnWillAppear()
    {
        // Focus goes to the OK button each time the dialog is about to appear.
        _btnOkay.TakeFocus();
        base.OnWillAppear();
    }

    public override void OnOK()
    {
        // The loop reads the list's current items, not the constructor argument. Tick state is
        // read from _loaded.
        for (int i = 0; i < _arrangements.Items.Count; i++)
        {
            var item = _arrangements.Items[i];

            if (!_loaded.Contains(item))
            {
                item.CommitModified();
            }
            else
            {
                SongSaver.SaveDocument(item);
            }
        }

        base.OnOK();
    }

    /// <summary>
    /// Click handler of the "All" button.
    /// </summary>
    void Navigate()
    {
        foreach (var item in _arrangements.Items)
        {
            item.CommitModified();
        }
        EndModal(true);
    }

    /// <summary>
    /// Never returns null, so each row is either ticked or unticked, with no third state.
    /// </summary>
    bool? GetItemCheck(SongProject arr)
    {
        return _loaded.Contains(arr);
    }

    void SetItemCheck(SongProject arr, bool val)
    {
        // HashSet Add and Remove quietly ignore a project that is already present or already
        // absent.
        if (val)
        {
            _loaded.Add(arr);
        }
        else
        {
            _loaded.Remove(arr);
        }
    }

    GuiKit.Forms.Button _btnOkay;
    /// <summary>
    /// The projects currently ticked, read by OnOK and by the checkbox callbacks.
    /// </summary>
    HashSet<SongProject> _loaded;
    GuiKit.Forms.ListView<SongProject> _arrangements;
}

/*
 * Supplies an options page for editing a list of external command entries, a helper that gathers
 * rack file paths recursively, and a small audio settings holder. The page edits the shell's tools
 * only through the list box: OnDidLoad fills it from ExternalTools via Serializer.Clone, and
 * ApplyChanges clears ExternalTools and refills it from the list box items. The editor fields
 * always show one item, tracked in currentTool. Each selection change first writes the fields back
 * into that item and then loads the newly selected one. CreateLayout assigns every control field
 * the other methods use, so it has to have run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

internal sealed class ExternalToolsOptionsPage : OptionsPage  {
  private Button addButton;
  private ListBox<ExternalCommand> toolList;
  private TextField menuTextField;
  private TextField commandField;
  private TextField directoryField;
  private CheckBox showInToolsMenuCheck;
  private CheckBox showOnMidiFilesCheck;
  private CheckBox showOnAudioFilesCheck;
  private CheckBox promptCheck;
  private CheckBox runOnStartupCheck;
  private Button moveUpButton;
  private Button moveDownButton;
  /// <summary>
  /// Item whose values the editor fields currently show. It is kept apart from SelectedItem because
  /// by the time OnSelectionChanged runs, the list already points at the new item, and
  /// SaveSelection needs the old one.
  /// </summary>
  private ExternalCommand currentTool;
  public ExternalToolsOptionsPage() : base(Localizer.Localize(StringTable2.Decode(-1952152838))) {
  }
  public override void OnDidLoad() {
    base.OnDidLoad();
    // Items are passed through Serializer.Clone before being added; ApplyChanges later replaces
    // the shell's list with the list box contents.
    toolList.Items.AddRange(AppHost.Shell.ExternalTools.Select(t => Serializer.Clone(t)));
    // Index 0 is set even when there are no tools; LoadSelection copes with a null SelectedItem by
    // disabling the editors.
    toolList.SelectedIndex = 0;
    LoadSelection();
  }
  public override void ApplyChanges() {
    // Saving first captures edits to the item still shown, which no selection change has written
    // back yet.
    SaveSelection();
    AppHost.Shell.ExternalTools.Clear();
    AppHost.Shell.ExternalTools.AddRange(toolList.Items);
  }
  private void EnableEditors(bool enable) {
    // Leaves only the list and the Add button usable, so with no selection the only action left is
    // adding a tool. Remove, move and every field and check box are switched along with the rest.
    EnumerableExtensions2.ForEach(Form.AllSubViews(false, false).OfType<Control>().Where(c => (c != toolList) && (c != addButton) && !(c is SectionHeader)), c => {
      c.Enabled = enable;
    });
    if (!enable) {
      // Blanking the text fields on disable keeps stale values of a removed item from lingering on
      // screen.
      EnumerableExtensions2.ForEach(Form.AllSubViews(false, false).OfType<TextField>(), t => {
        t.Text = string.Empty;
      });
    }
  }
  private void LoadSelection() {
    var a = toolList.SelectedItem;
    currentTool = a;
    EnableEditors(a != null);
    if (a == null) {
      return;
    }
    menuTextField.Text = a.MenuText;
    commandField.Text = a.Command;
    directoryField.Text = a.InitialDirectory;
    showInToolsMenuCheck.Checked = a.ShowInToolsMenu;
    showOnMidiFilesCheck.Checked = a.ShowOnMidiFiles;
    showOnAudioFilesCheck.Checked = a.ShowOnAudioFiles;
    promptCheck.Checked = a.PromptBeforeExecuting;
    runOnStartupCheck.Checked = a.RunOnStartup;
    // EnableEditors(true) has just enabled both move buttons, so this call must follow to turn off
    // any that cannot apply at the list's ends.
    UpdateMoveButtons();
  }
  private void SaveSelection() {
    var a = currentTool;
    if (a == null) {
      return;
    }
    a.MenuText = menuTextField.Text;
    a.Command = commandField.Text;
    a.InitialDirectory = directoryField.Text;
    a.ShowInToolsMenu = showInToolsMenuCheck.Checked;
    a.ShowOnMidiFiles = showOnMidiFilesCheck.Checked;
    a.ShowOnAudioFiles = showOnAudioFilesCheck.Checked;
    a.PromptBeforeExecuting = promptCheck.Checked;
    a.RunOnStartup = runOnStartupCheck.Checked;
  }
  private void AddTool() {
    toolList.Items.Add(new ExternalCommand {
      MenuText=Localizer.Localize(StringTable2.Decode(-1952152863))
    });
    // The new item is appended, so with three tools it lands at index 3. Invoking the
    // SelectionChanged delegate runs OnSelectionChanged, which saves the previously shown tool and
    // loads the new one.
    toolList.SelectedIndex = toolList.Items.Count - 1;
    toolList.SelectionChanged();
  }
  private void RemoveTool() {
    // With no selection the index is -1 and nothing is removed.
    int a = toolList.SelectedIndex;
    if (a >= 0) {
      toolList.Items.RemoveAt(a);
    }
    // Keeping the same index selects the item that shifted into the removed slot; removing index 2
    // of 5 selects what was index 3.
    toolList.SelectedIndex = a;
    toolList.SelectionChanged();
  }
  private void MoveUp() {
    // Index 0 and no selection (-1) both fail this test, so nothing moves.
    if (toolList.SelectedIndex > 0) {
      toolList.Items.Move(toolList.SelectedIndex, toolList.SelectedIndex - 1);
      UpdateMoveButtons();
    }
  }
  private void MoveDown() {
    // With 4 items the last index is 3, and 3 + 1 < 4 is false, so the last item cannot move down.
    if (toolList.SelectedIndex + 1 < toolList.Items.Count) {
      toolList.Items.Move(toolList.SelectedIndex, toolList.SelectedIndex + 1);
      UpdateMoveButtons();
    }
  }
  private void UpdateMoveButtons() {
    moveUpButton.Enabled = toolList.SelectedIndex > 0;
    moveDownButton.Enabled = toolList.SelectedIndex + 1 < toolList.Items.Count;
  }
  public override View CreateLayout() {
    // Control fields are assigned inside the object initializers below, which is how the rest of
    // the class obtains them.
    return new LinearLayout(Orientation.Vertical) {
      Padding=new EdgeInsets(20.0, -5.0, 10.0, 10.0),
      Spacing=7.0,
      InitSubViews=new View[] {
        new SectionHeader(Localizer.Localize(StringTable2.Decode(-1952152838))),
        new LinearLayout(Orientation.Horizontal) {
          Height=-1.0,
          Weight=1.0,
          Spacing=10.0,
          InitSubViews=new View[] {
            toolList=new ListBox<ExternalCommand> {
              Width=-1.0,
              Height=-1.0,
              Weight=1.0,
              FormatItem=t => t.MenuText,
              SelectionChanged=OnSelectionChanged
            },
            new LinearLayout(Orientation.Vertical) {
              Gravity=Gravity.Top | Gravity.Left,
              Width=-2.0,
              Spacing=5.0,
              InitSubViews=new View[] {
                addButton=new Button(Localizer.Localize(StringTable2.Decode(-1952100580))) {
                  Click=AddTool
                },
                new Button(Localizer.Localize(StringTable2.Decode(-1952086620))) {
                  Click=RemoveTool
                },
                new LinearLayout(Orientation.Horizontal) {
                  Spacing=5.0,
                  InitSubViews=new View[] {
                    moveUpButton=new Button(SpecialButton.MoveUp) {
                      Width=-1.0,
                      Click=MoveUp
                    },
                    moveDownButton=new Button(SpecialButton.MoveDown) {
                      Width=-1.0,
                      Click=MoveDown
                    }
                  }
                }
              }
            }
          }
        },
        new LinearLayout(Orientation.Horizontal) {
          Height=-2.0,
          Spacing=5.0,
          MarginTop=10.0,
          InitSubViews=new View[] {
            new Label(Localizer.Localize(StringTable2.Decode(-1952152944))) {
              Width=90.0
            },
            menuTextField=new TextField {
              Width=-1.0,
              Changed=OnMenuTextChanged
            }
          }
        },
        new LinearLayout(Orientation.Horizontal) {
          Height=-2.0,
          Spacing=5.0,
          InitSubViews=new View[] {
            new Label(Localizer.Localize(StringTable2.Decode(-1952152958))) {
              Width=90.0
            },
            commandField=new TextField {
              Width=-1.0
            },
            new Button(SpecialButton.PopupMenu) {
              MinHeight=22.0,
              Height=-1.0,
              PopupMenu=EditorMenus.CreateFileMenu(true, GetCommandField),
              PopupMenuBelow=false
            }
          }
        },
        new LinearLayout(Orientation.Horizontal) {
          Height=-2.0,
          Spacing=5.0,
          InitSubViews=new View[] {
            new Label(Localizer.Localize(StringTable2.Decode(-1952152910))) {
              Width=90.0
            },
            directoryField=new TextField {
              Width=-1.0
            },
            new Button(SpecialButton.PopupMenu) {
              MinHeight=22.0,
              Height=-1.0,
              PopupMenu=EditorMenus.CreateFolderMenu(()=>directoryField),
              PopupMenuBelow=false
            }
          }
        },
        new LinearLayout(Orientation.Vertical) {
          Height=-2.0,
          InitSubViews=new View[] {
            new LinearLayout(Orientation.Horizontal) {
              Height=-2.0,
              Spacing=5.0,
              InitSubViews=new View[] {
                new Label(Localizer.Localize(StringTable2.Decode(-1952152738))) {
                  Width=90.0
                },
                showInToolsMenuCheck=new CheckBox(Localizer.Localize(StringTable2.Decode(-1952108047))),
                showOnMidiFilesCheck=new CheckBox(Localizer.Localize(StringTable2.Decode(-1952152755))),
                showOnAudioFilesCheck=new CheckBox(Localizer.Localize(StringTable2.Decode(-1952152705)))
              }
            },
            promptCheck=new CheckBox(Localizer.Localize(StringTable2.Decode(-1952152728))) {
              // 95 matches the 90-wide labels plus the row spacing of 5, so these check boxes line
              // up under the ones beside the label.
              MarginLeft=95.0
            },
            runOnStartupCheck=new CheckBox(Localizer.Localize(StringTable2.Decode(-1952152776))) {
              MarginLeft=95.0
            }
          }
        }
      }
    };
  }
  private void OnSelectionChanged() {
    SaveSelection();
    LoadSelection();
  }
  /// <summary>
  /// The item's MenuText is updated as the user types, and the list entry is redrawn, because
  /// FormatItem displays MenuText. SaveSelection writes the same value again later.
  /// </summary>
  private void OnMenuTextChanged() {
    if (currentTool != null) {
      currentTool.MenuText = menuTextField.Text;
      toolList.UpdateAtIndex(toolList.SelectedIndex);
    }
  }
  private TextBase GetCommandField() {
    return commandField;
  }
  private TextField GetDirectoryField() {
    return directoryField;
  }
}

/// <summary>
/// Collects a rack file path and, depth-first, every rack path nested inside it into the caller's
/// list.
/// </summary>
internal sealed class ToolRackCollector {
  public static void AddRackRecursive(string file, List<string> files){
    var path = file;
    if (String.IsNullOrEmpty(path)) {
      return;
    }
    // Paths already collected are skipped, compared with ItemRegistry.NamesEqual. This also stops
    // racks that reference each other from recursing forever.
    if (files.Any(existing => ItemRegistry.NamesEqual(existing, path))) {
      return;
    }
    // The path is added before its children are visited, so a cycle back to it hits the check
    // above.
    files.Add(path);
    // A rack already held by the document store is preferred; only otherwise is the file read from
    // disk.
    var rack=HostController.GetInstance().GetDocumentStore().GetItem<RackDocument>(path);
    if (rack != null) {
      foreach (RackHost2 host in rack.GetEmbeddedObjects()) {
        ToolRackCollector.AddRackRecursive(host.RackFile, files);
      }
    } else {
      // Any failure while loading or walking the file is ignored; the path itself stays in the
      // list. A missing objects list also ends up here.
      try {
        var doc = Serializer.Load<ToolRackDocument>(path, SerializeOptions.None);
        // Only entries whose Kind equals this fixed string are followed.
        foreach (var entry in doc.Objects.Where(e => e.Kind == StringTable2.Decode(-1952156738))) {
          ToolRackCollector.AddRackRecursive(entry.RackFile, files);
        }
      } catch {
      }
    }
  }
  /// <summary>
  /// Mirrors just the keys needed from a rack file, mapped by their Configurable names.
  /// </summary>
  private sealed class ToolRackDocument {
    [Configurable("objects")] public List<Entry> Objects;
    public sealed class Entry {
      [Configurable("kind")] public string Kind;
      [Configurable("RackFile")] public string RackFile;
    }
  }
}

/// <summary>
/// Holds two integers stored under the keys sampleRate and bufferSize, with no range checks applied
/// here.
/// </summary>
public sealed class AudioConfig {
  [Configurable("sampleRate")] public int SampleRate{get;set;}
  [Configurable("bufferSize")] public int BufferSize{get;set;}
}

/*
 * Runs a modal plug-in browser. The category list on the left picks a loader that fills the grid,
 * and typing in the search field swaps the grid for the provider's search results. A folder view
 * lets the user walk down and back up through plugin and preset folders. Grid selection drives the
 * info panel, and its favourite and hidden checkboxes write straight back to the library. OK on a
 * plugin records it as recent, keeps its path for GetSelectedPath and closes the dialog, while OK
 * on a folder navigates into it instead. The folder tree is built once and cached in
 * _groupedByFolders until a rescan or an options change clears it.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using GuiKit;
using GuiKit.Forms;

using Cantabile;

public sealed class PluginSelectorDialog : Dialog
{
    /// <summary>
    /// Set by SetSearchText before the dialog appears; OnWillAppear matches it case-insensitively
    /// against each grid item's Id, not its Path.
    /// </summary>
    string _initialSelectedPluginPath;
    /// <summary>
    /// Result read by GetSelectedPath; set by OnOK for a grid plugin or by Menu_Open for a file
    /// picked on disk, otherwise it stays null.
    /// </summary>
    string _selectedPluginPath;
    /// <summary>
    /// True only while CategoryListSelectionChanged empties the search field, so the Changed event
    /// that follows does not restore a category or reload the grid.
    /// </summary>
    bool _searchTextChanging;
    /// <summary>
    /// Category index saved when a search starts, so it can be restored once the field is emptied
    /// again; -1 means nothing is saved.
    /// </summary>
    int _lastCategorySelectedIndex=-1;
    PluginLibrary _provider;
    CategoryList<CategoryItem> _categoryList;
    ListView<AudioDeviceInfo> _pluginGrid;
    TextField _searchText;
    LinearLayout _buttonLayout;
    GroupBox _pluginInfoGrid;
    Label _pluginNameLabel;
    Label _pluginVendorLabel;
    CheckBox _favouriteCheckBox;
    CheckBox _hiddenCheckBox;

    /// <summary>
    /// Root folders built by BuildPluginTree. Null means the tree is rebuilt on the next
    /// folder-view load.
    /// </summary>
    List<FolderNode> _groupedByFolders;
    /// <summary>
    /// Folder whose contents the grid currently lists, or null at the root level and outside the
    /// folder view; it decides "go up" in HandleFolderSelection, icons and indentation.
    /// </summary>
    FolderNode _specialFolderSelected;
    Image _folderImage;
    Image _vst2FolderImage;
    Image _vst3FolderImage;
    Image _vestige2FolderImage;
    Image _vestige3FolderImage;

    public PluginSelectorDialog(PluginLibrary provider)
    {
        _provider = provider;

        _folderImage = new Image("VstFolderIcon");
        _vst2FolderImage = new Image("VstIcon");
        _vst3FolderImage = new Image("Vst3Icon");
        _vestige2FolderImage = new Image("VestigeVstIcon");
        _vestige3FolderImage = new Image("VestigeVst3Icon");

        Resizeable = true;
        Title = Localizer.Localize("Plug-in Browser");
        MinimumSize = new Size(650, 480);

        // Create controls
        Content = new LinearLayout(Orientation.Vertical) 
        { 
            Padding=new EdgeInsets(8), 
            Spacing=5, 
            InitSubViews = new View[]
            {
                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing=10,
                    Height=-1,
                    InitSubViews = new View[]
                    {
                        _categoryList=new CategoryList<CategoryItem>() { Width = 140, Height = -1, FormatItem=x=>x.GetDisplayName(), SelectionChanged = CategoryListSelectionChanged },
                        new LinearLayout(Orientation.Vertical) 
                        { 
                            Spacing=10,
                            InitSubViews = new View[]
                            {
                                _searchText = new TextField() { Width=-1, Placeholder = Localizer.Localize("Type to filter"), Changed = SearchTextChanged },
                                _pluginGrid = new ListView<AudioDeviceInfo>()
                                {
                                    Width = -1,
                                    Height = -1,
                                    LoadColumns = new ListViewColumn[]
                                    {
                                        new ListViewColumn(Localizer.Localize("Name"), 300, 0, Gravity.Left),
                                        new ListViewColumn(Localizer.Localize("Category"), 80, 1, Gravity.Left),
                                        new ListViewColumn(Localizer.Localize("Caps"), 300, 2, Gravity.Left),
                                    },
                                    FormatItem = (item, column) =>
                                    {
                                        // Column 0 is the name, 1 the category and 2 the caps
                                        // text; any other column gets an empty string.
                                        if (column == 0)
                                            return item.Name;
                                        if (column == 1)
                                        {
                                            // Folder rows give no category text.
                                            if (item is FolderNode)
                                                return null;
                                            return item.Category.ToString();
                                        }
                                        if (column == 2)
                                            return item.Caps;
                                        return string.Empty;
                                    },
                                    GetImage = PluginGridGetImage,
                                    GetIndent = PluginGridGetIndent,
                                    DoubleClick = ()=>OnOK(),
                                    SelectionChanged = PluginGridSelectionChanged,
                                    HasImages = true
                                },
                            }
                        }
                    }
                },
                _pluginInfoGrid = new GroupBox(Localizer.Localize("aN7ZLeEazunQvjlKcNxNM3iwS56hrdEEJYK3cMEv5sxcdrtdZUkEWlOMDu6sBYDcks9ITK_rKH4TtE1DJwpc8BQ_3X_3_3_GY2O")) { Height = -2, Content = new LinearLayout(Orientation.Vertical)
                {
                    InitSubViews = new View[]
                    {
                        new LinearLayout(Orientation.Horizontal)
                        {
                            InitSubViews = new View[]
                            {
                                new Label(Localizer.Localize("aN7YLfVSJJH1rjAmeJO35O_D52YURmPfO6dJ4LBQ45g车E")){Width=70},
                                _pluginNameLabel = new Label("") { Width = -1 },
                            }
                        },
                        new LinearLayout(Orientation.Horizontal)
                        {
                            InitSubViews = new View[]
                            {
                                new Label(Localizer.Localize("aN8jLgNnCcD4VV3zbSqXaRe5OeH0HEskbYmjgRsbZad0j8%3D")) { Width = 70 },
                                _pluginVendorLabel = new Label("") { Width=-1 },
                                _favouriteCheckBox=new CheckBox(Localizer.Localize("BZpbrn9bEFQIz5tqESpbLarSDHKDFaDl3zESXTDKOHhu77apbokWEfdt0aX__B7") ) { Click = ()=>SetPluginFavourite(_pluginGrid.SelectedItem, _favouriteCheckBox.Checked) },
                                _hiddenCheckBox=new CheckBox(Localizer.Localize("YZqbrn9bgzWCROtqfIqbLa0k0txE") ) { Click = ()=>SetPluginHidden(_pluginGrid.SelectedItem, _hiddenCheckBox.Checked) },
                            }
                        },
                    }
                }},

                _buttonLayout = new OKCancelButtons(Orientation.Horizontal),
            }
        };

        // Index 0 places this drop-down button ahead of the OK and Cancel buttons in the same row.
        _buttonLayout.SubViews.Insert(0, new LinearLayout(Orientation.Horizontal)
        {
            InitSubViews= new View[]
            {
                new Button(Localizer.Localize("aN7SLXajcCb8vDlcyI7ODWri1z86AwD26OsLew6Dw7_ePol3lz8TdfSFQe0qGhO8pY_XfRLq") ){ HasDropArrow=true, PopupMenu = new Menu()
                {
                    InitItems=new MenuBase[]
                    {
                        new MenuItem(Localizer.Localize("aN7YLfVfJKOtri_dJPn71HZ1zN7lKyFOtXKlpKaWMFQa")) { Clicked=Menu_Open },
                        new MenuSeparator(),
                        new Menu(Localizer.Localize("aN7TrhUFhSYZOjPcUPBdeWVXLbyIAoHZ7cr_28tFN0Bs")) 
                        {
                            InitItems=new MenuBase[] 
                            { 
                                new MenuItem(Localizer.Localize("ZZrSDV1dt0FVAfp8oZKA6xQbdVICfK4FSlypl0NEtd8I") ) { Tag = PluginGroup.LastUsed }, 
                                new MenuSeparator(), 
                                new MenuItem(Localizer.Localize("aN7MLXVlJKq313j6iOwI0Z_g3Uq59WHRNtd7ZRlKosl6")) { Tag = PluginGroup.Favourites },
                                new MenuItem(Localizer.Localize("aN7OrRB6qqi5ggYhIEaBB6iAfwXI.EBIeg7oKLaNWgI4")) { Tag = PluginGroup.Recent },
                                new MenuItem(Localizer.Localize("aN7GrksVLtDQtbqth21cq1YmaMv4Gwk7f7ZrsYz0QNx0")) { Tag = PluginGroup.AllPlugins },
                                new MenuItem(Localizer.Localize("aN7bKZ.ahKFdz6SJkvyupcUgV2P2fQQKTORw7_3_3_3__L.PaZ.OtZ1g5eviHATM1M")) { Tag = PluginGroup.Instruments },
                                new MenuItem(Localizer.Localize("aN7nr4jG7F8iu96abucQfJ8lFLROgWfX8S2KWp0g3_3_YxU")) { Tag = PluginGroup.Effects },
                                new MenuItem(Localizer.Localize("aN7nSkdKCPau8pVbCSSj5Z3AFhgsfiMgcVsMxE3_3__zUdc")) { Tag = PluginGroup.Presets },
                                new MenuItem(Localizer.Localize("aN7nKmBahqWP9aiYdsebA9%2F6UXUd2okQcnZcHfP93_3_WH8%3D")) { Tag = PluginGroup.ByFolder },
                            },
                            MenuOpening = Menu_GroupByOpening,
                            ContainedItemClicked = v =>
                            {
                                // DefaultGroup is stored first, so Menu_GroupByOpening ticks the
                                // chosen item the next time the menu opens.
                                _provider.DefaultGroup = (PluginGroup)v.Tag;
                                // A LastUsed tag leaves the current category alone. Any other tag
                                // also jumps the list to that category at once.
                                if (_provider.DefaultGroup != PluginGroup.LastUsed)
                                {
                                    _categoryList.SelectedItem = _categoryList.Items.FirstOrDefault(x => x.GetGroup() == _provider.DefaultGroup);
                                    // The explicit call reloads the grid for the newly selected
                                    // category.
                                    _categoryList.OnSelectionChanged();
                                }
                            },
                        },
                        new MenuSeparator(),
                        new MenuItem(Localizer.Localize("lgF8CN6nRrDE7dyUzGkuWXQdVK")) { Clicked=Menu_FullScan },
                        new MenuItem(Localizer.Localize("uzjHcSoHN771avCsBFeop9dB_B")) { Clicked=Menu_ScanForPlugins },
                        new MenuSeparator(),
                        new MenuItem(Localizer.Localize("nNi6pjepi75bot0Qakfxhe2BVed9U4")) { Clicked=Menu_PluginOptions },
                    }
                } },
            }
        });
        _searchText.NavigationSibling = _pluginGrid;

        // Placement and column widths come from the shell settings, where OnWillDisappear stores
        // them when the dialog closes.
        Placement = AppHost.Shell.PluginSelectorDialogPlacement;
        _pluginGrid.ColumnWidths = AppHost.Shell.PluginSelectorColumnLayout;


    }

    // Set the initially selected plugin
    public void SetSearchText(string path)
    {
        // Only stores the value; the search field is not touched. It must be set before the dialog
        // appears, because OnWillAppear reads it once after the first category load.
        _initialSelectedPluginPath = path;
    }

    void ScanPlugins(bool full)
    {
        // Only when the scan returns true is the folder cache dropped and the current category
        // reloaded, so the folder view picks up new files.
        if (_provider.ScanPlugins(full))
        {
            _groupedByFolders = null;
            _categoryList.OnSelectionChanged();
        }
    }

    void Menu_FullScan(MenuItem item)
    {
        ScanPlugins(true);
    }

    void Menu_ScanForPlugins(MenuItem item)
    {
        ScanPlugins(false);
    }

    protected override void OnWillDisappear()
    {
        // Saved before the base call, so the next dialog opens at the same place with the same
        // column widths.
        AppHost.Shell.PluginSelectorDialogPlacement = Placement;
        AppHost.Shell.PluginSelectorColumnLayout = _pluginGrid.ColumnWidths;
        base.OnWillDisappear();
    }

    public string GetSelectedPath()
    {
        return _selectedPluginPath;
    }

    private void SearchTextChanged()
    {
        // Ignores the Changed event raised by the code-driven clear in
        // CategoryListSelectionChanged.
        if (_searchTextChanging)
            return;

        if (_searchText.Text.Length == 0)
        {
            // Index 0 is the search-results category. Only a real category remembered before the
            // search began is restored, and reloaded as a click on it would.
            if (_lastCategorySelectedIndex > 0)
            {
                _categoryList.SelectedIndex = _lastCategorySelectedIndex;
                _categoryList.OnSelectionChanged();
                return;
            }

            // With no category saved, an emptied search field lists every plugin from
            // GetAllPlugins.
            _pluginGrid.Items.Clear();
            _pluginGrid.Items.AddRange(_provider.GetAllPlugins());

            return;
        }
        else
        {
            // Select search results if not already active category
            if (_categoryList.SelectedIndex != 0)
            {
                // Saved only on the first keystroke; later keystrokes find index 0 already
                // selected and keep the earlier value.
                _lastCategorySelectedIndex = _categoryList.SelectedIndex;
                _categoryList.SelectedIndex = 0;
            }

            // Update grid
            _pluginGrid.Items.Clear();
            _pluginGrid.Items.AddRange(_provider.Search(_searchText.Text));
            // The top match is preselected, so OK or a double-click picks it at once.
            _pluginGrid.SelectedIndex = 0;
        }
    }

    private void CategoryListSelectionChanged()
    {
        // Any category change leaves folder navigation, so icons and indents fall back to their
        // top-level forms.
        _specialFolderSelected = null;

        // Index 0 is the search-results category, whose loader yields nothing; picking it keeps
        // the grid as it is and moves focus to the search field.
        if (_categoryList.SelectedIndex != 0)
        {
            _searchTextChanging = true;
            _searchText.Text = string.Empty;
            _searchTextChanging = false;
            _pluginGrid.Items.Clear();
            _pluginGrid.Items.AddRange(_categoryList.SelectedItem.GetLoader()());

            // In the folder view the first root folder is preselected, so OK opens it straight
            // away.
            if (_pluginGrid.Items.Count > 0 && _pluginGrid.Items[0] is FolderNode)
            {
                _pluginGrid.SelectedIndex = 0;
                return;
            }
        }
        else
        {
            _searchText.TakeFocus();
        }
    }

    public override void OnOK()
    {
        // With nothing selected, OK does nothing and the dialog stays open.
        var selected = _pluginGrid.SelectedItem;
        if (selected == null)
            return;

        // If it's a folder, navigate into it
        var folder = selected as FolderNode;
        if (folder!=null)
        {
            HandleFolderSelection(folder);
            return;
        }

        // Update config
        var g = _categoryList.SelectedItem.GetGroup();
        // Search results are never stored as the last used group, so a LastUsed default always
        // reopens a real category.
        if (g != PluginGroup.SearchResults)
            _provider.LastUsedGroup = g;

        // Finish it off
        _provider.AddRecent(selected);
        // The plugin's Path is returned to the caller, not its Id.
        _selectedPluginPath = selected.Path;
        base.OnOK();
    }

    void PluginGridSelectionChanged()
    {
        var selected = _pluginGrid.SelectedItem;
        if (selected == null)
        {
            // With no selection the panel resets to its empty state and both checkboxes are
            // unticked and disabled, so clicks cannot reach the library.
            _pluginInfoGrid.Text = Localizer.Localize("aN7ZLeEazunQvjlKcNxNM3iwS56hrdEEJYK3cMEv5sxcdrtdZUkEWlOMDu6sBYDcks9ITK_rKH4TtE1DJwpc8BQ_3X_3_3_GY2O");
            _pluginNameLabel.Text = "";
            _pluginVendorLabel.Text = "";
            _favouriteCheckBox.Checked = false;
            _favouriteCheckBox.Enabled = false;
            _hiddenCheckBox.Checked = false;
            _hiddenCheckBox.Enabled = false;
        }
        else
        {
            _pluginInfoGrid.Text = selected.Name;
            _pluginNameLabel.Text = NativeSession.GetPathPart(selected.Path);
            _pluginVendorLabel.Text = selected.Vendor;

            // Folders cannot be marked favourite or hidden.
            if (selected is FolderNode) // special folder
            {
                _favouriteCheckBox.Checked = false;
                _favouriteCheckBox.Enabled = false;
                _hiddenCheckBox.Checked = false;
                _hiddenCheckBox.Enabled = false;
            }
            else
            {
                _favouriteCheckBox.Checked = _provider.IsFavourite(selected);
                // Favourites are allowed for items with a Platform and for presets or banks;
                // hiding needs a Platform.
                _favouriteCheckBox.Enabled = selected.Platform != null || selected.Category == PluginCategory.PresetOrBank;
                _hiddenCheckBox.Checked = _provider.IsHidden(selected);
                _hiddenCheckBox.Enabled = selected.Platform != null;
            }
        }
    }

    protected override void OnWillAppear()
    {
        // The preset cache is cleared before any loader runs, so the preset lists are read fresh
        // each time the dialog opens.
        _provider.ClearPresetCache();
        _searchText.TakeFocus();

        // SearchResults must stay at index 0, because SearchTextChanged and
        // CategoryListSelectionChanged test for index 0. Loaders run only when their category is
        // selected, and they run again on every reload.
        _categoryList.LoadItems = new CategoryItem[]
        {
            new CategoryItem(Localizer.Localize("aN7jLV1_cROsKSZCd0rmKUJwkR3HwMZTo60ZW__"), PluginGroup.SearchResults, ()=>Enumerable.Empty<AudioDeviceInfo>()),
            new CategoryItem(Localizer.Localize("aN7jLV5fCejl.g_fnCDVT1S0SiEqcfgKoCK1c8RGAk9h"), PluginGroup.Favourites, ()=>_provider.GetFavouritePlugins().OrderBy(x=>x.Name, StringComparer.CurrentCultureIgnoreCase)),
            new CategoryItem(Localizer.Localize("aN7bbCXinKULlA7WbBNtyd_p5EBUIpsGpFBkSMnD9JmWw%3D%3D"), PluginGroup.Recent, ()=>_provider.GetRecentItems()),
            new CategoryItem(Localizer.Localize("aN7bl_aMhc9mCVG3grsK2N8Olzwj.7Uj6tQiyoENotiQqmYQ_qCt"), PluginGroup.AllPlugins, ()=>_provider.GetVisiblePlugins().OrderBy(x=>x.Name, StringComparer.CurrentCultureIgnoreCase) ),
            new CategoryItem(Localizer.Localize("aN7rl_fTdLTnZ9f.kQLgF8LqbLmNb3AErot7lxJF3_3_"), PluginGroup.Effects, ()=>_provider.GetEffects().OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase) ),
            new CategoryItem(Localizer.Localize("aN7ol9Ia73OyRvj1rGVX2udY6ZYuDCybHAugRCU88fDk"), PluginGroup.Instruments, ()=>_provider.GetInstruments().OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase) ),
            new CategoryItem(Localizer.Localize("aN7rrB2K0bCIr7Pm8pClCXPJ2xohvDZeZKODfM_3_3"), PluginGroup.Other, ()=>_provider.GetOtherPlugins().OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase) ),
            new CategoryItem(Localizer.Localize("aN7ol99.seLrxU1a08jczd_3haS4uMXr8BB1Vvx3_3_"), PluginGroup.Presets, ()=>_provider.GetPresets().OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase) ),
            new CategoryItem(Localizer.Localize("aN7ol9vZtc_gBf_3_WiHxiK9vOQpbjL6GikCvGw3_3_"), PluginGroup.ByFolder, ()=>BuildPluginTree() ),
            new CategoryItem(Localizer.Localize("aN7vR.VQ0Eu6ZgiM7PCD_ssYOhGGQP6l4VvakCteAI98d9SAT0UpLGw__"), PluginGroup.Hidden, ()=>_provider.GetHiddenPlugins().OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase) ),
        };

        // LastUsed as the default group means "open at whatever group was last used".
        var group = _provider.DefaultGroup;
        // For example, with DefaultGroup set to LastUsed and LastUsedGroup set to Effects, the
        // dialog opens on Effects.
        if (group == PluginGroup.LastUsed)
            group = _provider.LastUsedGroup;

        _categoryList.SelectedItem = _categoryList.Items.FirstOrDefault(x => x.GetGroup() == group);
        // Fills the grid now, so the Id lookup below searches the starting category's items.
        _categoryList.OnSelectionChanged();

        // Select previous plugin
        if (_initialSelectedPluginPath != null)
        {
            // If no item's Id matches, SelectedItem is set to null and nothing stays selected.
            var plugin = _pluginGrid.Items.FirstOrDefault(x => string.Compare(x.Id, _initialSelectedPluginPath, true) == 0);
            _pluginGrid.SelectedItem = plugin;
        }


        // Continue
        base.OnWillAppear();
    }


    /// <summary>
    /// Removes at most one trailing separator: "/x/y/" becomes "/x/y", while "/x/y" is returned
    /// unchanged.
    /// </summary>
    static string NormalizeFolderPathNoTrailingSlash(string path)
    {
        if (path.EndsWith(new string(Path.DirectorySeparatorChar, 1)))
            return path.Substring(0, path.Length - 1);
        return path;
    }

    // Build a tree of the VST folder
    public IEnumerable<AudioDeviceInfo> BuildPluginTree()
    {
        // Loading the folder view always starts at the root level.
        _specialFolderSelected = null;

        // The cached tree is returned as is; ScanPlugins and Menu_PluginOptions set it to null to
        // force a rebuild.
        if (_groupedByFolders != null)
            return _groupedByFolders;

        // Helper to add entries to folders
        Action<FolderNode, AudioDeviceInfo, string> AddItemToDirectory = null;
        // Declared as null first so the lambda can call itself for nested folders.
        AddItemToDirectory = (dir, e, path) =>
        {
            // Get rooted path and (optionally) create sub folder
            var parts = path.Split(new char[] { Path.DirectorySeparatorChar }, 2);
            if (parts.Length == 2) // So, in subdir?
            {
                // Existing subfolders are matched by full path, so plugins in the same directory
                // share one node.
                var subFolder = dir.subFolders.FirstOrDefault(x => x.Path == Path.Combine(dir.Path, parts[0]));
                if (subFolder == null)
                {
                    subFolder = new FolderNode
                    {
                        Name = parts[0],
                        Path = Path.Combine(dir.Path, parts[0]),
                        parent = dir,
                        depth = dir.depth + 1,
                    };
                    dir.subFolders.Add(subFolder);
                }

                AddItemToDirectory(subFolder, e, parts[1]);
                return;
            }

            // Add it
            dir.files.Add(e);
        };

        _groupedByFolders = new List<FolderNode>();

        // Add plugin folders
        if (!string.IsNullOrEmpty(_provider.VstPluginPath))
        {
            // VstPluginPath holds a semicolon-separated list; empty entries are skipped, and each
            // remaining entry becomes a root folder.
            foreach (var rootPath in _provider.VstPluginPath.Split(';').Where(x=>!string.IsNullOrEmpty(x)))
            {
                var rootFolder = new FolderNode(rootPath);
                _groupedByFolders.Add(rootFolder);

                // Add plugins under this path
                foreach (var p in _provider.GetVisiblePlugins().Where(x=>x.Path.StartsWith(rootFolder.Path)))
                {
                    // The root Path always ends with a separator, so the relative path starts at
                    // the first folder name with no leading separator.
                    var shortPath = p.Path.Substring(rootFolder.Path.Length);
                    AddItemToDirectory(rootFolder, p, shortPath);
                }
            }
        }

        // Add preset folders
        if (!string.IsNullOrEmpty(_provider.PresetsFolder))
        {
            // The preset root is added after its contents are built and comes after all plugin
            // roots.
            var rootFolder = new FolderNode(_provider.PresetsFolder);

            // Presets and banks
            foreach (var p in _provider.GetPresets())
            {
                if (p.Path.StartsWith(rootFolder.Path))
                {
                    var shortPath = p.Path.Substring(rootFolder.Path.Length);
                    AddItemToDirectory(rootFolder, p, shortPath);
                }
            }

            _groupedByFolders.Add(rootFolder);
        }

        // Sort folders
        _groupedByFolders.ForEach(x => x.SortChildren());
        return _groupedByFolders;
    }

    void HandleFolderSelection(FolderNode folder)
    {
        // The folder the user chose is kept, so it can be selected again in the new listing.
        var selected = folder;

        // Up going?
        if (folder == _specialFolderSelected)
        {
            folder = folder.parent;

            // At root?
            if (folder == null)
            {
                // Going up from a root folder shows the root list again with that root selected.
                _pluginGrid.Items.Clear();
                _pluginGrid.Items.AddRange(_groupedByFolders);
                _pluginGrid.SelectedItem = selected;
                _specialFolderSelected = null;
                return;
            }
        }


        // Enumerate the sub folders and top entries as a flat list (in order to emulate the browser style UI)
        _specialFolderSelected = folder;
        var folders = new List<AudioDeviceInfo>();
        for (var f = folder; f != null; f = f.parent)
        {
            folders.Insert(0, f);
        }
        folders.AddRange(folder.subFolders);
        folders.AddRange(folder.files);

        // Display it
        _pluginGrid.Items.Clear();
        _pluginGrid.Items.AddRange(folders);
        // When going up, this is the child just left, so the cursor stays on it inside its
        // parent's listing.
        _pluginGrid.SelectedItem = selected;
    }

    Image PluginGridGetImage(AudioDeviceInfo item)
    {
        // Folders listed as contents of the current level, including the roots at the top level
        // where both parents are null, get _folderImage; the ancestor rows above them get
        // _vst2FolderImage.
        if (item is FolderNode folder)
        {
            if (folder.parent != _specialFolderSelected)
                return _vst2FolderImage;
            else
                return _folderImage;
        }

        // Other rows get their icon from Category: Effect, Synth, or anything else.
        if (item.Category==PluginCategory.Effect)
        {
            return _vestige2FolderImage;
        }

        if (item.Category==PluginCategory.Synth)
        {
            return _vestige3FolderImage;
        }

        return _vst3FolderImage;
    }

    int PluginGridGetIndent(AudioDeviceInfo item)
    {
        // Roots have depth 0 and each level adds 1. With folder B at depth 2 open, B's subfolders
        // show at depth 3 and its files are also indented to 3; outside the folder view every
        // plugin row gets 0.
        if (item is FolderNode folder)
            return folder.depth;

        if (_specialFolderSelected != null)
            return _specialFolderSelected.depth+1;
        
        return 0;
    }

    void SetPluginFavourite(AudioDeviceInfo plugin, bool favourite)
    {
        // The checkbox handlers pass SelectedItem as it is at click time, which can be null.
        if (plugin != null)
            _provider.SetFavourite(plugin, favourite);
    }

    void SetPluginHidden(AudioDeviceInfo plugin, bool hidden)
    {
        if (plugin != null)
            _provider.SetHidden(plugin, hidden);
    }

    void Menu_Open(MenuItem menuitem)
    {
        // A file picked here skips the grid entirely: its path is returned, added to recent paths,
        // and the dialog closes with a true result, without updating LastUsedGroup.
        var dlg = new FileDialog();
        dlg.LoadFileTypes = new string[] 
        { 
            Localizer.Localize("foo"), "*.vst3",
            Localizer.Localize("bar"), "*.zip", 
            Localizer.Localize("foo_2"), "*.preset", 
            Localizer.Localize("bank"), "*.vstpreset",
            Localizer.Localize("bar_2"), "*.wav",
            Localizer.Localize("All Files"), "*.*"

        };
        if (dlg.PromptOpen())
        {
            _selectedPluginPath = dlg.FileName;
            _provider.AddRecentPath(dlg.FileName);
            EndModal(true);
        }
    }

    void Menu_GroupByOpening(Menu menu)
    {
        // OfType skips the separator; each remaining item is ticked only when its tag equals
        // DefaultGroup.
        menu.Items.OfType<MenuItem>().ForEach(x =>
        {
            x.Checked = ((PluginGroup)x.Tag) == _provider.DefaultGroup;
        });
    }

    void Menu_PluginOptions(MenuItem menuitem)
    {
        // After the options page has been shown, the folder cache is dropped and the current
        // category reloaded whether or not anything changed.
        ApplicationOptionsDialog.Show(typeof(PluginOptionsPage), false);

        // Force category reload
        _groupedByFolders = null;
        _categoryList.OnSelectionChanged();
    }

    /// <summary>
    /// Pairs a display name and group with a loader that produces the grid rows; the loader is
    /// called afresh on every selection, so lists reflect the library's current state.
    /// </summary>
    sealed class CategoryItem
    {
        string _displayName;
        PluginGroup _group;
        Func<IEnumerable<AudioDeviceInfo>> _loader;

        public CategoryItem(string displayName, PluginGroup group, Func<IEnumerable<AudioDeviceInfo>> loader)
        {
            _displayName = displayName;
            _group = group;
            _loader = loader;
        }

        public string GetDisplayName()
        {
            return _displayName;
        }

        public PluginGroup GetGroup()
        {
            return _group;
        }

        public Func<IEnumerable<AudioDeviceInfo>> GetLoader()
        {
            return _loader;
        }
    }

    /// <summary>
    /// Extends AudioDeviceInfo so folders can sit in the grid next to plugins; parent is null and
    /// depth 0 for root folders.
    /// </summary>
    sealed class FolderNode : AudioDeviceInfo
    {
        public int depth;
        public FolderNode parent;
        public List<FolderNode> subFolders = new List<FolderNode>();
        public List<AudioDeviceInfo> files = new List<AudioDeviceInfo>();

        public FolderNode()
        {
        }

        public FolderNode(string path)
        {
            var trimmed = NormalizeFolderPathNoTrailingSlash(path);
            // Path always ends with exactly one separator. Name is taken from the trimmed path, so
            // "/a/b/" gives Path "/a/b/" and Name "b" instead of an empty name.
            Path = trimmed + System.IO.Path.DirectorySeparatorChar;
            Name = System.IO.Path.GetFileName(trimmed);
        }

        public void SortChildren()
        {
            // Folder names are compared case-insensitively, and the sort recurses through every
            // subfolder.
            subFolders.Sort((a, b) => string.Compare(a.Name, b.Name, true));
            subFolders.ForEach(x => x.SortChildren());
        }
    }
}

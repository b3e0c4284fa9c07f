/*
 * Shows groups of channel configurations as one flat list view, where each group row is followed
 * directly by rows for its channels, and lets the user add, edit, copy, paste, delete and reorder
 * them and assign routing channels for the current scene. BuildView must run first, because it
 * stores the host and creates the list and buttons that every other method uses. Bind then fills
 * the list. Refresh swaps the scene and redraws the rows. Edits change only each row's working
 * channel list, and EnumerateGroups writes those lists back into the group data. Channel lists and
 * context menus are cached lazily, and ResetCache clears them together.
 */
using GuiKit;
using GuiKit.DataTransfer;
using GuiKit.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class RoutingPanel
{
    /// <summary>
    /// Host that supplies groups, channel lists, permissions and clipboard details; it is set by
    /// BuildView and used without a null check elsewhere.
    /// </summary>
    IRoutingHost _view;
    /// <summary>
    /// Lazily filled by GetChannelList from the host's primary channels and cleared by ResetCache.
    /// </summary>
    List<KeyValuePair2> _bankChannels;
    List<KeyValuePair2> _programChannels;
    /// <summary>
    /// Scene key passed to every GetAssignments and SetAssignments call; Bind and Refresh replace
    /// it.
    /// </summary>
    object _sceneAddress;

    /// <summary>
    /// Flat rows. Each GroupRow is followed immediately by one ChannelRow per entry of its
    /// Channels, in the same order, and the index arithmetic in the insert, remove, paste and
    /// redraw code depends on this.
    /// </summary>
    ListView<RowBase> _list;
    Button _buttonAdd;
    Button _buttonDelete;
    Button _buttonUp;
    Button _buttonDown;
    Label _noPlayingLabel;
    /// <summary>
    /// Context menus built once per kind on first request and dropped by ResetCache, so they stay
    /// in step with the cached channel lists they were built from.
    /// </summary>
    Menu _bankSelectChannelMenu;
    Menu _programChangeChannelMenu;

    public RoutingPanel()
    {
    }

    public void Reload()
    {
        // Re-runs auto-assignment against a fresh group list from the host without touching the
        // rows.
        LoadNowPlaying(_view.GetGroups().ToList());
    }

    public void Bind(object scene)
    {
        _sceneAddress = scene;

        // Auto-assignment runs before the rows are created, so the first formatting pass already
        // sees the new assignments. Rows are appended to whatever the list already holds.
        List<IChannelCollection> categories = _view.GetGroups().ToList();
        LoadNowPlaying(categories);

        // Each GroupRow takes its own copy of the group's items, and the channel rows are made
        // from that copy.
        foreach (GroupRow c in categories.Select(o => new GroupRow(o)))
        {
            _list.Items.Add(c);
            _list.Items.AddRange(c.Channels.Select(x => new ChannelRow(c, x)));
        }

        // Raised by hand so the button enabled states match the newly filled list even if the view
        // raised no selection event.
        _list.SelectionChanged.Invoke();
    }

    public void Refresh(object scene)
    {
        _sceneAddress = scene;
        // Channel lists and menus depend on the host and scene, so they are rebuilt on next use.
        ResetCache();

        // Skipped until BuildView has created the list.
        if (_list != null)
        {
            LoadNowPlaying(_list.Items.OfType<GroupRow>().Select(o => o.Data));

            // Removing and re-adding the same rows makes the view format each row again, and
            // FormatItem reads assignments for the new scene key.
            RowBase[] items = _list.Items.ToArray();
            _list.Items.Clear();
            _list.Items.AddRange(items);
        }
    }

    public Label GetHintLabel()
    {
        return _noPlayingLabel;
    }

    /// <summary>
    /// Auto-assigns only when the host enables it and no item in any group has any assignment for
    /// the current scene. Within each group, the i-th item gets the i-th host channel as its only
    /// assignment. With 3 items and 2 channels, the first two items are assigned and the third is
    /// left untouched. Channels come straight from the host, not from the cache.
    /// </summary>
    private void LoadNowPlaying(IEnumerable<IChannelCollection> categories)
    {
        // Early exit?
        if (!_view.IsAutoAssignEnabled())
            return;

        // A single existing assignment anywhere blocks auto-assignment for every group.
        if (categories.SelectMany(c => c.GetItems()).SelectMany(a => a.GetAssignments(_sceneAddress)).Any())
        {
            return;
        }

        // Assign missing channels
        foreach (IChannelCollection category in categories)
        {
            List<KeyValuePair2> channels = _view.GetChannels(category.IsPrimary()).ToList();
            List<ConfigurationBase> actions = category.GetItems().ToList();
            for (int i = 0; i < Math.Min(actions.Count, channels.Count); i++)
            {
                // The record is made by the item itself; its mix level is left as CreateAssignment
                // set it.
                AssignmentRecord assignment = actions[i].CreateAssignment();
                assignment.AssignedChannel = channels[i].Key;
                actions[i].SetAssignments(_sceneAddress, Enumerable.Repeat(assignment, 1));
            }
        }
    }

    /// <summary>
    /// Lazy iterator. Each group gets its row's current Channels list written back only when the
    /// caller reaches it, so the caller must enumerate fully for every group to be updated.
    /// </summary>
    public IEnumerable<IChannelCollection> EnumerateGroups()
    {
        foreach (GroupRow row in _list.Items.OfType<GroupRow>())
        {
            row.Data.SetItems(row.Channels);
            yield return row.Data;
        }
    }

    /// <summary>
    /// Stores the host and builds the vertical layout: the list, the hidden hint label and a button
    /// bar. The list, label and button fields are assigned inside the initializer, so they exist
    /// once this returns. The host's permission flags are read only here, when the add menu is
    /// built.
    /// </summary>
    public View BuildView(IRoutingHost view)
    {
        _view = view;

        var result = new LinearLayout(Orientation.Vertical)
            {
                Spacing = 5,
                InitSubViews = new View[]
                {
                    _list = new ListView<RowBase>()
                    {
                        Width = -1,
                        Height = -1,

                        MultiSelect = true,

                        LoadColumns = new ListViewColumn[]
                        {
                            new ListViewColumn(Localizer.Localize(StringTable2.Get(-1952057801)), 180),
                            new ListViewColumn(Localizer.Localize(StringTable2.Get(-1952100700)), 290, 1),
                        },

                        DoubleClick = HandleEdit,

                        SelectionChanged = HandleSelChanged,

                        ProvideContextMenu = ProvideContextMenu,

                        FormatItem = (item, column) =>
                        {
                            // Group rows show the kind prefix plus the name in the first column.
                            // The second column is empty for enabled groups and holds a localized
                            // marker for disabled ones.
                            var category = item as GroupRow;
                            if (category != null)
                            {
                                if (column == 0)
                                {
                                    return string.Format("{0}{1}",
                                        category.Data.IsPrimary() ? Localizer.Localize(StringTable2.Get(-1952061468)) : Localizer.Localize(StringTable2.Get(-1952061454)),
                                        category.Data.Name,
                                        category.Data.Default ? Localizer.Localize(StringTable2.Get(-1952099623)) : string.Empty);
                                }

                                if (category.Data.Enabled)
                                    return string.Empty;
                                else
                                    return Localizer.Localize(StringTable2.Get(-1952099640));
                            }

                            var action = item as ChannelRow;
                            if (action != null)
                            {
                                if (column == 0)
                                {
                                    // The prefix visually indents channel rows under their group.
                                    return "│ " + action.Channel.Name;
                                }

                                return FormatAction(action);
                            }

                            // Only the two row subclasses are expected in the list.
                            throw new InvalidOperationException(StringTable2.Get(-1952099604));
                        },

                        KeyDown = HandleKeyDown,

                        KeyChar = (char ch) =>
                        {
                            // Returns false whenever Ctrl is among the held modifiers, which
                            // matches the value HandleKeyDown returns for the Ctrl shortcuts it
                            // handles.
                            if ((Keyboard.CurrentModifiers & KeyModifier.Ctrl) != 0)
                                return false;

                            return true;
                        },
                    },

                    _noPlayingLabel = new Label(Localizer.Localize(StringTable2.Get(-1952100926)))
                    {
                        // Hidden at start; GetHintLabel hands it to the host, which decides when
                        // to show it.
                        Width = -1,
                        TextAlignment = Gravity.Center,
                        MarginBottom = 10,
                        Gone = true,
                    },

                    new LinearLayout(GuiKit.Orientation.Horizontal)
                    {
                        Gravity = Gravity.CenterVertical,
                        Height = -2,
                        Spacing = 5,
                        InitSubViews = new View[]
                        {
                            new Button(Localizer.Localize(StringTable2.Get(-1952100580)))
                            {
                                // Add menu. The primary and secondary group entries are hidden
                                // according to the host's permissions, and each comes in two
                                // variants that set prepareAndPerform to true or false.
                                HasDropArrow = true,
                                PopupMenu = new Menu()
                                {
                                    InitItems = new MenuBase[]
                                    {
                                        new MenuItem(Localizer.Localize(StringTable2.Get(-1952100964))) { CommandId = "add_soundset", Clicked = (m) => HandleAddChannel() },
                                        new MenuSeparator(),
                                        new MenuItem(Localizer.Localize(StringTable2.Get(-1952100935))) { Clicked = delegate {HandleAddMidiMapping(true); }, Hidden = !_view.IsPrimaryAllowed()},
                                        new MenuItem(Localizer.Localize(StringTable2.Get(-1952099747))) { Clicked = delegate {HandleAddNoteMapping(true); }, Hidden = !_view.IsSecondaryAllowed()},
                                        new MenuItem(Localizer.Localize(StringTable2.Get(-1952099776))) { Clicked = delegate {HandleAddMidiMapping(false); }, Hidden = !_view.IsPrimaryAllowed()},
                                        new MenuItem(Localizer.Localize(StringTable2.Get(-1952099734))) { Clicked = delegate {HandleAddNoteMapping(false); }, Hidden = !_view.IsSecondaryAllowed() },
                                        new MenuSeparator(),
                                        new MenuItem(Localizer.Localize(StringTable2.Get(-1952099825))) { Clicked = delegate {HandleAdd(); } },
                                    },
                                    MenuOpening = (m) =>
                                    {
                                        // Adding a channel needs a group at or above the selected
                                        // row, because HandleAddChannel puts the new channel into
                                        // that group.
                                        m.ItemById("add_soundset").Enabled = GetCurrentCategoryListViewItem() != null;
                                    }
                                }
                            },

                            _buttonAdd = new Button(Localizer.Localize(StringTable2.Get(-1952099781))) { Click = HandleEdit },
                            _buttonDelete = new Button(Localizer.Localize(StringTable2.Get(-1952086620))) { Click = HandleDelete },
                            _buttonUp = new Button(SpecialButton.Up) { Click = HandleMoveUp },
                            _buttonDown = new Button(SpecialButton.Down) { Click = HandleMoveDown },
                        }
                    },
                }
            };


        return result;
    }

    /// <summary>
    /// Returns the same cached List instance per kind until ResetCache, so menus built from it and
    /// the name lookups in FormatAction use the same data.
    /// </summary>
    List<KeyValuePair2> GetChannelList(bool primary)
    {
        if (primary)
        {
            if (_bankChannels == null)
                _bankChannels = _view.GetChannels(true).ToList();
            return _bankChannels;
        }

        if (_programChannels == null)
            _programChannels = _view.GetChannels(false).ToList();
        return _programChannels;
    }

    /// <summary>
    /// Also drops the menus, because their items were built from the cleared lists.
    /// </summary>
    void ResetCache()
    {
        _bankChannels = null;
        _programChannels = null;
        _bankSelectChannelMenu = null;
        _programChangeChannelMenu = null;
    }

    /// <summary>
    /// One checkable item per channel, tagged with its key/value pair, then a separator only when
    /// there are channels, then one untagged item. Clicking the untagged item clears the selected
    /// channel's assignments; clicking a tagged item makes that channel its single full-mix
    /// assignment.
    /// </summary>
    private Menu BuildChannelMenu(bool primary)
    {
        List<KeyValuePair2> srcChannels = GetChannelList(primary);
        var menu = new Menu(null)
        {
            InitItems = srcChannels.Select(x => new MenuItem(x.Value, null) { Tag = x }),
            MenuOpening = HandleChannelMenuOpening,
            ContainedItemClicked = (item) =>
            {
                var action = _list.SelectedItem as ChannelRow;
                if (action == null)
                    return;

                if (item.Tag == null)
                    SetAssignedChannel(action.Channel, _sceneAddress, null);
                else
                    SetAssignedChannel(action.Channel, _sceneAddress, ((KeyValuePair2)item.Tag).Key);

                // Only the selected row's assignment changed, so only that row is redrawn.
                _list.UpdateAtIndex(_list.SelectedIndex);
            }
        };

        if (menu.Items.Any())
            menu.Items.Add(new MenuSeparator());
        menu.Items.Add(new MenuItem(Localizer.Localize(StringTable2.Get(-1952100914)), null));
        return menu;
    }

    /// <summary>
    /// Checks the item whose key equals the channel's single full-mix assignment. When there are
    /// several records or a partial mix, the name is null and nothing is checked. The untagged
    /// clear item is skipped.
    /// </summary>
    void HandleChannelMenuOpening(Menu m)
    {
        var action = _list.SelectedItem as ChannelRow;
        if (action == null)
            return;

        var currentChannelName = GetProgramChangeAssignedChannelName(action.Channel, _sceneAddress);
        EnumerableExtensions2.ForEach(m.Items.OfType<MenuItem>().Where(x => x.Tag != null), x => x.Checked = ((KeyValuePair2)x.Tag).Key == currentChannelName);
    }

    /// <summary>
    /// Builds the routing text for the second column. For two records, key "A" found in the list at
    /// mix 1 and an unknown key at mix 0.5, the result is "A, " followed by the localized fallback
    /// name and "-50%".
    /// </summary>
    string FormatAction(ChannelRow action)
    {
        // No channel information requested?
        if (!_view.IsRoutingEnabled())
            return string.Empty;

        var channelInfo = action.Channel.GetAssignments(_sceneAddress);

        // Channel not supported?
        if (channelInfo == null)
            return string.Empty;

        // Check enumerable not empty
        if (!channelInfo.Any())
            return Localizer.Localize(StringTable2.Get(-1952100899));

        // Channel names are looked up in the list of the same kind as the row's group.
        var channels = GetChannelList(action.Group.Data.IsPrimary());

        // Format and join
        return string.Join(", ", channelInfo.Select(p =>
            {
                var channel = channels.FirstOrDefault(r => r.Key == p.AssignedChannel);
                string name = channel == null ? Localizer.Localize(StringTable2.Get(-1952101052)) : channel.Value;
                if (p.MixLevel != 1)    // Don't show 100% mix as it's boring
                {
                    name += string.Format("-{0}%", p.MixLevel * 100);
                }

                return name;
            }));
    }

    // Check if the entire action channel information is assigned to just a single channel (other performance data not considered)
    static string GetProgramChangeAssignedChannelName(ConfigurationBase action, object scene)
    {
        var channelInformation = action.GetAssignments(scene);
        if (channelInformation.Count() == 1 && channelInformation.Single().MixLevel == 1)
            return channelInformation.Single().AssignedChannel;
        else
            return null;
    }

    /// <summary>
    /// Does nothing when the channel is already the sole full-mix assignment. Otherwise it replaces
    /// all records with one record at mix 1. A null name clears all assignments for the scene.
    /// </summary>
    static void SetAssignedChannel(ConfigurationBase action, object scene, string channelName)
    {
        if (channelName != null)
        {
            if (GetProgramChangeAssignedChannelName(action, scene) == channelName)
                return;

            var performance = action.CreateAssignment();
            performance.AssignedChannel = channelName;
            performance.MixLevel = 1;
            action.SetAssignments(scene, Enumerable.Repeat(performance, 1));
        }
        else
        {
            action.SetAssignments(scene, Enumerable.Empty<AssignmentRecord>());
        }
    }

    /// <summary>
    /// The edit button (the field named _buttonAdd, wired to HandleEdit) needs exactly one selected
    /// row; delete accepts any selection; move needs a single channel row that can move.
    /// </summary>
    private void HandleSelChanged()
    {
        _buttonAdd.Enabled = _list.SelectedItem != null && _list.SelectedCount == 1;
        _buttonDelete.Enabled = _list.SelectedItem != null;
        _buttonUp.Enabled = GetCanMoveUp();
        _buttonDown.Enabled = GetCanMoveDown();
    }

    /// <summary>
    /// Returns false for handled keys and true otherwise. The Ctrl test is an exact match, so Ctrl
    /// with Shift or another modifier falls through, and Ctrl with an unlisted key returns true.
    /// </summary>
    bool HandleKeyDown(int key)
    {
        // - Ctrl is down only
        if (Keyboard.CurrentModifiers == KeyModifier.Ctrl)
        {
            switch(key)
            {
                case 88: HandleCut(); return false;    // CTRL + X
                case 67: HandleCopy(); return false;   // CTRL + C
                case 86: HandlePaste(); return false;  // CTRL + V

                case 38: HandleMoveUp(); return false;      // CTRL + Up Arrow
                case 40: HandleMoveDown(); return false;    // CTRL + Down Arrow
            }
        }

        if (key == 46 && Keyboard.CurrentModifiers == KeyModifier.None)   // Delete
        {
            HandleDelete();
            return false;
        }

        return true;
    }

    /// <summary>
    /// The copy must come first, because the delete removes the selected rows.
    /// </summary>
    void HandleCut()
    {
        HandleCopy();
        HandleDelete();
    }

    /// <summary>
    /// When any group row is selected, only the selected groups are copied under the base format
    /// and any selected channel rows are ignored. Otherwise the selected channels go under the base
    /// format plus the suffix.
    /// </summary>
    void HandleCopy()
    {
        var categories = _list.SelectedItems.OfType<GroupRow>().Select(a => a.Data);
        if (categories.Any())
        {
            var db = new DataBundle();
            string json = Serializer.Serialize(categories, SerializeOptions.None);
            db.Add(_view.ClipboardFormat(), json);
            db.SetClipboard();
        }
        else
        {
            var actions = _list.SelectedItems.OfType<ChannelRow>().Select(a => a.Channel);
            if (actions.Any())
            {
                var db = new DataBundle();
                string json = Serializer.Serialize(actions, SerializeOptions.None);
                db.Add(_view.ClipboardFormat() + ".Categories", json);
                db.SetClipboard();
            }
        }
    }

    /// <summary>
    /// Group data is checked first. Groups are read back as a list of the host's group type, and
    /// each group is made non-default and given a name unique among the existing and already pasted
    /// groups, then inserted at its sorted place. Channel data is pasted only when there is a group
    /// at or above the selection.
    /// </summary>
    void HandlePaste()
    {
        // Categories?
        var db = DataBundle.FromClipboard();
        if (db.QueryFormat(_view.ClipboardFormat()))
        {
            // Get the categories
            Type listType = typeof(List<>).MakeGenericType(new Type[] { _view.GetGroupType() });
            var categories = (IEnumerable<IChannelCollection>)Serializer.Deserialize(db.GetData<string>(_view.ClipboardFormat()), listType, SerializeOptions.None);

            var colCategories = _list.Items.OfType<GroupRow>().ToList();
            var newSelItems = new List<GroupRow>();

            foreach (var category in categories)
            {
                // Change the category name to avoid duplicates
                if (category.HasDefault())
                    category.Default = false;
                // A candidate name is accepted when no group row in the working list has it.
                category.Name = UniqueNames.GenerateUnique(category.Name, (x) => !colCategories.Any(y => y.Data.Name == x));

                GroupRow newCategoryVI = new GroupRow(category);
                newSelItems.Add(newCategoryVI);


                // Pasted category will go at the end unless we insert into an existing one
                int index = GetInsertIndexForCategory(colCategories, newCategoryVI);
                // An index equal to the count means the group sorts after all existing groups, so
                // its rows go at the end of the list.
                if (index >= colCategories.Count)
                {
                    InsertCategory(_list.Items.Count, newCategoryVI);
                }
                else
                {
                    InsertCategory(_list.Items.IndexOf(colCategories[index]), newCategoryVI);
                }

                // Add to collection
                colCategories.Insert(index, newCategoryVI);
            }

            // Replaces the single selection that InsertCategory set for each pasted group.
            _list.SelectedItems = newSelItems;

            // Invalidate
            HandleSave();
        }
        else
        {
            if (db.QueryFormat(_view.ClipboardFormat() + ".Categories"))
            {
                var category = GetCurrentCategoryListViewItem();
                if (category != null)
                {
                    // Get the scene actions
                    Type listType = typeof(List<>).MakeGenericType(new Type[] { _view.GetChannelType() });
                    var actions = (IEnumerable<ConfigurationBase>)Serializer.Deserialize(db.GetData<string>(_view.ClipboardFormat() + ".Categories"), listType, SerializeOptions.None);

                    // Insert them into the list
                    var newSelItems = new List<ChannelRow>();
                    // Pasted channels go directly after the selected row, in clipboard order.
                    int index = _list.SelectedIndex + 1;
                    foreach (var a in actions)
                    {
                        ChannelRow item = new ChannelRow(category, a);
                        newSelItems.Add(item);
                        _list.Items.Insert(index, item);

                        // Position within the group is the flat index minus the group row index
                        // minus one. With the group row at 4 and an insert at 6, the channel goes
                        // to index 1.
                        category.Channels.Insert(index - _list.Items.IndexOf(category) - 1, a);

                        index++;
                    }

                    _list.SelectedItems = newSelItems;

                    // Invalidate
                    HandleSave();
                }
            }
        }
    }

    void HandleDelete()
    {
        // Groups are removed before channels, and the channel pass reads the selection again after
        // the group rows are gone.
        DeleteSelCategories();
        DeleteSelActions();
    }

    void DeleteSelCategories()
    {
        // Select Sound Set categories and actions
        var selectedCategories = _list.SelectedItems.OfType<GroupRow>().ToList();
        
        foreach (var selCategoryVI in selectedCategories)
        {
            // Removes only the rows. The group data is not changed here, so a removed group is
            // simply absent from what EnumerateGroups yields.
            RemoveCategory(selCategoryVI);
        }
    }

    void DeleteSelActions()
    {
        // Each channel is removed from both its group's working list and the flat rows so the two
        // stay parallel.
        var selectedActions = _list.SelectedItems.OfType<ChannelRow>().ToList();
        foreach (var action in selectedActions)
        {
            action.Group.Channels.Remove(action.Channel);
            _list.Items.Remove(action);
        }

        // Invalidate
        HandleSave();
    }

    /// <summary>
    /// Moving applies only to one selected channel row and stays inside its group, so a channel
    /// never crosses into another group.
    /// </summary>
    bool GetCanMoveUp()
    {
        if (_list.SelectedCount != 1)
            return false;

        var action = _list.SelectedItem as ChannelRow;
        if (action == null)
            return false;

        return action.Group.Channels.IndexOf(action.Channel) > 0;
    }

    bool GetCanMoveDown()
    {
        if (_list.SelectedCount != 1)
            return false;

        var action = _list.SelectedItem as ChannelRow;
        if (action == null)
            return false;

        return action.Group.Channels.IndexOf(action.Channel) + 1 < action.Group.Channels.Count;
    }

    /// <summary>
    /// The group list and the flat rows are moved by one step together; with a single channel row
    /// selected, its flat position and group position differ by a fixed offset.
    /// </summary>
    void HandleMoveUp()
    {
        if (!GetCanMoveUp())
            return;
        var action = _list.SelectedItem as ChannelRow;
        if (action != null)
        {
            int index = action.Group.Channels.IndexOf(action.Channel);
            ListHelper.Move(action.Group.Channels, index, index - 1);
            _list.Items.Move(_list.SelectedIndex, _list.SelectedIndex - 1);

            HandleSave();
        }
    }

    void HandleMoveDown()
    {
        if (!GetCanMoveDown())
            return;
        var action = _list.SelectedItem as ChannelRow;
        if (action != null)
        {
            int index = action.Group.Channels.IndexOf(action.Channel);
            ListHelper.Move(action.Group.Channels, index, index + 1);
            _list.Items.Move(_list.SelectedIndex, _list.SelectedIndex + 1);

            HandleSave();                
        }
    }

    // Add or edit scene category
    void HandleEditCategory(GroupRow categoryVI, bool prepareAndPerform)
    {
        var categories = _list.Items.OfType<GroupRow>().ToList();
        var categoryIndex = categories.IndexOf(categoryVI);

        // Open dialog editor
        var dlg = new ItemPropertiesDialog(categoryVI.Data);
        if (!dlg.DoModal())
            return;

        // Make sure only one default
        if (categoryVI.Data.Default)
        {
            // Only groups of the same runtime type compete for the default flag, and each one
            // cleared is redrawn.
            foreach (GroupRow c in categories.Where(o => o.Data.GetType() == categoryVI.Data.GetType() && o.Data != categoryVI.Data && o.Data.Default))
            {
                c.Data.Default = false;
                _list.UpdateItem(c);
            }
        }

        // An empty category?
        if (categoryIndex < 0 && !categoryVI.Data.GetItems().Any())
        {
            if (prepareAndPerform)
            {
                // Add two actions, one to prepare, one to perform
                var action1 = categoryVI.Data.CreateItem();
                action1.Name = Localizer.Localize(StringTable2.Get(-1952101100));
                categoryVI.Channels.Add(action1);

                var action2 = categoryVI.Data.CreateItem();
                action2.Name = Localizer.Localize(StringTable2.Get(-1952101111));
                categoryVI.Channels.Add(action2);
            }
            else
            {
                var action = categoryVI.Data.CreateItem();
                action.Name = Localizer.Localize(StringTable2.Get(-1952101059));
                categoryVI.Channels.Add(action);
            }
        }

        categories.Remove(categoryVI);
        int colIndex = GetInsertIndexForCategory(categories, categoryVI);

        if (colIndex == categoryIndex)
        {
            RefreshCategoryName(categoryVI);
        }
        else
        {
            if (categoryIndex >= 0)
            {
                RemoveCategory(categoryVI);
            }

            if (colIndex >= categories.Count)
            {
                InsertCategory(_list.Items.Count, categoryVI);
            }
            else
            {
                InsertCategory(_list.Items.IndexOf(categories[colIndex]), categoryVI);
            }
        }
        HandleSave();
    }

    /// <summary>
    /// With routing off, the edit is a rename prompt that uses ValidateName. With routing on, the
    /// route dialog receives the cached channel list. If either dialog is cancelled, nothing
    /// changes.
    /// </summary>
    void HandleEditChannel(GroupRow category, ConfigurationBase action)
    {
        if (!_view.IsRoutingEnabled())
        {
            var prompt = new TextPromptDialog(StringTable2.Get(-1952101072), action.Name, ValidateName);
            if (!prompt.DoModal())
                return;

            action.Name = prompt.GetEnteredText();
        }
        else
        {
            List<KeyValuePair2> channels = GetChannelList(category.Data.IsPrimary());
            if (channels == null)
                return;

            var dlg = new ChannelRouteDialog(category.Data, action, _sceneAddress, channels.ToArray());
            if (!dlg.DoModal())
                return;
        }

        // A channel not yet in the group is new and is inserted after the selected row. With the
        // group row at 2 and the selection at 3, the row goes to 4 and the channel to group index
        // 3 - 2 = 1, and the selection then moves to the new row.
        if (category.Channels.IndexOf(action) < 0)
        {
            _list.Items.Insert(_list.SelectedIndex + 1, new ChannelRow(category, action));
            category.Channels.Insert(_list.SelectedIndex - _list.Items.IndexOf(category), action);
            _list.SelectedIndex = _list.SelectedIndex + 1;
        }
        else
        {
            // The row of an existing channel is at the group row index plus its position plus one.
            _list.UpdateAtIndex(_list.Items.IndexOf(category) + category.Channels.IndexOf(action) + 1);
        }

        HandleSave();
    }

    /// <summary>
    /// Throws ValidationError for null, empty or whitespace-only names.
    /// </summary>
    static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ValidationError(StringTable2.Get(-1952101214), null);
    }

    /// <summary>
    /// Removes the group row and the Channels.Count rows after it at the same index, relying on the
    /// layout rule that those rows follow the group directly.
    /// </summary>
    void RemoveCategory(GroupRow category)
    {
        int index = _list.Items.IndexOf(category);

        for (int i = 0; i < category.Channels.Count + 1; i++)
        {
            _list.Items.RemoveAt(index);
        }
    }

    /// <summary>
    /// Inserts the group row, then new rows for its channels directly after it, and selects the
    /// group row.
    /// </summary>
    void InsertCategory(int index, GroupRow category)
    {
        _list.Items.Insert(index, category);
        for (int i = 0; i < category.Channels.Count; i++)
        {
            _list.Items.Insert(index + i + 1, new ChannelRow(category, category.Channels[i]));
        }

        _list.SelectedIndex = index;
    }

    // Get index of category to insert the new or moved category
    int GetInsertIndexForCategory(List<GroupRow> categories, GroupRow currentCategory)
    {
        int colIndex = 0;
        for (; colIndex < categories.Count; colIndex++)
        {
            var c = categories[colIndex];

            if ((currentCategory.Data.IsPrimary() || !c.Data.IsPrimary()) &&
                ((currentCategory.Data.IsPrimary() && !c.Data.IsPrimary()) || string.Compare(currentCategory.Data.Name, c.Data.Name, true) < 0))
                break;
        }
        return colIndex;
    }

    /// <summary>
    /// Saves nothing itself; it only clears the channel and menu caches when the host asks for
    /// that.
    /// </summary>
    void HandleSave()
    {
        if (_view.ShouldResetCache())
        {
            ResetCache();
        }
    }

    void RefreshCategoryName(GroupRow item)
    {
        _list.UpdateAtIndex(_list.Items.IndexOf(item));
    }

    /// <summary>
    /// Walks up from the selection. A selected group returns itself, a channel returns its group,
    /// and no selection (index -1) returns null.
    /// </summary>
    GroupRow GetCurrentCategoryListViewItem()
    {
        for (int i = _list.SelectedIndex; i >=0; i--)
        {
            var c = _list.Items[i] as GroupRow;
            if (c != null)
            {
                return c;
            }
        }

        return null;
    }

    /// <summary>
    /// A menu is offered only for a selected channel row when routing is enabled. Its kind follows
    /// the owning group, and it is built once and cached.
    /// </summary>
    Menu ProvideContextMenu()
    {
        if (!_view.IsRoutingEnabled())
            return null;
            
        if (_list.SelectedItem == null)
            return null;

        if (_list.SelectedItem is GroupRow)
            return null;

        if (GetCurrentCategoryListViewItem().Data.IsPrimary())
        {
            if (_bankSelectChannelMenu == null)
                _bankSelectChannelMenu = BuildChannelMenu(true);
            return _bankSelectChannelMenu;
        }

        if (_programChangeChannelMenu == null)
            _programChangeChannelMenu = BuildChannelMenu(false);
        return _programChangeChannelMenu;
    }

    /// <summary>
    /// The new item is created by the group, and HandleEditChannel adds it only if its dialog is
    /// accepted.
    /// </summary>
    void HandleAddChannel()
    {
        var category = GetCurrentCategoryListViewItem();
        if (category == null)
            return;

        HandleEditChannel(category, category.Data.CreateItem());
    }

    void HandleAddMidiMapping(bool prepareAndPerform)
    {
        HandleEditCategory(new GroupRow(_view.CreateGroup(true)), prepareAndPerform);
    }

    void HandleAddNoteMapping(bool prepareAndPerform)
    {
        HandleEditCategory(new GroupRow(_view.CreateGroup(false)), prepareAndPerform);
    }

    /// <summary>
    /// Duplicates the selected group with a serializer clone, with the default flag cleared, and
    /// opens it as a new group, or clones the selected channel into the current group. With nothing
    /// selected it does nothing.
    /// </summary>
    private void HandleAdd()
    {
        var categoryVI = _list.SelectedItem as GroupRow;
        if (categoryVI != null)
        {
            var copy = Serializer.Clone<IChannelCollection>(categoryVI.Data);
            if (copy.Default)
                copy.Default = false;

            HandleEditCategory(new GroupRow(copy), false);
            return;
        }

        var a = _list.SelectedItem as ChannelRow;
        if (a != null)
        {
            HandleEditChannel(GetCurrentCategoryListViewItem(), Serializer.Clone<ConfigurationBase>(a.Channel));
        }
    }

    /// <summary>
    /// Acts only on a single selected row and opens the group or channel editor for it.
    /// </summary>
    void HandleEdit()
    {
        if (_list.SelectedCount != 1)
            return;

        var categoryItem = _list.SelectedItem as GroupRow;
        if (categoryItem != null)
        {
            HandleEditCategory(categoryItem, false);
        }
        else
        {
            var a = _list.SelectedItem as ChannelRow;
            if (a != null)
            {
                HandleEditChannel(GetCurrentCategoryListViewItem(), a.Channel);
            }
        }
    }

    /// <summary>
    /// Common base that lets one list hold both row kinds.
    /// </summary>
    private class RowBase
    {
    }

    /// <summary>
    /// The Group back-reference is used for the index arithmetic and for choosing the channel-list
    /// kind.
    /// </summary>
    private sealed class ChannelRow : RowBase
    {
        public GroupRow Group { get; set; }
        public ConfigurationBase Channel { get; set; }

        public ChannelRow(GroupRow group, ConfigurationBase channel)
        {
            Group = group;
            Channel = channel;
        }
    }

    /// <summary>
    /// Channels is a working copy taken at construction; the panel's edits change it, and
    /// EnumerateGroups writes it back into Data.
    /// </summary>
    private sealed class GroupRow : RowBase
    {
        public IChannelCollection Data { get; set; }
        public List<ConfigurationBase> Channels { get; set; }

        public GroupRow(IChannelCollection data)
        {
            Data = data;
            Channels = data.GetItems().ToList();
        }
    }

    /// <summary>
    /// Supplies the data, permissions and channel lists, plus the clipboard format and the concrete
    /// types used to deserialize pasted groups and channels.
    /// </summary>
    public interface IRoutingHost
    {
        bool IsPrimaryAllowed();
        bool IsSecondaryAllowed();
        bool IsRoutingEnabled();
        IEnumerable<IChannelCollection> GetGroups();
        IChannelCollection CreateGroup(bool primary);
        IEnumerable<KeyValuePair2> GetChannels(bool primary);
        bool ShouldResetCache();
        bool IsAutoAssignEnabled();
        string ClipboardFormat();
        Type GetGroupType();
        Type GetChannelType();
    }
}

/*
 * Shows the states of one rack document as a list, with one extra row after the last state for
 * creating a new one, and applies the panel's edit commands to the selected states. SetDocument
 * swaps the document. It moves every event subscription from the old document to the new one and
 * saves and restores the list's view state under a custom-data key. After that, the document's
 * add, remove, move, change, lock and current-state events update the list one row at a time, and
 * the undo manager's Changing and Changed notifications wrap each change in StartUpdates and
 * EndUpdates. The list asks for rows through the IListProvider members, which reuse StateItemRow
 * views. The CommandDispatcher routes commands to the methods below by their Command, CommandState
 * and CommandText attributes. Most edits that touch several states run inside one undo batch. A
 * row index equal to or past the state count is the trailing new-state row, and it is filtered out
 * before indices are turned into scenes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;
using Cantabile;
using Cantabile.Tools;
using Cantabile.Runtime;
using Cantabile.Util;
using Cantabile.Helpers;

public class StateListPanel : LinearLayout, IListProvider, IListProviderWithMoveSupport, IProvideCommandTarget, IDocumentPanel, IDocumentHost, ITitled, ColorTarget, AutoScrollSettings
{
    /// <summary>
    /// Builds the view tree from top to bottom: a dismissible notice, a 22-pixel header row holding
    /// the title label and the menu button, then the list itself. The fields _labelBoundObject,
    /// MenuButton and _listView are assigned inside the initializer, so they are usable as soon as
    /// the tree exists.
    /// </summary>
    public StateListPanel()
        : base(Orientation.Vertical)
    {
        AutomationGroup = true;
        AutomationId = "StatesListView";

        Width = -1;
        Height = -1;

        // The dispatcher is given this panel and its type, and GetCommandTarget hands this single
        // dispatcher out for every command name.
        _commandDispatcher = new CommandDispatcher(this, typeof(StateListPanel));

        var notice = new DismissibleNoticeView();
        notice.SetMessage(Localizer.Localize(Strings.StateListView.NoticeMessage));
        notice.SetVisibilityFlags(32u);
        notice.SetUrl(Strings.StateListView.NoticeUrl);

        InitSubViews = new View[]
        {
            notice,
            new LinearLayout(Orientation.Horizontal)
            {
                Height = 22,
                Background = new Gradient(GuiTheme.SelectionColor, GuiTheme.SelectionTextColor, true),
                InitSubViews = new View[]
                {
                    (_labelBoundObject = new Label(Localizer.Localize(Strings.StateListView.NounStates))
                    {
                        Width = -1,
                        Height = 22,
                        Gravity = Gravity.Middle | Gravity.Left,
                        Multiline = false,
                        Background = new Gradient(GuiTheme.SelectionColor, GuiTheme.SelectionTextColor, true),
                        Padding = new EdgeInsets(3,0,0,0),
                        Font = GuiTheme.DefaultFont,
                        TextColor = GuiTheme.SuccessColor
                    }),
                    (MenuButton = new Button(string.Empty)
                    {
                        Image = new SelectDrawable(
                            new ImageDrawable(Strings.StateListView.MenuButtonImage, Gravity.Middle | Gravity.Right),
                            new ImageDrawable(Strings.StateListView.MenuButtonImagePressed, Gravity.Middle | Gravity.Right),
                            null, null, null, null, null, null, null),
                        Width = 22,
                        Height = 22,
                        TakesFocus = false,
                        TrackPopup = delegate
                        {
                            // The menu is rebuilt each time the button opens it. Because of that,
                            // the auto-scroll submenu title checks at that moment whether the
                            // current document is a SongProject, and the check marks of
                            // AutoScrollMenuItem read the current setting through this panel's
                            // AutoScrollSettings members.
                            Menu moreMenu = new Menu(null)
                            {
                                InitItems = new MenuBase[]
                                {
                                    new MenuItem(Localizer.Localize(Strings.StateListView.MenuShowAppearance), "ShowInspectorAppearance"),
                                    new MenuSeparator(),
                                    new MenuItem(Localizer.Localize(Strings.StateListView.MenuClearColor), Strings.StateListView.CommandClearColor),
                                    new MenuItem(Localizer.Localize(Strings.StateListView.MenuSetColorRed), Strings.StateListView.CommandSetColorRed),
                                    new MenuSeparator(),
                                    new MenuItem(Localizer.Localize(Strings.StateListView.MenuReassignProgramNumbers), "ReassignProgramNumbers"),
                                    new MenuSeparator(),
                                    new Menu(_theRack is SongProject ? Localizer.Localize(Strings.StateListView.MenuAutoScrollToActiveSongPart) : Localizer.Localize(Strings.StateListView.MenuAutoScrollToActiveRackState))
                                    {
                                        InitItems = new MenuBase[]
                                        {
                                            new AutoScrollMenuItem(this, AutoScrollBehaviour.NearTop),
                                            new AutoScrollMenuItem(this, AutoScrollBehaviour.NearMiddle),
                                            new AutoScrollMenuItem(this, AutoScrollBehaviour.AwayFromEdges),
                                            new AutoScrollMenuItem(this, AutoScrollBehaviour.Visible),
                                        }
                                    }
                                }
                            };
                            MenuButton.TrackPopupMenu(moreMenu, Gravity.Top, PointerKind.Mouse);
                            return true;
                        },
                        TooltipInfo = new TooltipInfo(Strings.StateListView.MenuMenuTooltip, Strings.StateListView.MenuKeyboardTooltip)
                    })
                }
            },
            (_listView = new GuiKit.Composited.ListView()
            {
                Background = GuiTheme.ButtonFaceColor,
                Width = -1,
                Height = -1,
                VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar,
                HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar,
                ListLayout = new VerticalListLayout()
                {
                    FixedItemHeight = 28
                },
                MultiSelect = true,
                InsertMarkerView = GuiTheme.CreateDivider(),
            }),
        };

        // Set only after _listView exists. From here on the list calls GetItemCount and
        // GetItemView back on this panel, and both read _theRack.
        _listView.Provider = this;
    }


    public void UpdateSummary()
    {
        // Shows the no-selection text when there is no document or the document is an ordered
        // rack. Otherwise it shows the rack-selection text with the document's name or file name
        // filled in.
        _labelBoundObject.Text = _theRack == null || _theRack.IsOrderedRack() ? Localizer.Localize(Strings.StateListView.RackNoSelection) : Localizer.Localize(string.Format(Strings.StateListView.RackSelection, _theRack.GetNameOrFileName()));
    }

    public void SetDocument(RackDocument value)
    {
        // Returning on the same reference keeps handlers from being subscribed twice, and keeps
        // the saved view state from being overwritten with the current one.
        if (object.ReferenceEquals(_theRack, value))
            return;

        // Removes exactly the handlers added for the new document below, so the outgoing document
        // no longer drives this list. Its scroll and selection view state is then stored on that
        // document, so it can be restored if the document is shown again.
        if (_theRack != null)
        {
            _theRack.UnsubscribeStateAdded(rack_InsertState);
            _theRack.UnsubscribeStateRemoved(rack_DeleteState);
            _theRack.UnsubscribeStateMoved(rack_MoveState);
            _theRack.UnsubscribeStateChanged(rack_ReloadState);
            _theRack.UnsubscribeStateLocked(rack_UpdateActiveState);
            _theRack.UnsubscribeContentsChanged(rack_ReloadAll);
            _theRack.UnsubscribeCurrentStateChanged(rack_UpdateState);
            _theRack.GetUndoManager().RemoveChanging(rack_StartUpdates);
            _theRack.GetUndoManager().RemoveChanged(rack_EndUpdates);

            // Save state
            _theRack.SetCustomData(GetViewStateKey() + ".ViewState", _listView.ViewState);
        }

        // Change rack
        _theRack = value;

        // Each of these events maps one-to-one onto a list operation, because document state
        // indices equal row indices. The trailing new-state row always sits after them.
        if (_theRack != null)
        {
            _theRack.SubscribeStateAdded(rack_InsertState);
            _theRack.SubscribeStateRemoved(rack_DeleteState);
            _theRack.SubscribeStateMoved(rack_MoveState);
            _theRack.SubscribeStateChanged(rack_ReloadState);
            _theRack.SubscribeStateLocked(rack_UpdateActiveState);
            _theRack.SubscribeContentsChanged(rack_ReloadAll);
            _theRack.SubscribeCurrentStateChanged(rack_UpdateState);
            _theRack.GetUndoManager().AddChanging(rack_StartUpdates);
            _theRack.GetUndoManager().AddChanged(rack_EndUpdates);
        }

        // Reloads before any selection is made, so the row count already reflects the new
        // document: state count plus one, or zero when there is no document.
        _listView.ReloadData();

        if (_theRack != null)
        {
            // Select the first item
            _listView.MoveCurrentItem(0, SelectMode.Move, true);

            // Reads back the value stored under the same key when this document was last swapped
            // out. It is applied after the default move to row 0.
            _listView.ViewState = _theRack.GetCustomData<object>(GetViewStateKey() + ".ViewState");

            // Ensure selected active item is visible
            if (_theRack.GetCurrentState() != null)
            {
                // The current state's row is scrolled into view so the active state can be seen
                // right after switching documents.
                int index = _theRack.GetStates().IndexOf(_theRack.GetCurrentState());
                _listView.EnsureItemVisible(index, 0);
            }
        }

        // Refreshed after the reload, so rows that are already shown get the right setting-button
        // visibility for the new document.
        UpdateAllowReset();

        // Update
        UpdateSummary();

        // Update command state
        if (_theRack == null || _theRack.IsOrderedRack())
        {
            Tag = new IndexSelection(new int[] { 7, 17, 9, 11 });
            return;
        }
        Tag = new IndexSelection(new int[] { 7, 17, 9, 11 });
    }

    /// <summary>
    /// Virtual so a derived panel can keep its saved view state under its own key. The key gets
    /// ".ViewState" appended on save and on load.
    /// </summary>
    protected virtual string GetViewStateKey()
    {
        return "StatesListView";
    }

    protected override void OnBoundsChanged()
    {
        base.OnBoundsChanged();
    }

    /// <summary>
    /// Handles key-down events only. Key code 13 activates the single selected state. When there is
    /// no single real state selected, including when the trailing row is selected,
    /// SetSelectedState(null) opens the new-state dialog instead.
    /// </summary>
    protected override bool OnPreviewKeyEvent(View sender, Key key)
    {
        if (key.EventKind == KeyEventKind.KeyDown)
        {
            if (key.KeyCode == 13)
            {
                int index = GetCurrentSelectedItem();
                if (index >= 0)
                {
                    _theRack.ActivateState(_theRack.GetStates()[index], false, true);
                }
                else
                {
                    SetSelectedState(null);
                }
                return true;
            }

            // Select-all: selects row 0, then extends to the last state, so the trailing row is
            // never included. With 3 states this selects rows 0 to 2.
            if (key.CharCode == 'A' && Keyboard.IsKeyPressed(17) && _theRack != null && _theRack.GetStates().Count > 0)
            {
                _listView.MoveCurrentItem(0, SelectMode.Select, true);
                _listView.MoveCurrentItem(_theRack.GetStates().Count - 1, SelectMode.Extend, true);
                return true;
            }
        }

        return base.OnPreviewKeyEvent(sender, key);
    }

    /// <summary>
    /// Document index and row index are the same, so the event index can be passed straight to the
    /// list.
    /// </summary>
    private void rack_InsertState(int index, Scene state)
    {
        _listView.InsertItem(index);
    }

    private void rack_DeleteState(int index, Scene state)
    {
        _listView.DeleteItem(index);
    }

    private void rack_MoveState(int from, int to)
    {
        _listView.MoveItem(from, to);
    }

    private void rack_ReloadState(int index, Scene state)
    {
        _listView.ReloadItem(index);
    }

    /// <summary>
    /// Only rows that are currently realized are found. Rows that are not shown get the correct
    /// lock icon from SetItem when GetItemView builds them later.
    /// </summary>
    private void rack_UpdateActiveState(int index, Scene n)
    {
        var activeView = _listView.FindActiveItem<StateItemRow>(index);
        if (activeView!=null)
            activeView.SetLockedVisible(n.IsLocked());
    }

    private void rack_ReloadAll()
    {
        _listView.ReloadData();
    }

    /// <summary>
    /// allowReset is true only when a current state exists and more than one state shares its id.
    /// Example: states A and B with id 5 and C with id 7, current A: allowReset is true, and
    /// SetCurrentVisible then shows the setting button on A and B but not on C. The loop stops at
    /// the state count, so the trailing row, whose _state is null, is never touched.
    /// </summary>
    void UpdateAllowReset()
    {
        if (_theRack == null)
            return;

        bool allowReset = false;
        if (_theRack.GetCurrentState() != null && _theRack.CountStatesWithId(_theRack.GetCurrentState().GetId())>1)
            allowReset = true;

        for (int i=0; i<_theRack.GetStates().Count; i++)
        {
            var item = _listView.FindActiveItem<StateItemRow>(i);
            if (item != null)
            {
                item.SetCurrentVisible(allowReset);
            }
        }
    }

    /// <summary>
    /// First clears the bold and checked look on the row of the state passed in. Then it scrolls to
    /// the current state using the configured auto-scroll behaviour, marks its row as active and
    /// moves the list selection onto it.
    /// </summary>
    private void rack_UpdateState(Scene state)
    {
        if (state != null)
        {
            StateItemRow item = _listView.FindActiveItem<StateItemRow>(_theRack.GetStates().IndexOf(state));
            if (item != null)
            {
                item.SetSelected(false);
            }
        }

        Scene current = _theRack.GetCurrentState();
        if (current != null)
        {
            int index = _theRack.GetStates().IndexOf(current);

            AutoScrollHelper.ScrollToBehaviour(GetAutoScrollBehaviour(), _listView, index);

            StateItemRow item = _listView.FindActiveItem<StateItemRow>(index);
            if (item != null)
            {
                item.SetSelected(true);
            }

            _listView.MoveCurrentItem(index, SelectMode.Select, true);

        }

        // The current state changed, so the set of rows sharing its id may differ. The
        // setting-button visibility is recomputed.
        UpdateAllowReset();
    }


    /// <summary>
    /// Null stands for the trailing row and opens the new-state dialog. Otherwise the state is
    /// activated in the document.
    /// </summary>
    private void SetSelectedState(Scene state)
    {
        if (state == null)
        {
            ShowNewStateDialog(true, null);
        }
        else
        {
            _theRack.ActivateState(state, false, true);
        }
    }

    /// <summary>
    /// Called through the undo manager's Changing notification, so the row events raised during one
    /// undo-tracked change are collected into one list update.
    /// </summary>
    void rack_StartUpdates()
    {
        _listView.StartUpdates();
    }

    void rack_EndUpdates()
    {
        // Closes the update opened by rack_StartUpdates, then brings the selection into line with
        // the last change. Setting-button visibility is refreshed because states may have been
        // added, removed or relinked.
        _listView.EndUpdates();
        _listView.UpdateSelectionToLastUpdate();
        UpdateAllowReset();
    }

    #region IListProvider
    void IListProvider.SetList(GuiKit.Composited.ListView view)
    {
    }

    /// <summary>
    /// The extra row is the new-state row. Example: 4 states give 5 rows, and row 4 is the
    /// new-state row. With no document the count is 0, so not even that row appears.
    /// </summary>
    int IListProvider.GetItemCount()
    {
        if (_theRack != null)
            return _theRack.GetStates().Count + 1;
        else
            return 0;
    }

    bool IListProvider.IsHeaderItem(int itemIndex)
    {
        return false;
    }

    /// <summary>
    /// Reuses a retired row when the list has one. Rows below the state count show that state,
    /// marked active when it is the same object as the current state. The row at the count becomes
    /// the new-state row.
    /// </summary>
    View IListProvider.GetItemView(int itemIndex)
    {
        var item = _listView.GetReusableView<StateItemRow>();
        if (item == null)
            item = new StateItemRow();

        if (itemIndex < _theRack.GetStates().Count)
        {
            var state = _theRack.GetStates()[itemIndex];
            item.SetItem(state, object.ReferenceEquals(state, _theRack.GetCurrentState()));
        }
        else
        {
            item.SetEmpty(_theRack is SongProject);
        }

        return item;
    }

    /// <summary>
    /// Row height comes from the FixedItemHeight of 28 in the list layout set up in the
    /// constructor. This member only throws.
    /// </summary>
    double IListProvider.GetItemHeight(int index)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Clicks are handled inside StateItemRow: its select button and a double-click both call
    /// Activate.
    /// </summary>
    void IListProvider.OnItemClicked(int index, PointerKind kind)
    {
    }
    #endregion


    public ICommandTarget GetCommandTarget(string name)
    {
        return _commandDispatcher;
    }

    /// <summary>
    /// Undo is enabled only while the undo manager has an entry on top. The redo check below works
    /// the same way against the forward entries.
    /// </summary>
    [CommandState("edit.undo")]
    CommandState CanUndoCommand()
    {
        return !_theRack.GetUndoManager().HasTop() ? CommandState.Disabled : CommandState.Enabled;
    }

    [CommandState("edit.redo")]
    CommandState CanRedoCommand()
    {
        return !_theRack.GetUndoManager().HasForward() ? CommandState.Disabled : CommandState.Enabled;
    }
    [Command("edit.undo")]
    void UndoCommand()
    {
        // Undo and redo are applied to the current document through its own undo manager.
        _theRack.GetUndoManager().PopScreen(_theRack);
    }

    [Command("edit.redo")]
    void RedoCommand()
    {
        _theRack.GetUndoManager().GoForward(_theRack);
    }

    /// <summary>
    /// Returns null when there is nothing to undo. Otherwise it fills the top entry's name into the
    /// localized undo text.
    /// </summary>
    [CommandText("edit.undo")]
    string UndoTextCommand()
    {
        if (_theRack.GetUndoManager().HasTop())
        {
            return string.Format(Localizer.Localize(Strings.StateListView.CommandUndo), _theRack.GetUndoManager().GetTopName());
        }
        return null;
    }

    [CommandText("edit.redo")]
    string RedoTextCommand()
    {
        if (_theRack.GetUndoManager().HasForward())
        {
            return string.Format(Localizer.Localize(Strings.StateListView.CommandRedo), _theRack.GetUndoManager().GetForwardName());
        }
        return null;
    }


    /// <summary>
    /// One state check covers delete and the four program-number commands. They are enabled
    /// whenever at least one real state is selected.
    /// </summary>
    [CommandState("edit.decrementFine")]
    [CommandState("edit.incrementCoarse")]
    [CommandState("edit.decrementCoarse")]
    [CommandState("edit.deleteKeepConnections")]
    [CommandState("edit.incrementFine")]
    [CommandState("edit.delete")]
    CommandState CanDeleteCommand()
    {
        return CurrentSelection.Any() ? CommandState.Enabled : CommandState.Disabled;
    }


    /// <summary>
    /// Lazy and re-evaluated on every enumeration against the live state list. It drops the
    /// trailing row's index. Callers that change the document while iterating first take a copy
    /// with ToList.
    /// </summary>
    IEnumerable<Scene> CurrentSelection
    {
        get
        {
            return _listView.SelectedItems.Where(x => x < _theRack.GetStates().Count).Select(x => _theRack.GetStates()[x]);
        }
    }

    [Command("edit.delete")]
    [Command("edit.deleteKeepConnections")]
    void DeleteCommand()
    {
        var states = CurrentSelection.ToList();    // Copy because list gets changed with each delete
        if (states.Count == 0)
            return;

        DeleteStates(states);
    }

    /// <summary>
    /// All removals form one undo batch, labelled singular for one state and plural otherwise, so
    /// one undo brings them all back.
    /// </summary>
    void DeleteStates(List<Scene> states)
    {
        _theRack.GetUndoManager().BeginBatch(states.Count == 1 ? Localizer.Localize(Strings.StateListView.CommandUndoDeleteState) : Localizer.Localize(Strings.StateListView.CommandUndoDeleteStates));

        foreach (var state in states)
        {
            _theRack.RemoveState(state);
        }

        _theRack.GetUndoManager().EndBatch();
    }

    /// <summary>
    /// Returns -1 unless exactly one row is selected and that row is a real state. A lone selected
    /// trailing row also gives -1.
    /// </summary>
    int GetCurrentSelectedItem()
    {
        if (_listView.SelectedItems.Count() != 1)
            return -1;

        int item = _listView.SelectedItems.First();
        if (item >= _theRack.GetStates().Count)
            return -1;

        return item;
    }

    /// <summary>
    /// Disabled with no selection, or when the topmost selected state is already at index 0.
    /// </summary>
    [CommandState("edit.moveUp")]
    CommandState CanMoveUpCommand()
    {
        if (!GetSelectedIndices().Any())
            return CommandState.Disabled;

        int minIndex = GetSelectedIndices().Min(x => x);
        if (minIndex <= 0)
            return CommandState.Disabled;

        return CommandState.Enabled;
    }

    /// <summary>
    /// Disabled when the lowest selected state is the last state. Example: with 5 states and state
    /// 4 selected, 4 + 1 &gt;= 5 disables the command.
    /// </summary>
    [CommandState("edit.moveDown")]
    CommandState CanMoveDownCommand()
    {
        if (!GetSelectedIndices().Any())
            return CommandState.Disabled;

        int maxIndex = GetSelectedIndices().Max(x => x);
        if (maxIndex < 0 || maxIndex + 1 >= _theRack.GetStates().Count)
            return CommandState.Disabled;

        return CommandState.Enabled;
    }

    /// <summary>
    /// Keeps only indices of real states. Negative indices and the trailing row are dropped.
    /// </summary>
    public IEnumerable<int> GetSelectedIndices()
    {
        return _listView.SelectedItems.Where(x => x >= 0 && x < _theRack.GetStates().Count);
    }

    /// <summary>
    /// Reports the shared color only when every selected state has the same one. A mixed selection
    /// or an empty selection reports Auto.
    /// </summary>
    BasicColor ColorTarget.Color
    {
        get
        {
            var state = CurrentSelection.FirstOrDefault();
            if (state != null)
            {
                var color = state.GetColor();
                if (CurrentSelection.All(x => x.GetColor() == color))
                {
                    return color;
                }
            }

            return BasicColor.Auto;
        }

        // Applies the color to every selected state in one undo batch.
        set
        {
            _theRack.GetUndoManager().BeginBatch(Localizer.Localize(Strings.StateListView.CommandUndoSetStateColor));
            EnumerableExtensions2.ForEach(CurrentSelection, x => _theRack.SetStateColor(x, value));
            _theRack.GetUndoManager().EndBatch();
        }
    }

    /// <summary>
    /// Moves the state just above the selection to the position of the lowest selected index, which
    /// shifts everything between them up by one. Example: rows 2 to 4 selected gives
    /// ReorderState(1, 4), so the old row 1 ends at 4 and the selection now occupies rows 1 to 3.
    /// </summary>
    [Command("edit.moveUp")]
    void MoveUpCommand()
    {
        if (!GetSelectedIndices().Any())
            return;

        int minIndex = GetSelectedIndices().Min(x => x);
        int maxIndex = GetSelectedIndices().Max(x => x);
        if (minIndex > 0)
        {
            _theRack.ReorderState(minIndex - 1, maxIndex);
        }
    }

    /// <summary>
    /// Mirror of MoveUp: the state just below the selection is moved to the topmost selected index.
    /// Example: 6 states with rows 2 to 4 selected gives ReorderState(5, 2).
    /// </summary>
    [Command("edit.moveDown")]
    void MoveDownCommand()
    {
        if (!GetSelectedIndices().Any())
            return;

        int minIndex = GetSelectedIndices().Min(x => x);
        int maxIndex = GetSelectedIndices().Max(x => x);
        if (maxIndex>=0 && maxIndex + 1 < _theRack.GetStates().Count)
        {
            _theRack.ReorderState(maxIndex + 1, minIndex);
        }
    }

    /// <summary>
    /// Enabled only when exactly one real state is selected, the same condition
    /// GetCurrentSelectedItem applies.
    /// </summary>
    [CommandState("edit.rename")]
    CommandState CanRenameCommand()
    {
        if (GetCurrentSelectedItem() < 0)
            return CommandState.Disabled;
        else
            return CommandState.Enabled;
    }

    [Command("edit.rename")]
    void RenameCommand()
    {
        // Get the currently selected item
        int item = GetCurrentSelectedItem();
        if (item < 0)
            return;

        Scene state = _theRack.GetStates()[item];
        ApplyStateProperties(state);
    }

    /// <summary>
    /// Opens the properties dialog prefilled from the state. The Confirmed check throws when the
    /// entered name belongs to a different state, so keeping the state's own name is allowed.
    /// Cancelling changes nothing. The second check box shows IsLocked and is written back through
    /// SetStateBypassed, in the same undo batch as the name, number and reset flag.
    /// </summary>
    void ApplyStateProperties(Scene state)
    {
        SettingsDialog2 dlg = new SettingsDialog2(false);
        dlg.Confirmed = delegate
        {
            Scene existingState = _theRack.FindStateByName(dlg.GetName());
            if (existingState != null && !object.ReferenceEquals(existingState, state))
            {
                throw new InvalidOperationException(Localizer.Localize(Strings.StateListView.StateExists));
            }
        };
        dlg.SetName(state.GetName());
        dlg.SetCount(state.GetBankedProgramNumber());
        dlg.SetFirstChecked(state.IsResetOnLoad());
        dlg.SetSecondChecked(state.IsLocked());
        if (!dlg.DoModal())
            return;

        _theRack.GetUndoManager().BeginBatch(Strings.StateListView.UndoPropertiesTitle);
        _theRack.UpdateStateProperties(state, dlg.GetName(), dlg.GetCount(), dlg.IsFirstChecked());
        _theRack.SetStateBypassed(state, dlg.IsSecondChecked());
        _theRack.GetUndoManager().EndBatch();
    }

    [CommandText("edit.rename")]
    string RenameTextCommand()
    {
        return Localizer.Localize(Strings.StateListView.CommandProperties);
    }

    /// <summary>
    /// A linked clone needs exactly one selected state, which becomes the link source for the
    /// new-state dialog.
    /// </summary>
    [Command("state.newLinkedClone")]
    void NewLinkedCloneCommand()
    {
        List<Scene> states = CurrentSelection.ToList();
        if (states.Count != 1)
            return;

        ShowNewStateDialog(true, states[0]);
    }

    [CommandState("state.newLinkedClone")]
    CommandState CanNewLinkedCloneCommand()
    {
        return CurrentSelection.Count()==1 ? CommandState.Updating : CommandState.Disabled;
    }

    [CommandText("edit.incrementFine")]
    string IncrementFineTextCommand()
    {
        return Localizer.Localize(Strings.StateListView.CommandMoveIncrementFine);
    }

    [CommandText("edit.decrementFine")]
    string DecrementFineTextCommand()
    {
        return Localizer.Localize(Strings.StateListView.CommandMoveDecrementFine);
    }

    /// <summary>
    /// cmd is the command name matched against the RuntimeCommands constants. Fine steps are 1 and
    /// coarse steps are 128, and an unmatched name leaves delta at 0. Each selected state's banked
    /// number is shifted through AddClamped, all inside one undo batch.
    /// </summary>
    [Command("edit.decrementFine")]
    [Command("edit.decrementCoarse")]
    [Command("edit.incrementFine")]
    [Command("edit.incrementCoarse")]
    void ChangeProgramNumberCommand(string cmd)
    {
        int delta = 0;
        switch (cmd)
        {
            case RuntimeCommands.CmdEditIncrementFine: delta=1; break;
            case RuntimeCommands.CmdEditDecrementFine: delta=-1; break;
            case RuntimeCommands.CmdEditIncrementCoarse: delta=128; break;
            case RuntimeCommands.CmdEditDecrementCoarse: delta=-128; break;
        }

        var occurrences = CurrentSelection.ToList();
        if (occurrences.Count == 0)
            return;

        _theRack.GetUndoManager().BeginBatch(occurrences.Count == 1 ? Localizer.Localize(Strings.StateListView.UndoStateProgramNumberSingle) : Localizer.Localize(Strings.StateListView.UndoStateProgramNumberMultiple));

        foreach (var o in occurrences)
        {
            _theRack.SetStateNumber(o, ProgramNumberConverter.AddClamped(o.GetBankedProgramNumber(), delta));
        }

        _theRack.GetUndoManager().EndBatch();
    }

    [Command("edit.sortByName")]
    void SortByNameCommand()
    {
        if (_theRack == null)
            return;

        // Sorts by name ignoring case, because the third argument of string.Compare is true.
        _theRack.SortStates((a, b) => string.Compare(a.GetName(), b.GetName(), true));
    }

    [Command("edit.sortByProgramNumber")]
    void SortByProgramNumberCommand()
    {
        if (_theRack == null)
            return;

        // Sorts by banked program number, lowest first, by subtracting one state's number from the
        // other's.
        _theRack.SortStates((a, b) => a.GetBankedProgramNumber() - b.GetBankedProgramNumber());
    }

    /// <summary>
    /// The dialog is told whether more than one state is selected and is seeded with the first
    /// selected state's number. If its first choice is picked, every state in document order is
    /// renumbered instead of only the selection.
    /// </summary>
    [Command("edit.reassignProgramNumbers")]
    void ReassignProgramNumbersCommand()
    {
        var selected = CurrentSelection.ToList();
        if (selected.Count < 1)
            return;

        ModeChoiceDialog dlg = new ModeChoiceDialog(selected.Count > 1, selected[0].GetBankedProgramNumber());
        if (!dlg.DoModal())
            return;

        if (dlg.IsFirstChoiceSelected())
        {
            selected = _theRack.GetStates().ToList();
        }

        int num = dlg.GetSelectedValue();

        _theRack.GetUndoManager().BeginBatch(Localizer.Localize(Strings.StateListView.UndoReassignProgramNumbers));

        // Each next number is derived from the value just stored, plus one. Example: a start of 10
        // over three states gives 10, 11 and 12.
        foreach (var state in selected)
        {
            _theRack.SetStateNumber(state, num);
            num = ProgramNumberConverter.AddClamped(state.GetBankedProgramNumber(), 1);
        }

        _theRack.GetUndoManager().EndBatch();
    }

    /// <summary>
    /// With no pointer position, as when the menu is opened from the keyboard, the menu is placed
    /// at x 120 level with the middle of the current row, converted from list content coordinates
    /// to this panel's coordinates. With neither a position nor a current row it falls back to (5,
    /// 5).
    /// </summary>
    public override void OnContextMenu(PointerKind pointer, View sender, Vector? pos)
    {
        if (!pos.HasValue && _listView.CurrentItem!=-1)
        {
            var rcItem = _listView.ListLayout.GetItemRect(_listView.CurrentItem);
            pos = new Vector(120, _listView.ContentView.ConvertCoordsTo(this, rcItem.Center).Y);
        }

        TrackPopupMenu(ContextMenu, pos ?? new Vector(5,5), pointer);
    }

    /// <summary>
    /// Built on first use and then reused for every later context menu.
    /// </summary>
    Menu _contextMenu;
    private Menu ContextMenu
    {
        get
        {
            if (_contextMenu == null)
            {
                _contextMenu = new Menu(null)
                {
                    InitItems = new MenuBase[]
                    {
                        new MenuItem(Localizer.Localize(Strings.ContextMenu.MenuCue), RuntimeCommands.CmdTransportToggle),
                        new MenuItem(Localizer.Localize(Strings.StateListView.MenuStartCurrentState), RuntimeCommands.CmdStatePlay),
                        new CommandMenuItem(this, null, false, null),
                        new MenuSeparator(),

                        new MenuItem(Localizer.Localize(Strings.StateListView.MenuEdit), RuntimeCommands.CmdEditRename),

                        new MenuSeparator(),

                        new MenuItem(Localizer.Localize(Strings.StateListView.MenuCut), RuntimeCommands.CmdEditCut),
                        new MenuItem(Localizer.Localize(Strings.StateListView.MenuCopy), RuntimeCommands.CmdEditCopy),

                        new MenuSeparator(),

                        new MenuItem(Localizer.Localize(Strings.StateListView.MenuDelete), RuntimeCommands.CmdEditDelete),
                        new MenuItem(Localizer.Localize(Strings.StateListView.MenuIncrementProgramNumberFine), RuntimeCommands.CmdEditIncrementFine),
                        new MenuItem(Localizer.Localize(Strings.StateListView.MenuDecrementProgramNumberFine), RuntimeCommands.CmdEditDecrementFine),

                        new MenuSeparator(),
                        new MenuItem(Localizer.Localize(Strings.StateListView.MenuReassignProgramNumbers), RuntimeCommands.CmdEditReassignProgramNumbers),

                        new MenuSeparator(),
                        new MenuItem(Localizer.Localize(Strings.StateListView.MenuSortByName), RuntimeCommands.CmdEditSortByName),
                        new MenuItem(Localizer.Localize(Strings.StateListView.MenuSortByProgramNumber), RuntimeCommands.CmdEditSortByProgramNumber),
                        new MenuSeparator(),
                        new PluginsMenuItem(),
                    }
                };
            }

            return _contextMenu;
        }
    }

    /// <summary>
    /// Typed text sets the program number of the single selected state. Without exactly one real
    /// state selected it returns false so the text is not consumed. A negative parse result throws
    /// FormatException with a localized message.
    /// </summary>
    public bool AcceptTypedText(string text)
    {
        int index = GetCurrentSelectedItem();
        if (index < 0)
            return false;

        int number = ProgramNumberConverter.ParseProgramNumber(text);
        if (number < 0)
            throw new FormatException(Localizer.Localize(Strings.StateListView.InvalidProgramNumber));

        _theRack.SetStateNumber(_theRack.GetStates()[index], number);
        return true;
    }

    public override void OnFocusPresenceChanged()
    {
        base.OnFocusPresenceChanged();
    }

    /// <summary>
    /// Returns at once with no document. The lock check box starts from the shell's LockNewStates
    /// setting and is written back after OK, so the next dialog starts with the last choice. For a
    /// linked clone the name is seeded with a unique name built from the source state's name. The
    /// number is seeded with the next program number after the existing ones. Confirmed rejects any
    /// name already used by a state.
    /// </summary>
    public void ShowNewStateDialog(bool loop, Scene linkState)
    {
        if (_theRack == null)
            return;

        SettingsDialog2 dlg = new SettingsDialog2(true);

        dlg.SetSecondChecked(AppHost.Shell.LockNewStates);
        if (linkState != null)
        {
            dlg.SetName(UniqueNameGenerator.NextUniqueName(linkState.GetName(), name => _theRack.FindStateByName(name) == null));
        }

        dlg.SetCount(ProgramNumberConverter.GetNextProgramNumber(_theRack.GetStates().Select(x=>x.GetBankedProgramNumber())));

        dlg.Confirmed = delegate
        {
            if (_theRack.FindStateByName(dlg.GetName()) != null)
            {
                throw new InvalidOperationException(Localizer.Localize(Strings.StateListView.StateExists));
            }
        };

        if (!dlg.DoModal())
            return;

        AppHost.Shell.LockNewStates = dlg.IsSecondChecked();

        _theRack.AddState(dlg.GetName(), dlg.GetCount(), linkState, dlg.IsFirstChecked(), dlg.IsSecondChecked());
    }

    /// <summary>
    /// With no current state this falls back to the new-state dialog. Otherwise it calls Remove on
    /// the current state.
    /// </summary>
    [Command("state.update")]
    void UpdateOrCreateStateCommand()
    {
        if (_theRack == null)
            return;

        if (_theRack.GetCurrentState() == null)
        {
            NewStateCommand();
            return;
        }

        _theRack.GetCurrentState().Remove();
    }

    [Command("state.new")]
    void NewStateCommand()
    {
        ShowNewStateDialog(false, null);
    }

    /// <summary>
    /// All returns true on an empty sequence, so an empty selection counts as locked.
    /// </summary>
    bool IsCurrentSelectionLocked()
    {
        return CurrentSelection.All(x => x.IsLocked());
    }

    /// <summary>
    /// An empty list does nothing and opens no undo batch. Otherwise the undo text combines a lock
    /// or unlock verb with a singular or plural noun, and every state's flag is set inside one
    /// batch.
    /// </summary>
    void LockSelectedStates(List<Scene> states, bool newState)
    {
        if (states.Count == 0)
            return;

        string txt = string.Format(Strings.StateListView.StatesLockUndo, newState ? Localizer.Localize(Strings.StateListView.VerbLock) : Localizer.Localize(Strings.StateListView.VerbUnlock), states.Count == 1 ? Localizer.Localize(Strings.StateListView.NounState) : Localizer.Localize(Strings.StateListView.NounStates));
        _theRack.GetUndoManager().BeginBatch(txt);

        foreach (var state in states)
        {
            _theRack.SetStateBypassed(state, newState);
        }
        _theRack.GetUndoManager().EndBatch();
    }

    /// <summary>
    /// If every selected state is locked, all are unlocked. Otherwise only the unlocked ones are
    /// locked. Example: two locked and one unlocked gives newValue true and changes just one state,
    /// so the undo text uses the singular noun. With an empty selection newValue is false, the list
    /// is empty and nothing happens.
    /// </summary>
    [Command("edit.locked")]
    void ToggleLockedCommand()
    {
        bool newValue = !IsCurrentSelectionLocked();
        var occurrences = CurrentSelection.Where(x => x.IsLocked() != newValue).ToList();
        LockSelectedStates(occurrences, newValue);
    }

    /// <summary>
    /// Checked when every selected state is locked, which includes an empty selection.
    /// </summary>
    [CommandState("edit.locked")]
    CommandState CanToggleLockedCommand()
    {
        return IsCurrentSelectionLocked() ? CommandState.Checked : CommandState.Updating;
    }

    RackDocument IDocumentHost.GetDocument()
    {
        return _theRack;
    }

    /// <summary>
    /// Returns one of two tab identifiers depending on IsAdaRack, or null with no document.
    /// </summary>
    string ITitled.GetTitle()
    {
        if (_theRack == null)
            return null;

        if (_theRack.IsAdaRack())
            return ConfigTab.TabId;
        else
            return ProjectPanel.tabKey;
    }

    [Command("state.lockAll")]
    void LockAllCommand()
    {
        LockSelectedStates(_theRack.GetStates().ToList(), true);
    }


    [Command("state.unlockAll")]
    void UnlockAllCommand()
    {
        LockSelectedStates(_theRack.GetStates().ToList(), false);
    }


    /// <summary>
    /// The new lock value for all states is the opposite of the current state's lock. When there is
    /// no current state, the first state's lock is used instead.
    /// </summary>
    [Command("state.toggleLockAll")]
    void ToggleLockAllCommand()
    {
        if (_theRack.GetStates().Count > 0)
        {
            LockSelectedStates(_theRack.GetStates().ToList(), !(_theRack.GetCurrentState() != null ? _theRack.GetCurrentState().IsLocked() : _theRack.GetStates()[0].IsLocked()));
        }
    }

    /// <summary>
    /// The three all-state lock commands are disabled only when there is no document or it has no
    /// states.
    /// </summary>
    [CommandState("state.unlockAll")]
    [CommandState("state.toggleLockAll")]
    [CommandState("state.lockAll")]
    CommandState CanLockAllCommand()
    {
        if (_theRack == null || _theRack.GetStates().Count==0)
            return CommandState.Disabled;

        return CommandState.Updating;
    }

    /// <summary>
    /// These commands act on the current state, so they are disabled when the document has none.
    /// </summary>
    [CommandState("state.delete")]
    [CommandState("state.update")]
    [CommandState("state.edit")]
    CommandState CanUpdateCommand()
    {
        if (_theRack==null || _theRack.GetCurrentState() == null)
            return CommandState.Disabled;

        return CommandState.Updating;
    }

    [Command("state.edit")]
    void StatePropertiesCommand()
    {
        if (_theRack == null || _theRack.GetCurrentState() == null)
            return;

        ApplyStateProperties(_theRack.GetCurrentState());
    }


    [CommandText("state.edit")]
    string StatePropertiesTextCommand()
    {
        if (_theRack == null || _theRack.GetCurrentState() == null)
            return null;

        return string.Format(Localizer.Localize(Strings.StateListView.CommandPropertiesNamed), _theRack.GetCurrentState().GetName());
    }

    [CommandText("state.update")]
    string UpdateStateTextCommand()
    {
        if (_theRack == null || _theRack.GetCurrentState() == null)
            return null;

        return string.Format(Localizer.Localize(Strings.StateListView.CommandUpdateNamed), _theRack.GetCurrentState().GetName());
    }

    [CommandText("state.delete")]
    string DeleteStateTextCommand()
    {
        if (_theRack == null || _theRack.GetCurrentState() == null)
            return null;

        return string.Format(Localizer.Localize(Strings.StateListView.CommandDeleteNamed), _theRack.GetCurrentState().GetName());
    }

    [CommandText("state.locked")]
    string ToggleLockedStateTextCommand()
    {
        if (_theRack == null || _theRack.GetCurrentState() == null)
            return null;

        return string.Format(Localizer.Localize(Strings.StateListView.CommandLockNamed), _theRack.GetCurrentState().GetName());
    }

    [Command("state.update")]
    void UpdateStateCommand()
    {
        if (_theRack==null || _theRack.GetCurrentState()==null)
            return;

        _theRack.GetCurrentState().Remove();
    }


    [Command("state.delete")]
    void DeleteStateCommand()
    {
        if (_theRack == null || _theRack.GetCurrentState() == null)
            return;

        DeleteStates(new List<Scene>() { _theRack.GetCurrentState() });
    }

    [Command("state.locked")]
    void ToggleLockedStateCommand()
    {
        if (_theRack == null || _theRack.GetCurrentState() == null)
            return;

        _theRack.SetStateBypassed(_theRack.GetCurrentState(), !_theRack.GetCurrentState().IsLocked());
    }

    [CommandState("state.locked")]
    CommandState CanToggleLockedStateCommand()
    {
        if (_theRack == null || _theRack.GetCurrentState() == null)
            return CommandState.Disabled;

        return _theRack.GetCurrentState().IsLocked() ? CommandState.Checked : CommandState.Updating;
    }

    [Command("state.reset")]
    void ResetStateCommand()
    {
        if (_theRack != null)
        {
            // Asks the document to refresh its current state. Nothing happens when there is no
            // document.
            _theRack.RefreshCurrentState();
        }
    }

    [Command("state.allRacksSetReset")]
    [Command("state.allRacksClearReset")]
    void AllResetCommand(string cmd)
    {
        // Only the set command turns the flag on. Every other name routed here turns it off.
        bool set = cmd == RuntimeCommands.CmdRackAllSetResetFlag;
        _theRack.SetAllRoutesEnabled(set);
    }

    /// <summary>
    /// A drag is allowed when at least one dragged row is a real state. Trailing-row indices alone
    /// cannot be moved.
    /// </summary>
    bool IListProviderWithMoveSupport.CanMove(IEnumerable<int> items)
    {
        if (_theRack == null)
            return false;

        return items.Any(x => x < _theRack.GetStates().Count);
    }

    bool IListProviderWithMoveSupport.CanMove(IEnumerable<int> items, ref int target)
    {
        if (_theRack == null)
            return false;

        // Clamps the drop target to the state count, so dropping on or past the trailing row lands
        // after the last state. Example: with 5 states a target of 5 or 6 becomes 5.
        if (target >= _theRack.GetStates().Count)
            target = _theRack.GetStates().Count;

        return true;
    }

    void IListProviderWithMoveSupport.Move(IEnumerable<int> items, int target)
    {
        // The dragged states are resolved to scene objects before any reorder, because each
        // ReorderState shifts indices. Their current index is looked up again on every pass.
        var moving = items.Where(x => x < _theRack.GetStates().Count).Select(x => _theRack.GetStates()[x]).ToList();
        // A single move is one undo step on its own. Only multi-item moves are grouped into a
        // batch.
        if (moving.Count > 1)
        {
            _theRack.GetUndoManager().BeginBatch(Strings.StateListView.CommandUndoMove);
        }
        // Example: [A,B,C,D,E], moving B and D to target 0. B: from 1, to 0, giving [B,A,C,D,E],
        // and target becomes 1. D: from 3, to 1, giving [B,D,A,C,E]. Moving A and B down to target
        // 4: A goes 0 to 3, giving [B,C,D,A,E], then B goes 0 to 3, giving [C,D,A,B,E]. The
        // original order is kept both ways.
        foreach (var i in moving)
        {
            int from = _theRack.GetStates().IndexOf(i);
            int to = target;
            if (to > from)
                to--;       // Move target gets bumped up one if moving list item downwards
            _theRack.ReorderState(from, to);

            // If moving item up, need to increment target so insert preserves item order
            if (from >= to)
                target++;
        }
        if (moving.Count > 1)
        {
            _theRack.GetUndoManager().EndBatch();
        }
    }


    /// <summary>
    /// Song parts and rack states keep separate auto-scroll settings on the shell. The document's
    /// type picks which one applies.
    /// </summary>
    public AutoScrollBehaviour GetAutoScrollBehaviour()
    {
        return _theRack is SongProject ? AppHost.Shell.AutoScrollSongParts : AppHost.Shell.AutoScrollRackStates;
    }

    /// <summary>
    /// Stores the setting for the current document's kind, then scrolls right away so the change is
    /// visible without waiting for the next state change.
    /// </summary>
    public void SetAutoScrollBehaviour(AutoScrollBehaviour value)
    {
        if (_theRack is SongProject)
        {
            AppHost.Shell.AutoScrollSongParts = value;
        }
        else
        {
            AppHost.Shell.AutoScrollRackStates = value;
        }

        // Update now
        if (_theRack != null && _theRack.GetCurrentState() != null)
        {
            int index = _theRack.GetStates().IndexOf(_theRack.GetCurrentState());
            AutoScrollHelper.ScrollToBehaviour(GetAutoScrollBehaviour(), _listView, index);
        }
    }

    private GuiKit.Composited.ListView _listView;
    /// <summary>
    /// May be null. Methods without a null check, such as the undo and redo commands and Move, need
    /// a document to be set.
    /// </summary>
    private RackDocument _theRack;
    private CommandDispatcher _commandDispatcher;
    protected Button MenuButton;
    private Label _labelBoundObject;



    /// <summary>
    /// List row for one state, or for the trailing new-state row when _state is null. Rows are
    /// recycled by the list, so every SetItem or SetEmpty call resets all visible parts.
    /// </summary>
    private sealed class StateItemRow : ListViewRow
    {
        /// <summary>
        /// Static, so one set of selector drawables is shared by every row. The last option carries
        /// no state flags.
        /// </summary>
        static SelectDrawable _imgSimpleItemSetting = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
            {
                new StyleSelector<IDrawable>.Option(ControlState.Checked | ControlState.Selected | ControlState.Focused, new ImageDrawable("Resources/Images/Common/SimpleListItemSettingActive.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked | ControlState.Selected | ControlState.Hot, new ImageDrawable("Resources/Images/Common/SimpleListItemSettingActive.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Focused, new ImageDrawable("Resources/Images/Common/SimpleListItemSettingUnfocused.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Selected | ControlState.Hot, new ImageDrawable("Resources/Images/Common/SimpleListItemSettingUnfocused.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked, new ImageDrawable("Resources/Images/Common/SimpleListItemSettingUnselected.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(new ImageDrawable("Resources/Images/Common/SimpleListItemSetting.png", Gravity.Middle | Gravity.Right))
            });


        /// <summary>
        /// The new-state row's text uses ErrorColor normally and switches to BackdropColor while
        /// the row is selected and focused or hot. _colorNameActive does the same with
        /// SuccessColor.
        /// </summary>
        static SelectColor _colorNewState = new SelectColor(new StyleSelector<Color>.Option[]
            {
                new StyleSelector<Color>.Option(ControlState.Selected | ControlState.Focused, GuiTheme.BackdropColor),
                new StyleSelector<Color>.Option(ControlState.Selected | ControlState.Hot, GuiTheme.BackdropColor),
                new StyleSelector<Color>.Option(GuiTheme.ErrorColor)
            });

        static SelectColor _colorNameActive = new SelectColor(new StyleSelector<Color>.Option[]
            {
                new StyleSelector<Color>.Option(ControlState.Selected | ControlState.Focused, GuiTheme.BackdropColor),
                new StyleSelector<Color>.Option(ControlState.Selected | ControlState.Hot, GuiTheme.BackdropColor),
                new StyleSelector<Color>.Option(GuiTheme.SuccessColor)
            });

        static SelectDrawable _imgDirtyStateLocked = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
            {
                new StyleSelector<IDrawable>.Option(ControlState.Checked | ControlState.Focused, new ImageDrawable("Resources/Images/Common/DirtyStateLockedActive.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked | ControlState.Hot, new ImageDrawable("Resources/Images/Common/DirtyStateLockedActive.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked, new ImageDrawable("Resources/Images/Common/DirtyStateLocked.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked, new ImageDrawable("Resources/Images/Common/DirtyStateLocked.png", Gravity.Middle | Gravity.Right))
            });

        static SelectDrawable _imgStateLocked = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
            {
                new StyleSelector<IDrawable>.Option(ControlState.Checked | ControlState.Focused, new ImageDrawable("Resources/Images/Common/StateLockedActive.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked | ControlState.Hot, new ImageDrawable("Resources/Images/Common/StateLockedActive.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked, new ImageDrawable("Resources/Images/Common/StateLocked.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked, new ImageDrawable("Resources/Images/Common/StateLocked.png", Gravity.Middle | Gravity.Right))
            });

        static SelectDrawable _imgStateReset = new SelectDrawable(new StyleSelector<IDrawable>.Option[]
            {
                new StyleSelector<IDrawable>.Option(ControlState.Checked | ControlState.Focused, new ImageDrawable("Resources/Images/Common/StateResetActive.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked | ControlState.Hot, new ImageDrawable("Resources/Images/Common/StateResetActive.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked, new ImageDrawable("Resources/Images/Common/StateReset.png", Gravity.Middle | Gravity.Right)),
                new StyleSelector<IDrawable>.Option(ControlState.Checked, new ImageDrawable("Resources/Images/Common/StateReset.png", Gravity.Middle | Gravity.Right))
            });



        /// <summary>
        /// Calls the enclosing panel's SetSelectedState. For the trailing row _state is null, so
        /// this opens the new-state dialog.
        /// </summary>
        public void Activate()
        {
            var list = SuperviewOfType<StateListPanel>();
            list.SetSelectedState(_state);
        }

        protected override void OnViewRetired()
        {
            // Drops the scene reference while the row waits for reuse. SetItem or SetEmpty sets it
            // again before the row is shown.
            _state = null;
            base.OnViewRetired();
        }

        public void SetItem(Scene state, bool active)
        {
            // The number and a dot are prefixed only when the formatted number is not blank. If
            // FormatProgramNumber returns "12", a state named Verse shows "12. Verse". A blank
            // result shows just "Verse".
            string number = ProgramNumberConverter.FormatProgramNumber(state.GetBankedProgramNumber());
            if (!string.IsNullOrWhiteSpace(number))
            {
                number = string.Format("{0}. ", number);
            }

            _state = state;
            _label.Text = string.Format("{0}{1}", number, state.GetName());
            _label.TextColor = _colorNameActive;
            // The setting button starts hidden here. UpdateAllowReset turns it on afterwards for
            // rows that share the current state's id.
            _buttonSetting.Visibility = Visibility.Gone;
            _buttonLocked.Visibility = state.IsLocked() ? Visibility.Visible : Visibility.Gone;
            _buttonReset.Visibility = state.IsResetOnLoad() ? Visibility.Visible : Visibility.Gone;

            SetSelected(active);
        }


        /// <summary>
        /// Needs a non-null _state. UpdateAllowReset only calls it for real state rows, never for
        /// the trailing row.
        /// </summary>
        public void SetCurrentVisible(bool allowReset)
        {
            _buttonSetting.Visibility = allowReset && _state.GetOwner().GetCurrentState() != null && _state.GetOwner().GetCurrentState().GetId() == _state.GetId() ? Visibility.Visible : Visibility.Gone;
        }

        public void SetLockedVisible(bool locked)
        {
            _buttonLocked.Visibility = locked ? Visibility.Visible : Visibility.Gone;
        }

        public void SetLinkVisible(bool reset)
        {
            _buttonReset.Visibility = reset ? Visibility.Visible : Visibility.Gone;
        }

        /// <summary>
        /// _state is cleared before SetSelected, so the row gets the plain ButtonFaceColor
        /// background instead of a leftover state color.
        /// </summary>
        public void SetEmpty(bool unsaved)
        {
            _state = null;
            _label.Text = Localizer.Localize(Strings.StateListView.NewRackState);
            SetSelected(false);
            _label.TextColor = _colorNewState;

            _buttonLocked.Gone = true;
            _buttonSetting.Gone = true;
            _buttonReset.Gone = true;
        }

        /// <summary>
        /// Wraps a row's base drawable in a selector that swaps in SelectedRowGradient for some
        /// control states.
        /// </summary>
        IDrawable CompoundDrawable(IDrawable sourcePatch)
        {
            return new SelectDrawable(sourcePatch, null, GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient);
        }

        public bool IsChecked()
        {
            return _buttonSelected.StateChecked;
        }

        /// <summary>
        /// Background priority: a color the user chose for the state wins, then the highlight color
        /// for the active state, then the plain face color. The active state is also shown in bold,
        /// with the select button checked.
        /// </summary>
        public void SetSelected(bool active)
        {
            _label.Font = active ? GuiTheme.BoldFont : GuiTheme.DefaultFont;
            _buttonSelected.StateChecked = active;

            if (_state != null && _state.GetColor() != BasicColor.Auto)
            {
                // Use the user set color
                Background = CompoundDrawable(GuiTheme.ControlStateColors[(int)_state.GetColor()]);
            }
            else if (active)
            {
                Background = CompoundDrawable(GuiTheme.HighlightColor);
            }
            else
            {
                Background = CompoundDrawable(GuiTheme.ButtonFaceColor);
            }
        }

        protected override bool OnPreviewPointerEvent(View sender, PointerEvent ev, int numButtons, Vector pos)
        {
            // A double-click activates the row's state, or opens the new-state dialog on the
            // trailing row, and is consumed.
            if (ev == PointerEvent.DoubleClick)
            {
                Activate();
                return true;
            }

            return base.OnPreviewPointerEvent(sender, ev, numButtons, pos);
        }

        Scene _state;
        Button _buttonSelected;
        Label _label;
        Button _buttonSetting;
        Button _buttonLocked;
        Button _buttonReset;

        /// <summary>
        /// Horizontal layout: the select button on the left, the name label filling the middle,
        /// then the reset, setting and locked indicators. All three indicators stay hidden until
        /// SetItem or the panel shows them.
        /// </summary>
        public StateItemRow()
        {
            Background = GuiTheme.ButtonFaceColor;

            InitSubViews = new View[]
            {
                new LinearLayout(Orientation.Horizontal)
                {
                    Gravity = Gravity.Middle | Gravity.Left,
                    InitSubViews = new View[]
                    {
                        (_buttonSelected = new Button(string.Empty)
                        {
                            Width = 24,
                            Height = -1,
                            Image = _imgSimpleItemSetting,
                            TakesFocus = false,
                            Click = Activate
                        } ),
                        (_label = new Label()
                        {
                            Text = string.Empty,
                            Font = GuiTheme.BoldFont,
                            Width = -1,
                            Height = -2,
                            Multiline = false
                        }),
                        (_buttonReset = new Button(string.Empty)
                        {
                            Width = 20,
                            Height = -1,
                            Image = _imgStateReset,
                            TakesFocus = false,
                            StateChecked = true,
                            Visibility = Visibility.Gone,
                            TooltipInfo = new TooltipInfo(Localizer.Localize("Indicates state will be reset when repeatedly transitioned to"), Localizer.Localize("See the help file for more information about using Reset when Triggered"))
                        }),
                        (_buttonSetting = new Button(string.Empty)
                        {
                            Width = 20,
                            Height = -1,
                            Image = _imgDirtyStateLocked,
                            TakesFocus = false,
                            StateChecked = true,
                            Visibility = Visibility.Gone,
                            TooltipInfo = new TooltipInfo(Localizer.Localize("Click to edit state properties"), Localizer.Localize("Use the state menu to edit state properties"))
                        }),
                        (_buttonLocked = new Button(string.Empty)
                        {
                            Width = 20,
                            Height = -1,
                            Image = _imgStateLocked,
                            TakesFocus = false,
                            StateChecked = true,
                            Visibility = Visibility.Gone,
                            TooltipInfo = new TooltipInfo(Localizer.Localize("Indicates state is locked against the attempted update"), Localizer.Localize("While a state is locked changes to the set list won't be applied to the state"))
                        }),
                    }
                }
            };
        }
    }
}

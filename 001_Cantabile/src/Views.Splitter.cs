/*
 * Vertical splitter holding a main rack editor and a zoom pane editor, which stays hidden until a
 * rack is navigated into. NavigateTo keeps a back stack of documents shown earlier in the zoom
 * pane. NavigateBack pops that stack, and once it is empty it closes the zoom pane. The zoomed
 * flag makes the zoom pane fill the splitter and hides the main pane, while _savedHeight keeps the
 * height to restore later. Focus changes pick _actualTarget, which drives command routing and the
 * inspector panel. Rack swaps from the host replace matching documents in the pane and in the
 * stack.
 */
using GuiKit;
using GuiKit.Composited;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class RackSplitView : GuiKit.Composited.Splitter, IProvideCommandTarget
{
    #region Construction
    public RackSplitView()
        : base(Orientation.Vertical)
    {
        _stack = new List<RackDocument>();

        AutomationGroup = true;
        AutomationId = "<SplitterMain>";

        Background = GuiTheme.FocusBorderColor;
        CanHideResizableView = false;

        InitSubViews = new View[]
        {
            _mainView=new RackEditorView
            {
                Height = -1,
                AutomationId="<ParametersViewMain>",
            },

            _zoomMainView=new RackEditorView
            {
                Height = 200,
                MinHeight=100,
                Gone=true,
                AutomationId="<ParametersViewZoom>",
            },
        };

        _commandDispatcher = new CommandDispatcher(this);
        // Until a child gets focus, the main pane counts as the active target.
        _actualTarget = _mainView;

        // Watch for racks being swapped or created
        HostController.GetInstance().AddGlobalRackSwappedHandler(OnDocumentChanged);
        // Plain assignment, so this replaces any handler set there before.
        Rack.RackCreated = OnRackCreated;
    }
    #endregion

    #region Document changes

    public void OnDocumentChanged(Rack oldRack, Rack newRack)
    {
        // A null new rack means the old one went away. If the zoom pane or the stack referred to
        // it, the whole history is dropped and the zoom pane is closed, not just that one entry.
        if (newRack==null)
        {
            if (_zoomMainView.GetCurrentDocument()==oldRack || _stack.Contains(oldRack))
            {
                _stack.Clear();
                _zoomMainView.SetDocument(null);
                SetZoomPaneShown(false);
            }
            return;
        }

        if (_zoomMainView.GetCurrentDocument()==oldRack)
        {
            _zoomMainView.SetDocument(newRack);
            UpdateStatusIfVisible();
        }

        // Only the first matching stack entry is replaced.
        for (int i = 0; i < _stack.Count; i++)
        {
            if (_stack[i]==oldRack)
            {
                _stack[i] = newRack;
                return;
            }
        }
    }

    void OnRackCreated(Rack rack)
    {
        ShowInZoomPane(rack);
    }
    #endregion

    #region Panes

    /// <summary>
    /// Gone is the inverse of shown, so Gone != show means the pane is already in the requested
    /// state.
    /// </summary>
    public void SetZoomPaneShown(bool show)
    {
        if (_zoomMainView.Gone != show)
            return;

        _zoomMainView.Gone = !show;

        if (show)
        {
            // While zoomed, the main pane hides and the zoom pane fills the space. Otherwise the
            // zoom pane is raised to at least its MinHeight (100).
            _mainView.Gone = _zoomViewVisible;
            if (_zoomViewVisible)
            {
                _zoomMainView.Height = -1;
                return;
            }

            if (_zoomMainView.Height < _zoomMainView.MinHeight)
                _zoomMainView.Height = _zoomMainView.MinHeight;
        }
        else
        {
            // When zoomed, the fill height is swapped back for the saved one before the pane is
            // hidden.
            _mainView.Gone = false;
            if (_zoomViewVisible)
                _zoomMainView.Height = _savedHeight;
        }
    }

    /// <summary>
    /// While the zoom pane fills the splitter, callers read and write the remembered height, so a
    /// stored layout height survives zooming.
    /// </summary>
    public double GetPaneHeight()
    {
        if (_zoomViewVisible && !_zoomMainView.Gone)
            return _savedHeight;

        return _zoomMainView.Height;
    }

    public void SetPaneHeight(double value)
    {
        if (_zoomViewVisible && !_zoomMainView.Gone)
        {
            // Remember height for when user displays this again
            _savedHeight = value;
            return;
        }

        _zoomMainView.Height = value;
    }

    public bool IsZoomed()
    {
        return _zoomViewVisible;
    }

    public void SetZoomed(bool bShow)
    {
        if (_zoomViewVisible==bShow)
            return;

        _zoomViewVisible = bShow;
        _zoomMainView.UpdateSidebarIcon(_zoomViewVisible);

        // Remember height for when the zoom pane is restored
        if (_zoomViewVisible)
        {
            // Captured before the height is replaced by the fill value below.
            _savedHeight = _zoomMainView.Height;
        }

        // Changing the zoom has no effect if the zoom view is currently hidden
        if (_zoomMainView.Gone)
            return;

        if (_zoomViewVisible)
        {
            _zoomMainView.Height = -1;
            _mainView.Gone=true;
            return;
        }

        _zoomMainView.Height = _savedHeight;
        _mainView.Gone = false;
    }

    /// <summary>
    /// Resets the history and detaches the zoom pane, then focuses the main pane unless focus sits
    /// inside a ProgramListView. After that it opens the first primary-view rack host with a loaded
    /// rack in the zoom pane. It skips this only in compact layout when the main pane is on panel
    /// 0.
    /// </summary>
    public void SetContent(SongProject project)
    {
        // Clear the nav stack
        _stack.Clear();

        _mainView.AttachDocument(project);
        _zoomMainView.AttachDocument(null);
        SetZoomPaneShown(false);

        if (LastFocusedView == null || LastFocusedView.SuperviewOfType<ProgramListView>() == null)
            ((View)_mainView).TakeFocus();

        UpdateStatusIfVisible();

        if (project != null)
        {
            var host = project.GetObjects().OfType<RackHost2>().FirstOrDefault(x => x.GetPrimaryView() && x.GetLoadedRack() != null);
            if (host != null)
            {
                if (!AppHost.Shell.IsCompactLayout() || _mainView.GetPanelIndex() != 0)
                    NavigateTo(host.GetLoadedRack());
            }
        }
    }
    #endregion

    #region IProvideCommandTarget
    /// <summary>
    /// Commands this splitter handles itself, meaning their state is non-zero, win over the active
    /// pane.
    /// </summary>
    public ICommandTarget GetCommandTarget(string commandId)
    {
        // Handle route directly
        if (_commandDispatcher.GetCommandState(commandId) != 0)
            return _commandDispatcher;

        // Route to active view
        return GetActivePane().GetCommandTarget(commandId);
    }
    #endregion

    #region Navigation

    public RackEditorView GetMainPane()
    {
        return _mainView;
    }

    public RackEditorView GetZoomPane()
    {
        return _zoomMainView;
    }

    public ShowNoteListView GetMainPaneContent()
    {
        return GetMainPane().GetNotesPanel();
    }

    /// <summary>
    /// Called when the user hits left arrow (or similar)
    /// </summary>
    /// <returns>True if the action was processed, false if not and needs to be handled elsewhere</returns>
    public bool NavigateBack()
    {
        // Any stacked up navigations?
        if (_stack.Count > 0)
        {
            // Pop one
            _zoomMainView.SetDocument(_stack[_stack.Count - 1]);
            // The top of the stack is the document shown before the current one.
            _stack.RemoveAt(_stack.Count - 1);
            UpdateStatusIfVisible();
            return true;
        }

        // Zoom view?
        if (_zoomMainView.GetCurrentDocument() != null)
        {
            // Empty stack but a document still zoomed: close the pane and go back to the main
            // view. The method returns false only when neither case applies.
            _zoomMainView.SetDocument(null);
            SetZoomPaneShown(false);

            // Switch back to main view
            ((View)_mainView).TakeFocus();
            UpdateStatusIfVisible();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike NavigateTo, this throws away the back history.
    /// </summary>
    public void ShowInZoomPane(Rack rack)
    {
        // Clear the nav stack
        _stack.Clear();

        // Navigate and show zoom view
        _zoomMainView.SetDocument(rack);
        SetZoomPaneShown(true);

        // Switch to zoom rack main view
        ((View)_zoomMainView).TakeFocus();
        UpdateStatusIfVisible();
    }

    // Navigates the zoom pane to a document
    public void NavigateTo(RackDocument document)
    {
        // Already shown: focus the pane and leave the stack alone.
        if (_zoomMainView.GetCurrentDocument() == document)
        {
            ((View)_zoomMainView).TakeFocus();
            return;
        }

        // Already in the stack?
        if (_stack.Contains(document))
        {
            // Yes - Pop off the stack back to the desired view point
            while (_stack.Contains(document))
            {
                // Pops from the top until the document is gone, so the document and everything
                // above it are removed. Example: stack [A,B,C], navigating to B removes C and then
                // B, leaving [A] with B shown.
                _stack.RemoveAt(_stack.Count - 1);
            }
        }
        else
        {
            // No - push current view onto the stack so we can go back
            if (_zoomMainView.GetCurrentDocument() != null)
                _stack.Add(_zoomMainView.GetCurrentDocument());
        }

        // Browse to the item
        _zoomMainView.SetDocument(document);
        SetZoomPaneShown(true);

        // Switch to zoom rack main view
        ((View)_zoomMainView).TakeFocus();

        UpdateStatusIfVisible();
    }
    #endregion

    #region UI Commands
    RackEditorView _mainView;
    RackEditorView _zoomMainView;

    /// <summary>
    /// Does nothing while the zoom pane is hidden.
    /// </summary>
    [CommandAttribute("view.toggleZoomRack")]
    void OnViewZoomRack()
    {
        // Can't zoom main rack
        if (_zoomMainView.Gone)
            return;

        // Toggle
        SetZoomed(!IsZoomed());
    }

    /// <summary>
    /// Focuses the main pane if it holds no focus, otherwise the zoom pane.
    /// </summary>
    [CommandAttribute("view.toggleActivePane")]
    void OnTabBetweenPanels()
    {
        // Can't switch if only one
        if (_zoomMainView.Gone || _mainView.Gone)
            return;

        // Active get the focus
        if (_mainView.FocusPresence == Presence.None)
        {
            _mainView.TakeFocus();
            return;
        }
        else
        {
            _zoomMainView.TakeFocus();
        }
    }

    void UpdateStatusIfVisible()
    {
        // The inspector gets the document of the last focused pane, and only when that feature is
        // present.
        if (AppInfo.HasEdition(FeatureFlag.InspectorPanel))
        {
            SuperviewOfType<WorkspaceLayout>().GetInspectorPanel().GetProgramPanel().SetDocument(_actualTarget.GetCurrentDocument());
        }
    }

    /// <summary>
    /// Zoom pane hidden gives the main pane. Zoomed gives the zoom pane. Otherwise the zoom pane
    /// wins if it holds focus or was the last focused pane.
    /// </summary>
    public RackEditorView GetActivePane()
    {
        if (_zoomMainView.Gone)
            return _mainView;

        if (_zoomViewVisible)
            return _zoomMainView;

        if (_zoomMainView.FocusPresence != Presence.None || _actualTarget == _zoomMainView)
            return _zoomMainView;

        return _mainView;
    }
    #endregion

    // View navigation
    List<RackDocument> _stack;
    CommandDispatcher _commandDispatcher;

    // Main/Zoom Rack
    bool _zoomViewVisible;
    /// <summary>
    /// Zoom pane height kept while the pane fills the splitter, restored on unzoom or hide.
    /// </summary>
    double _savedHeight;

    RackEditorView _actualTarget;

    /// <summary>
    /// The inspector is refreshed only when focus moves into the other pane.
    /// </summary>
    public override void OnChildFocus(View c)
    {
        base.OnChildFocus(c);
        if (_zoomMainView.IsSuperviewOf(c))
        {
            if (_actualTarget!=_zoomMainView)
            {
                _actualTarget=_zoomMainView;
                UpdateStatusIfVisible();
            }
        }
        else if (_mainView.IsSuperviewOf(c))
        {
            if (_actualTarget != _mainView)
            {
                _actualTarget = _mainView;
                UpdateStatusIfVisible();
            }
        }
    }

    /// <summary>
    /// Sends focus back to the last active pane if that pane is visible.
    /// </summary>
    public override bool TakeFocus()
    {
        if (_actualTarget != null && !_actualTarget.Gone)
        {
            _actualTarget.TakeFocus();
            return true;
        }

        return base.TakeFocus();
    }
}

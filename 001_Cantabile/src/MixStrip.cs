/*
 * Provides several UI and settings parts: a list row that mirrors one PlaylistItem in its buttons
 * and labels, a small styled button, an on-screen keyboard state object that stores two octave
 * numbers through an ObjectStateStore, an options page that edits folder and file paths held by
 * HostController, and a user-defined external command with menu helpers. TrackPanel must get
 * BindModel before it is shown or retired, because UpdateDisplay, the click handlers and
 * OnViewRetired all dereference m_Strip. PathsOptionsPage reads and writes only text fields that
 * CreateLayout creates, so CreateLayout must run before ApplyChanges or any browse handler.
 * ExternalCommand resolves macros in its command line and directory, may ask for confirmation, and
 * then starts the process. AddMenuItems rebuilds the ExternalCommand entries in a menu each time
 * it is called.
 */
using GuiKit.Composited;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// A list row bound to one PlaylistItem. It returns that item as its binding object, and it routes
/// every command request to a dispatcher that wraps this row, which carries the edit.rename
/// handler.
/// </summary>
public sealed class TrackPanel : NavigableListRow, GuiKit.IProvideCommandTarget, IBindingHost
{
    private ImageToggleButton m_btnActivator;

    private MenuButton m_labelTitle;

    private MenuButton m_labelSubTitle;

    private PlaylistItem m_Strip;

    private AnimatedIconView m_switchPanel;

    private ImageToggleButton m_btnAutohide;

    /// <summary>
    /// Built around this row in the constructor. GetCommandTarget returns it for every command
    /// source.
    /// </summary>
    private GuiKit.CommandDispatcher dispatcher;

    public TrackPanel() : base(ViewKind.Normal)
    {
        this.dispatcher = new GuiKit.CommandDispatcher(this);
        // An alias of this that the nested object initializers use to store the created child
        // views in the row's fields while the view tree is being built.
        TrackPanel self = this;
        this.ContentView = new RootLayout
                   {
                       InitSubViews = new GuiKit.Composited.View[]
                       {
                           new GuiKit.Composited.LinearLayout(GuiKit.Orientation.Horizontal)
                           {
                               // The left group holds, in order, the activator toggle, a spacer,
                               // the animated icon and the auto-hide toggle, aligned left and
                               // centred vertically.
                               Gravity = GuiKit.Gravity.Left | GuiKit.Gravity.VertCenter, 
                               MarginLeft = 4, 
                               InitSubViews = new GuiKit.Composited.View[]
                               {
                                   self.m_btnActivator = new ImageToggleButton(Localizer.Localize(StringTable2.Get(-1952087008)), StringTable2.Get(-1952086825))
                                                      {
                                                          // Clicking this toggle does not move keyboard focus
                                                          // to it. The click passes the change to the tree
                                                          // list controller (see OnActivateButtonClick).
                                                          MarginLeft = 5, 
                                                          TakesFocus = false, 
                                                          Click = self.OnActivateButtonClick, 
                                                          TooltipInfo =
                                                              new GuiKit.TooltipInfo(
                                                              Localizer.Localize(StringTable2.Get(-1952086803)), 
                                                              Localizer.Localize(StringTable2.Get(-1952086907)))
                                                      }, 
                                   new IconSpacerView(false), 
                                   self.m_switchPanel = new AnimatedIconView(), 
                                   self.m_btnAutohide = new ImageToggleButton(Localizer.Localize(StringTable2.Get(-1952086700)), StringTable2.Get(-1952086709))
                                                     {
                                                         ID = 3, 
                                                         TooltipInfo =
                                                             new GuiKit.TooltipInfo(
                                                             Localizer.Localize(StringTable2.Get(-1952088050)), 
                                                             Localizer.Localize(StringTable2.Get(-1952086686))), 
                                                         Click = self.OnToggleAutoHide
                                                     }
                               }
                           }, 
                           self.m_labelTitle = new MenuButton(string.Empty)
                                            {
                                                Width = -1, 
                                                ID = 5, 
                                                Font = GuiTheme.BoldFont, 
                                                MenuProvider = self.GetContextMenu
                                            }, 
                           self.m_labelSubTitle = new MenuButton(string.Empty)
                                               {
                                                   ID = 14, 
                                                   Click = () =>
                                                           {
                                                               // Opens a text dialog filled with the current notes.
                                                               // The notes are written back only when the dialog is
                                                               // confirmed, so cancelling leaves them unchanged.
                                                               var dlg = new TextInputDialog(this.m_Strip.GetUserNotes());
                                                               if (dlg.DoModal())
                                                               {
                                                                   this.m_Strip.SetUserNotes(dlg.GetText());
                                                               }
                                                           }, 
                                                   TooltipInfo =
                                                       new GuiKit.TooltipInfo(
                                                       Localizer.Localize(StringTable2.Get(-1952088004)), 
                                                       Localizer.Localize(StringTable2.Get(-1952086736)))
                                               }
                       }
                   };
        ((RootLayout)(this.ContentView)).SetLinkTarget(this.m_labelTitle, 9);
        // The layout assigned to ContentView is also added to SubViews, which makes it a child of
        // this row.
        this.SubViews.Add(this.ContentView);
    }

    public bool KeepsBindingObject()
    {
        return false;
    }

    /// <summary>
    /// Returns the strip given to BindModel, or null if BindModel has not been called yet.
    /// </summary>
    public object GetBindingObject()
    {
        return this.m_Strip;
    }

    /// <summary>
    /// Ignores commandSource, so every source gets the same dispatcher.
    /// </summary>
    GuiKit.ICommandTarget GuiKit.IProvideCommandTarget.GetCommandTarget(string commandSource)
    {
        return this.dispatcher;
    }
    /// <summary>
    /// Copies the strip's state into the row: the accent colour comes from the slot colour, the
    /// activator shows GetExpanded and the auto-hide toggle shows GetEnabled. The title is the name
    /// followed by a format string filled with the item count; for example, a name "Verse" with
    /// three items gets that suffix formatted with 3. When the notes are null or empty, the
    /// subtitle shows a fixed placeholder. Runs once in BindModel and again on every changed
    /// notification from the strip.
    /// </summary>
    private void UpdateDisplay()
    {
        this.SetAccentColor(this.m_Strip.GetSlotColor());
        this.m_btnActivator.StateChecked = this.m_Strip.GetExpanded();
        this.m_btnAutohide.StateChecked = this.m_Strip.GetEnabled();
        this.m_labelTitle.Text = this.m_Strip.GetName() + string.Format(StringTable2.Get(-1952067089), this.m_Strip.GetItemCount());
        this.m_labelSubTitle.Text = string.IsNullOrEmpty(this.m_Strip.GetUserNotes()) ? StringTable2.Get(-1952062836) : this.m_Strip.GetUserNotes();
    }
    /// <summary>
    /// Store the strip
    /// </summary>
    public void BindModel(PlaylistItem strip)
    {
        // The strip is stored before anything else because both handlers and UpdateDisplay read
        // m_Strip. The final UpdateDisplay call shows the current state straight away instead of
        // waiting for the first change notification.
        this.m_Strip = strip;
        this.m_Strip.AddChangedHandler(this.UpdateDisplay);
        this.m_Strip.AddModifiedHandler(this.OnStripModified);
        this.UpdateDisplay();
    }
    protected override void OnViewRetired()
    {
        // Detaches the same two method groups that BindModel attached. Delegates made from the
        // same instance method on the same target compare equal, so the removal matches. This
        // assumes a strip was bound first.
        this.m_Strip.RemoveChangedHandler(this.UpdateDisplay);
        this.m_Strip.RemoveModifiedHandler(this.OnStripModified);
        base.OnViewRetired();
    }
    private void OnStripModified(bool modified)
    {
        // The modified flag is ignored: the icon records an Active state change whether the flag
        // is true or false.
        this.m_switchPanel.RecordStateChange(ActivityState.Active);
    }
    private GuiKit.Menu GetContextMenu()
    {
        // MenuProvider calls this on each request, so the menu is rebuilt every time it is opened.
        // Between the first two separators sits a CommandMenuItem built from the current strip.
        // The other items pair a localized label with a second string taken from the table.
        GuiKit.Menu menu = new GuiKit.Menu((string)null);
        menu.InitItems = new GuiKit.MenuBase[]
                         {
                             new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952086531)), StringTable2.Get(-1952086548)), 
                             new GuiKit.MenuSeparator(), 
                             new CommandMenuItem(this.m_Strip, null, false, null), 
                             new GuiKit.MenuSeparator(), 
                             new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952086626)), StringTable2.Get(-1952086637)), 
                             new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952086656)), StringTable2.Get(-1952086604)), 
                             new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952066987)), StringTable2.Get(-1952067000)), 
                             new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952086620)), StringTable2.Get(-1952085414)), 
                             new GuiKit.MenuSeparator(), 
                             new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952085436)), StringTable2.Get(-1952085387)), 
                             new GuiKit.MenuItem(Localizer.Localize(StringTable2.Get(-1952085401)), StringTable2.Get(-1952085482))
                         };
        return menu;
    }

    /// <summary>
    /// Handles the edit.rename command sent through the dispatcher. The prompt starts with the
    /// current name and does not accept empty text. The dialog's callback does nothing; the new
    /// name reaches the strip's owner only after the dialog is confirmed.
    /// </summary>
    [GuiKit.CommandAttribute("edit.rename")]
    private void OnEditRename()
    {
        var dlg = new TextPromptDialog(Localizer.Localize(StringTable2.Get(-1952085502)), this.m_Strip.GetName(), _ => { });
        dlg.SetAllowEmpty(false);
        if (!dlg.DoModal())
        {
            return;
        }
        m_Strip.GetOwner().RenameStrip(m_Strip, dlg.GetEnteredText());
    }

    private void OnActivateButtonClick()
    {
        // Asks the nearest TreeListController ancestor to set the strip's checked state to the
        // opposite of its current expanded state, rather than changing the strip directly. A
        // TreeListController must be an ancestor of this row.
        this.SuperviewOfType<TreeListController>().SetItemChecked(m_Strip, !m_Strip.GetExpanded());
    }

    private void OnToggleAutoHide()
    {
        // Flips the strip's enabled flag. UpdateDisplay shows this same flag on the auto-hide
        // toggle.
        m_Strip.SetEnabled(!m_Strip.GetEnabled());
    }
}
/// <summary>
/// A fixed-height button whose background image depends on whether it is checked.
/// </summary>
internal sealed class AccentButton : GuiKit.Composited.Button
{
    public AccentButton(string text) : base(text)
    {
        base.TextColor = GuiTheme.ShadowColor;
        // The options are listed in order. The first applies when the Checked state is set, and
        // the second has no condition and acts as the fallback. The EdgeInsets mark the borders of
        // each image that nine-slice drawing keeps unstretched.
        base.Background = new GuiKit.SelectDrawable(new[] { new GuiKit.StyleSelector<GuiKit.IDrawable>.Option(GuiKit.ControlState.Checked, GuiKit.ControlState.Checked, new GuiKit.NineSliceImage(StringTable2.Get(-1952185417), new GuiKit.EdgeInsets(10, 1, 10, 1), 1)), new GuiKit.StyleSelector<GuiKit.IDrawable>.Option(new GuiKit.NineSliceImage(StringTable2.Get(-1952186289), new GuiKit.EdgeInsets(10, 1, 10, 1), 1)), });
        base.Padding = new GuiKit.EdgeInsets(10, 0, 10, 0);
        base.Width = -2;
        base.Height = 20;
        base.Gravity = GuiKit.Gravity.HorzCenter | GuiKit.Gravity.VertCenter;
    }
}
/// <summary>
/// Holds the active octave for two on-screen keyboards. It implements IStateful so that its
/// ObjectStateStore can capture, merge, restore and create default snapshots of those two values,
/// and it reports changes as modifications of its SongProject.
/// </summary>
public sealed class OnscreenKeyboardState : IStatefulObject, IStateful<OnscreenKeyboardState.KeyboardStateData>
{
    private SongProject m_settings;

    /// <summary>
    /// Event fired when any state changes
    /// </summary>
    private Action wm_OnChanged;

    /// <summary>
    /// Required in configuration. The constructor creates it with this object as its owner, and the
    /// hidden "states" and "stateBehaviour" setters feed it loaded data.
    /// </summary>
    [Configurable("stateManager", IsRequired = true)]
    private ObjectStateStore<KeyboardStateData> m_stateManager;

    /// <summary>
    /// The active octave of keyboard A
    /// </summary>
    private int m_activeOctaveA = 4;

    /// <summary>
    /// The active octave of keyboard B
    /// </summary>
    private int m_activeOctaveB = 5;

    public OnscreenKeyboardState(SongProject settings)
    {
        this.m_settings = settings;
        // The store receives this object, which supplies the IStateful callbacks the store uses.
        this.m_stateManager = new ObjectStateStore<KeyboardStateData>(this, 3, 3);
    }

    /// <summary>
    /// Active octave for keyboard A
    /// </summary>
    [Configurable("activeOctaveA")]
    public int ActiveOctaveA
    {
        get
        {
            return this.m_activeOctaveA;
        }
        set
        {
            // The octave setters do not raise wm_OnChanged; only LoadState raises it.
            this.m_activeOctaveA = value;
        }
    }

    /// <summary>
    /// Active octave for keyboard B
    /// </summary>
    [Configurable("activeOctaveB")]
    public int ActiveOctaveB
    {
        get
        {
            return this.m_activeOctaveB;
        }
        set
        {
            this.m_activeOctaveB = value;
        }
    }

    /// <summary>
    /// Adds a handler without taking a lock. Each pass combines the handler with the last value
    /// read. If another thread changed the field in the meantime, CompareExchange returns that
    /// newer value instead of prev, and the loop tries again with it. Adding the same handler twice
    /// registers it twice.
    /// </summary>
    public void AddChangedHandler(Action onchanged)
    {
        Action prev;
        Action current = this.wm_OnChanged;
        do
        {
            prev = current;
            Action next = (Action)(Delegate.Combine(prev, onchanged));
            current = Interlocked.CompareExchange(ref this.wm_OnChanged, next, prev);
        }
        while ((object)current != (object)prev);
    }

    /// <summary>
    /// Uses the same retry loop as AddChangedHandler. Removing a handler that is not registered
    /// leaves the list unchanged, and removing the last one leaves the field null.
    /// </summary>
    public void RemoveChangedHandler(Action onchanged)
    {
        Action prev;
        Action current = this.wm_OnChanged;
        do
        {
            prev = current;
            Action next = (Action)(Delegate.Remove(prev, onchanged));
            current = Interlocked.CompareExchange(ref this.wm_OnChanged, next, prev);
        }
        while ((object)current != (object)prev);
    }

    /// <summary>
    /// A write-only property used only for loading configuration: the dictionary of saved states,
    /// keyed by long, goes straight to the state store.
    /// </summary>
    [Configurable("states", IsHidden = true)]
    private System.Collections.Generic.Dictionary<long, KeyboardStateData> UpdatedSavedStates 
    {
    	set 
    	{
    		this.m_stateManager.SetStates(value);
    	}
    }

    [Configurable("stateBehaviour", IsHidden = true)]
    private int UpdatedStateBehaviour 
    {
    	set 
    	{
    		this.m_stateManager.SetBehaviour(value);
    	}
    }

    string IStateful<KeyboardStateData>.ObjectKindName
    {
        get
        {
            return StringTable2.Get(-1952161413);
        }
    }

    /// <summary>
    /// Captures both octaves and ignores context, so every snapshot holds both values.
    /// </summary>
    KeyboardStateData IStateful<KeyboardStateData>.SaveState(FlagSet context)
    {
        return new KeyboardStateData
               {
                   ActiveOctaveA = this.ActiveOctaveA, 
                   ActiveOctaveB = this.ActiveOctaveB, 
               };
    }

    /// <summary>
    /// A default snapshot sets SavedBehaviour to 0. Both octaves keep int's default of 0, not the
    /// field defaults of 4 and 5.
    /// </summary>
    KeyboardStateData IStateful<KeyboardStateData>.CreateMissingState()
    {
        return new KeyboardStateData
               {
                   SavedBehaviour = 0, 
               };
    }

    /// <summary>
    /// Flag 1 restores keyboard A and flag 2 restores keyboard B; these are the indices listed in
    /// GetBehaviourSettings. For example, a context that contains only 2 changes ActiveOctaveB and
    /// leaves A as it was. The changed event fires after loading even when neither flag is present.
    /// </summary>
    void IStateful<KeyboardStateData>.LoadState(KeyboardStateData state, FlagSet context)
    {
        if (context.Contains(1))
        {
            this.ActiveOctaveA = state.ActiveOctaveA;
        }
        if (context.Contains(2))
        {
            this.ActiveOctaveB = state.ActiveOctaveB;
        }
        // fire on changed event
        if (wm_OnChanged != null)
        {
            wm_OnChanged();
        }
    }

    /// <summary>
    /// Uses the same flag mapping as LoadState but writes into dest and raises no event. Octaves
    /// whose flag is missing keep dest's value.
    /// </summary>
    void IStateful<KeyboardStateData>.MergeStates(KeyboardStateData dest, KeyboardStateData src, FlagSet trigger_flags)
    {
        if (trigger_flags.Contains(1))
        {
            dest.ActiveOctaveA = src.ActiveOctaveA;
        }
        if (trigger_flags.Contains(2))
        {
            dest.ActiveOctaveB = src.ActiveOctaveB;
        }
    }

    void IStateful<KeyboardStateData>.SetModified(bool dirty)
    {
        // Passes the dirty flag to the owning song project and tags it as coming from the
        // on-screen keyboard state store.
        m_settings.MarkModified(dirty, Cantabile.Racks.ModifySource.OnscreenKeyboardStateManager);
    }

    public string GetStateTitle()
    {
        return StringTable2.Get(-1952161440);
    }

    /// <summary>
    /// Lists the two per-keyboard settings. Their indices 1 and 2 are the flag values that
    /// LoadState and MergeStates test.
    /// </summary>
    IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
    {
        return new[]
               {
                   new IndexedText(1, Localizer.Localize(StringTable2.Get(-1952161532))), 
                   new IndexedText(2, Localizer.Localize(StringTable2.Get(-1952161496)))
               };
    }

    IStateManager IStatefulObject.GetStateManager()
    {
        return this.m_stateManager;
    }

    string IStatefulObject.GetObjectKindName()
    {
        return Localizer.Localize(StringTable2.Get(-1952078528));
    }

    RackDocument IStatefulObject.GetDocument()
    {
        return this.m_settings;
    }

    /// <summary>
    /// One snapshot of the two octaves. It inherits SavedBehaviour from BehaviourSettings.
    /// </summary>
    private sealed class KeyboardStateData : BehaviourSettings
    {
        [Configurable("activeOctaveA")]
        public int ActiveOctaveA;

        [Configurable("activeOctaveB")]
        public int ActiveOctaveB;
    }
}
/// <summary>
/// An options page for five paths held by HostController. Each text field is filled from a
/// HostController getter when the layout is built, browse buttons change only the fields, and
/// ApplyChanges writes every field back to the matching setter.
/// </summary>
internal sealed class PathsOptionsPage : GuiKit.OptionsPage
{
    private GuiKit.Forms.TextField tfLibraryRoot;

    private GuiKit.Forms.TextField tfInstrumentRoot;

    private GuiKit.Forms.TextField tfPluginPresetRoot;

    private GuiKit.Forms.TextField tfSetlistRoot;

    private GuiKit.Forms.TextField tfRackRoot;

    public PathsOptionsPage() : base(Localizer.Localize(StringTable2.Get(-1952152620)))
    {
    }

    public override void OnDidLoad()
    {
    }

    /// <summary>
    /// Each field goes back to the setter that matches the getter that filled it: tfRackRoot to the
    /// set lists folder, tfPluginPresetRoot to the racks folder, tfInstrumentRoot to the songs
    /// folder and tfSetlistRoot to the global rack file. Fields hidden with Gone are written back
    /// too.
    /// </summary>
    public override void ApplyChanges()
    {
        HostController.GetInstance().SetSetListsFolder(this.tfRackRoot.Text);
        HostController.GetInstance().SetRacksFolder(this.tfPluginPresetRoot.Text);
        HostController.GetInstance().SetSongsFolder(this.tfInstrumentRoot.Text);
        HostController.GetInstance().SetGlobalRackFile(this.tfSetlistRoot.Text);
        // This check must come before SetResourceFolder; afterwards it would compare the new value
        // with itself. The comparison is an exact string comparison, so "C:\X" and "C:\X\" count
        // as a change and request a restart.
        AppHost.Shell.NotifyRestartRequired(((HostController.GetInstance().GetResourceFolder() != this.tfLibraryRoot.Text)));
        HostController.GetInstance().SetResourceFolder(this.tfLibraryRoot.Text);
    }

    /// <summary>
    /// Each path gets a label, a full-width text field filled from HostController and a
    /// right-aligned row with its buttons. The sections for racks, set lists and the global rack
    /// are hidden when the edition lacks that feature, but their fields are still created, so
    /// ApplyChanges can always read them.
    /// </summary>
    public override GuiKit.Forms.View CreateLayout()
    {
        GuiKit.Forms.LinearLayout lyt = new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical);
        lyt.Padding = new GuiKit.EdgeInsets(20, -5, 10, 10);
        lyt.InitSubViews = new GuiKit.Forms.View[]
                           {
                               new SectionHeader(Localizer.Localize(StringTable2.Get(-1952152620))), 
                               new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952152637))), 
                               this.tfInstrumentRoot = new GuiKit.Forms.TextField
                                                       {
                                                           Width = -1, 
                                                           MarginTop = 5, 
                                                           Text = HostController.GetInstance().GetSongsFolder()
                                                       }, 
                               new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
                               {
                                   Width = -2, 
                                   Height = -2, 
                                   Spacing = 5, 
                                   GravityOverride = GuiKit.Gravity.Right, 
                                   MarginTop = 5, 
                                   InitSubViews = new GuiKit.Forms.View[]
                                                  {
                                                      new GuiKit.Forms.Button(Localizer.Localize(StringTable2.Get(-1952152596)))
                                                      {
                                                          Click = this.OnInstrumentRootBrowse
                                                      }
                                                  }
                               }, 
                               new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952152605)))
                               {
                                   Gone = !AppInfo.HasEdition(FeatureFlag.RackLibrary)
                               }, 
                               this.tfPluginPresetRoot = new GuiKit.Forms.TextField
                                                         {
                                                             Gone = !AppInfo.HasEdition(FeatureFlag.RackLibrary), 
                                                             Width = -1, 
                                                             MarginTop = 5, 
                                                             Text = HostController.GetInstance().GetRacksFolder()
                                                         }, 
                               new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
                               {
                                   Gone = !AppInfo.HasEdition(FeatureFlag.RackLibrary), 
                                   Width = -2, 
                                   Height = -2, 
                                   Spacing = 5, 
                                   GravityOverride = GuiKit.Gravity.Right, 
                                   MarginTop = 5, 
                                   InitSubViews = new GuiKit.Forms.View[]
                                                  {
                                                      new GuiKit.Forms.Button(Localizer.Localize(StringTable2.Get(-1952152596)))
                                                      {
                                                          Click = this.OnPluginPresetRootBrowse
                                                      }
                                                  }
                               }, 
                               new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952152692)))
                               {
                                   Gone = !AppInfo.HasEdition(FeatureFlag.SetLists)
                               }, 
                               this.tfRackRoot = new GuiKit.Forms.TextField
                                                 {
                                                     Gone = !AppInfo.HasEdition(FeatureFlag.SetLists), 
                                                     Width = -1, 
                                                     MarginTop = 5, 
                                                     Text = HostController.GetInstance().GetSetListsFolder()
                                                 }, 
                               new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
                               {
                                   Gone = !AppInfo.HasEdition(FeatureFlag.SetLists), 
                                   Width = -2, 
                                   Height = -2, 
                                   Spacing = 5, 
                                   GravityOverride = GuiKit.Gravity.Right, 
                                   MarginTop = 5, 
                                   InitSubViews = new GuiKit.Forms.View[]
                                                  {
                                                      new GuiKit.Forms.Button(Localizer.Localize(StringTable2.Get(-1952152596)))
                                                      {
                                                          Click = this.OnRackRootBrowse
                                                      }
                                                  }
                               }, 
                               new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952152651))), 
                               this.tfLibraryRoot = new GuiKit.Forms.TextField
                                                    {
                                                        Width = -1, 
                                                        MarginTop = 5, 
                                                        Text = HostController.GetInstance().GetResourceFolder()
                                                    }, 
                               new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
                               {
                                   Width = -2, 
                                   Height = -2, 
                                   Spacing = 5, 
                                   GravityOverride = GuiKit.Gravity.Right, 
                                   MarginTop = 5, 
                                   InitSubViews = new GuiKit.Forms.View[]
                                                  {
                                                      new GuiKit.Forms.Button(Localizer.Localize(StringTable2.Get(-1952152596)))
                                                      {
                                                          Click = this.OnLibraryRootBrowse
                                                      }
                                                  }
                               }, 
                               new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952153486)))
                               {
                                   Gone = !AppInfo.HasEdition(FeatureFlag.GlobalRack)
                               }, 
                               this.tfSetlistRoot = new GuiKit.Forms.TextField
                                                    {
                                                        Gone = !AppInfo.HasEdition(FeatureFlag.GlobalRack), 
                                                        Width = -1, 
                                                        MarginTop = 5, 
                                                        Text = HostController.GetInstance().GetGlobalRackFilePath()
                                                    }, 
                               new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
                               {
                                   Gone = !AppInfo.HasEdition(FeatureFlag.GlobalRack), 
                                   Width = -2, 
                                   Height = -2, 
                                   Spacing = 5, 
                                   GravityOverride = GuiKit.Gravity.Right, 
                                   MarginTop = 5, 
                                   InitSubViews = new GuiKit.Forms.View[]
                                                  {
                                                      new GuiKit.Forms.Button(StringTable2.Get(-1952153583))
                                                      {
                                                          // Only the global rack section has this extra
                                                          // button, which creates a new file instead of
                                                          // picking an existing one.
                                                          Click = this.OnSetlistRootNew
                                                      }, 
                                                      new GuiKit.Forms.Button(Localizer.Localize(StringTable2.Get(-1952152596)))
                                                      {
                                                          Click = this.OnSetlistRootBrowse
                                                      }
                                                  }
                               }
                           };
        return lyt;
    }

    /// <summary>
    /// Unlike the browse handlers, this acts at once: after the save dialog is confirmed, the
    /// global rack is saved to the chosen path and HostController switches to that file before
    /// ApplyChanges runs. The field is updated as well, so a later ApplyChanges writes back the
    /// same path. Cancelling changes nothing.
    /// </summary>
    private void OnSetlistRootNew()
    {
        var dlg = new GuiKit.FileDialog();
        dlg.FileName = HostController.GetInstance().GetGlobalRackFilePath();
        dlg.LoadFileTypes = new[]
                            {
                                Localizer.Localize(StringTable2.Get(-1952089659)), 
                                StringTable2.Get(-1952089612), 
                            };
        if (!dlg.PromptSave())
        {
            return;
        }
        HostController.GetInstance().GetGlobalRack().SaveAs(dlg.FileName, true);
        HostController.GetInstance().SetGlobalRackFile(dlg.FileName);
        this.tfSetlistRoot.Text = dlg.FileName;
    }

    /// <summary>
    /// The folder dialog starts at the field's current text. On confirmation, the chosen folder
    /// replaces the text and the field takes focus. Nothing reaches HostController until
    /// ApplyChanges.
    /// </summary>
    private void OnInstrumentRootBrowse()
    {
        var dlg = new GuiKit.FolderDialog();
        dlg.Folder = this.tfInstrumentRoot.Text;
        dlg.Title = Localizer.Localize(StringTable2.Get(-1952153557));
        if (dlg.Prompt())
        {
            this.tfInstrumentRoot.Text = dlg.Folder;
            this.tfInstrumentRoot.TakeFocus();
        }
    }

    /// <summary>
    /// Works like OnInstrumentRootBrowse, for the racks folder field.
    /// </summary>
    private void OnPluginPresetRootBrowse()
    {
        var dlg = new GuiKit.FolderDialog();
        dlg.Folder = this.tfPluginPresetRoot.Text;
        dlg.Title = Localizer.Localize(StringTable2.Get(-1952153408));
        if (dlg.Prompt())
        {
            this.tfPluginPresetRoot.Text = dlg.Folder;
            this.tfPluginPresetRoot.TakeFocus();
        }
    }

    /// <summary>
    /// Works like OnInstrumentRootBrowse, for the set lists folder field.
    /// </summary>
    private void OnRackRootBrowse()
    {
        var dlg = new GuiKit.FolderDialog();
        dlg.Folder = this.tfRackRoot.Text;
        dlg.Title = Localizer.Localize(StringTable2.Get(-1952153447));
        if (dlg.Prompt())
        {
            this.tfRackRoot.Text = dlg.Folder;
            this.tfRackRoot.TakeFocus();
        }
    }

    /// <summary>
    /// Works like OnInstrumentRootBrowse, for the resource folder field. A change here later
    /// triggers the restart notice in ApplyChanges.
    /// </summary>
    private void OnLibraryRootBrowse()
    {
        var dlg = new GuiKit.FolderDialog();
        dlg.Folder = this.tfLibraryRoot.Text;
        dlg.Title = Localizer.Localize(StringTable2.Get(-1952153422));
        if (dlg.Prompt())
        {
            this.tfLibraryRoot.Text = dlg.Folder;
            this.tfLibraryRoot.TakeFocus();
        }
    }

    /// <summary>
    /// Opens an existing file and changes only the field. Any exception while deriving the start
    /// directory from the field text, such as from a malformed path, is ignored, and the dialog
    /// keeps its default directory.
    /// </summary>
    private void OnSetlistRootBrowse()
    {
        var dlg = new GuiKit.FileDialog();
        dlg.LoadFileTypes = new[]
                            {
                                Localizer.Localize(StringTable2.Get(-1952089659)), 
                                StringTable2.Get(-1952089612), 
                            };
        try
        {
            dlg.Directory = System.IO.Path.GetDirectoryName(this.tfSetlistRoot.Text);
        }
        catch
        {
        }
        if (!dlg.PromptOpen())
        {
            return;
        }
        this.tfSetlistRoot.Text = dlg.FileName;
    }
}
/// <summary>
/// A user-defined tool entry: a label, a command line and a start directory that may contain
/// macros, flags for where it is offered, and whether to ask before running.
/// </summary>
public sealed class ExternalCommand
{
    /// <summary>
    /// Menu label
    /// </summary>
    private string m_MenuText;

    /// <summary>
    /// The command line
    /// </summary>
    private string m_Command;

    /// <summary>
    /// The initial directory
    /// </summary>
    private string m_Directory;

    /// <summary>
    /// Show an item in the tools menu
    /// </summary>
    private bool m_ShowInToolsMenu;

    /// <summary>
    /// Show when loading audio files
    /// </summary>
    private bool m_ShowOnAudioFiles;

    /// <summary>
    /// Show when loading MIDI files
    /// </summary>
    private bool m_ShowOnMidiFiles;

    /// <summary>
    /// Whether to prompt before executing
    /// </summary>
    private bool m_Prompt;

    /// <summary>
    /// Flag indicating if this action runs on startup
    /// </summary>
    private bool m_RunOnStartup;

    /// <summary>
    /// New commands appear in the tools menu by default. All other flags start false.
    /// </summary>
    public ExternalCommand()
    {
        ShowInToolsMenu = true;
    }

    /// <summary>
    /// Menu label
    /// </summary>
    [Configurable("menuIext")]
    public string MenuText
    {
        get
        {
            return this.m_MenuText;
        }
        set
        {
            this.m_MenuText = value;
        }
    }

    /// <summary>
    /// The command line to execute
    /// </summary>
    [Configurable("command")]
    public string Command
    {
        get
        {
            return this.m_Command;
        }
        set
        {
            this.m_Command = value;
        }
    }

    /// <summary>
    /// Initial directory
    /// </summary>
    [Configurable("initialDirectory")]
    public string InitialDirectory
    {
        get
        {
            return this.m_Directory;
        }
        set
        {
            this.m_Directory = value;
        }
    }

    /// <summary>
    /// Show in tools menu
    /// </summary>
    [Configurable("showInToolsMenu")]
    public bool ShowInToolsMenu
    {
        get
        {
            return this.m_ShowInToolsMenu;
        }
        set
        {
            this.m_ShowInToolsMenu = value;
        }
    }

    /// <summary>
    /// Show  when loading audio files
    /// </summary>
    [Configurable("showOnAudioFiles")]
    public bool ShowOnAudioFiles
    {
        get
        {
            return this.m_ShowOnAudioFiles;
        }
        set
        {
            this.m_ShowOnAudioFiles = value;
        }
    }

    /// <summary>
    /// Show  when loading MIDI files
    /// </summary>
    [Configurable("showOnMidiFiles")]
    public bool ShowOnMidiFiles
    {
        get
        {
            return this.m_ShowOnMidiFiles;
        }
        set
        {
            this.m_ShowOnMidiFiles = value;
        }
    }

    /// <summary>
    /// Prompt before running
    /// </summary>
    [Configurable("promptBeforeExecuting")]
    public bool PromptBeforeExecuting
    {
        get
        {
            return this.m_Prompt;
        }
        set
        {
            this.m_Prompt = value;
        }
    }

    [Configurable("runOnStartup")]
    public bool RunOnStartup
    {
        get
        {
            return this.m_RunOnStartup;
        }
        set
        {
            this.m_RunOnStartup = value;
        }
    }

    /// <summary>
    /// Searches Command, ignoring case, for three fixed markers and returns true at the first one
    /// found. Commands that contain a marker need the current song to have a file path before they
    /// run.
    /// </summary>
    public bool IsScriptCommand()
    {
        foreach (string ph in new[]
                              {
                                  StringTable2.Get(-1952118521), 
                                  StringTable2.Get(-1952118480), 
                                  StringTable2.Get(-1952118494)
                              })
        {
            if (Command.IndexOf(ph, StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Does nothing unless the edition has the ExternalTools feature. Otherwise it resolves macros
    /// in both the command line and the start directory, may ask for confirmation, and then starts
    /// the command.
    /// </summary>
    public void Execute()
    {
        if (!AppInfo.HasEdition(FeatureFlag.ExternalTools))
        {
            return;
        }
        // Thanks to short-circuiting, SaveDocument runs only for script commands whose song has no
        // file path yet. If saving fails or is cancelled, the command is not run; a song that
        // already has a path is never saved here.
        if (IsScriptCommand() && String.IsNullOrEmpty(HostController.GetInstance().GetCurrentSong().GetFilePath()) && !SongSaver.SaveDocument(HostController.GetInstance().GetCurrentSong()))
        {
            return;
        }
        BindingTemplate macro_expander = HostController.GetInstance().GetAudioEngine().GetBindingTemplate();
        string cmdline = macro_expander.Resolve(this.Command, null);
        string initial_dir = macro_expander.Resolve(this.InitialDirectory, null);
        if (this.PromptBeforeExecuting)
        {
            // The confirmation text has three parts. The directory part is added only when the
            // resolved directory is non-empty, and a null command line is shown as empty.
            string message = string.Format(StringTable2.Get(-1952118322), cmdline ?? string.Empty);
            if (!string.IsNullOrEmpty(initial_dir))
            {
                message += string.Format(StringTable2.Get(-1952118333), initial_dir);
            }
            message += StringTable2.Get(-1952118295);
            if (!GuiKit.MessageBox.PromptYesNo(message))
            {
                return;
            }
        }
        // Runs the resolved command line, not the raw template, in the resolved directory.
        GuiKit.Platform.Exec(cmdline, initial_dir);
    }

    /// <summary>
    /// A menu entry that runs its ExternalCommand when clicked. The label is read from MenuText
    /// when the entry is created, so later renames show up only after the menu is rebuilt.
    /// </summary>
    private sealed class ExternalCommandMenuItem : GuiKit.MenuItem
    {
        private readonly ExternalCommand m_action;

        public ExternalCommandMenuItem(ExternalCommand action) : base(action.MenuText, null)
        {
            this.m_action = action;
        }

        protected override void OnClicked()
        {
            this.m_action.Execute();
        }
    }

    /// <summary>
    /// A separator type of its own, so that AddMenuItems can tell the separators it inserted from
    /// the menu's other separators and remove them.
    /// </summary>
    private sealed class ExternalCommandSeparator : GuiKit.MenuSeparator
    {
    }

    /// <summary>
    /// Rebuilds the tool entries. Old entries and separators of both private types are removed
    /// first, so repeated calls do not duplicate them. New entries go just before the given
    /// separator. Example: menu [A, S, B] with actions X and Y; S is at index 1, the new separator
    /// is inserted there to give [A, sep, S, B], and X and Y go in at index 2, giving [A, sep, X,
    /// Y, S, B]. Without the edition feature, the menu is left untouched.
    /// </summary>
    public static void AddMenuItems(GuiKit.Menu menu, GuiKit.MenuBase separator, IEnumerable<ExternalCommand> actions)
    {
        if (!AppInfo.HasEdition(FeatureFlag.ExternalTools))
        {
            return;
        }
        // Remove existing items
        menu.Items.RemoveAll(w => w is ExternalCommandMenuItem || w is ExternalCommandSeparator);
        if (!actions.Any())
        {
            // Don't add separator if no entries
            return;
        }
        // Add the menu items
        int index = menu.Items.IndexOf(separator);
        menu.Items.Insert(index, new ExternalCommandSeparator());
        ListHelper.InsertRange<GuiKit.MenuBase>(menu.Items, index + 1, actions.Select(w => new ExternalCommandMenuItem(w)));
    }
}

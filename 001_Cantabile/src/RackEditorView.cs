/*
 * Hosts the editor for a rack or song document inside a tab bar that has show-notes,
 * plugins-and-routing and bindings pages plus header buttons. It routes menu commands to the
 * current document through a CommandDispatcher built on this object. SetDocument is the hub. It
 * stores the outgoing document's panel layout in that document's user data, hands the new document
 * to all three panels and restores any saved layout. It then re-subscribes the header and
 * state-button refreshes to the new document and its host rack. Insert, undo and file commands act
 * on m_Document, and the save-as and revert paths end by calling SetDocument again with the
 * reloaded rack so every panel follows the replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GuiKit;
using GuiKit.Composited;

/// <summary>
/// Editor view for a rack or song document
/// </summary>	
public sealed class RackEditorView : ChannelPanel, IProvideCommandTarget, IDocumentHost, ITitled
{
	/// <summary>
	/// The int values of these members (0, 1 and 2) are passed straight to SelectIndex by ShowPage
	/// and SetPanelIndex and are stored in ViewState, so the order of the members decides which tab
	/// each one opens.
	/// </summary>
	public enum ViewPage
	{
		ShowNotes,
		Main,
		Bindings,
	}

	/// <summary>
	/// Pin button that runs the workspace-palette command; hidden when the Workspace feature is
	/// missing, and hidden again by SetDocument while an Ada rack is shown.
	/// </summary>
	private Button header_ButtonPanel;
	/// <summary>
	/// Back arrow whose text is the document name written by UpdateHeader; SetDocument shows it
	/// only for Ada racks.
	/// </summary>
	private TabBar.ArrowButton header_Back;
	private StateButton header_StateButton;
	/// <summary>
	/// Zoom toggle that stays hidden until SetDocument shows an Ada rack; its visibility also gates
	/// OnOutsidePress.
	/// </summary>
	private Button header_ZoomButton;
	/// <summary>
	/// Host of the current rack, or null; UpdateStateButton is subscribed to its content changes,
	/// so that subscription has to be removed before this field is replaced.
	/// </summary>
	private RackHost2 m_RackHost;
	private RackDocument m_Document;
	/// <summary>
	/// Set in SetDocument when the document is the host controller's global rack;
	/// OnBackgroundRackChanged does nothing unless it is true.
	/// </summary>
	private bool m_IsGlobalRack;
	private TabBar.Tab m_NotesTab;
	private ShowNoteListView m_NotesPanel;
	private TrackTreeView m_RoutingPanel;
	private TreeListController m_BindingsPanel;
	/// <summary>
	/// Built from this view in the constructor and returned for every command lookup by
	/// GetCommandTarget.
	/// </summary>
	private CommandDispatcher m_CommandDispatcher;

	public RackEditorView()
	{
		AutomationGroup = true;

		// Configure layout parameters
		Width = -1;
		Height = -1;
		MinHeight = 100;

		// Create the show notes panel
		ShowNoteListView notesPanel = new ShowNoteListView();
		// Stores the same instance that the notes tab below wraps, so GetNotesPanel and the tab
		// refer to one view.
		SetNotesPanel(notesPanel);

		// Setup the layout
		TabBar tabBar = GetChannels();
		// The order of the items here sets the tab order that ViewPage values index into; the
		// routing and bindings panels are assigned to their properties inline as their tabs are
		// built.
		tabBar.InitSubViews = new View[]
		{
			new LinearLayout(Orientation.Horizontal)
			{
				Gravity = Gravity.Top,
				Padding = new EdgeInsets(10, 0, 10, 0),
				InitSubViews = new View[]
				{
					header_ButtonPanel = new Button(String.Empty)
					{
						Width = 22,
						Height = 22,
						TakesFocus = false,
						Image = new SelectDrawable(
							new ImageDrawable(Resources.icons_pin_png, Gravity.Fill),
							new ImageDrawable(Resources.icons_pin_pressed_png, Gravity.Fill)),
						Click = () => AppHost.Shell.GetCommands().ExecuteCommand(Commands.ShowRackInWorkspaceNetworkPalette, null),
						Gone = !AppInfo.HasEdition(FeatureFlag.Workspace),
						TooltipInfo = new TooltipInfo(Localizer.Localize(Strings.ButtonPanelTooltip), Localizer.Localize(Strings.ButtonPanelTooltipMore)),
						Tag = new IndexSelection(new int[] { 18 }),
					},
					header_Back = new TabBar.ArrowButton()
					{
						Click = OnBackClicked,
						Gone = true,
					},
					header_StateButton = CreateStateButton(),
				},
			},
			m_NotesTab = new TabBar.Tab(Localizer.Localize(Strings.ShowNotes), notesPanel)
			{
				Gone = !AppInfo.HasEdition(FeatureFlag.ShowNotes),
				TooltipInfo = new TooltipInfo(Localizer.Localize(Strings.ShowNotes), Localizer.Localize(Strings.ShowNotesTabTooltip)),
				Tag = new IndexSelection(new int[] { 1, 4 }),
			},
			new TabBar.Tab(Localizer.Localize(Strings.PluginsAndRouting), RoutingPanel = new TrackTreeView())
			{
				TooltipInfo = new TooltipInfo(Localizer.Localize(Strings.PluginsAndRouting), Localizer.Localize(Strings.PluginsAndRouting_TabTooltip)),
				Tag = new IndexSelection(new int[] { 2, 4 }),
			},
			new TabBar.Tab(Localizer.Localize(Strings.Bindings), BindingsPanel = new TreeListController())
			{
				Gone = !AppInfo.HasEdition(FeatureFlag.Bindings),
				TooltipInfo = new TooltipInfo(Localizer.Localize(Strings.Bindings), Localizer.Localize(Strings.BindingsPanelTooltip)),
				Tag = new IndexSelection(new int[] { 3 }),
			},
			new LinearLayout(Orientation.Horizontal)
			{
				Gravity = Gravity.TopRight,
				Padding = new EdgeInsets(10, 0, 10, 0),
				InitSubViews = new View[]
				{
					header_ZoomButton = new Button(String.Empty)
					{
						Width = 22,
						Height = 22,
						Click = ToggleZoom,
						Gone = true,
					},
				},
			},
		};

		// Has to run after the zoom button is created in the layout above, since it writes that
		// button's image; false selects the unlocked pin images.
		UpdateSidebarIcon(false);

		// Show the plugins and routing tab by default
		GetChannels().SelectTab(GetChannels().FindTab<TrackTreeView>());

		// Trim out stuff that we don't need if features are locked down
		if (!AppInfo.HasEdition(FeatureFlag.Bindings) && !AppInfo.HasEdition(FeatureFlag.Racks))
		{
			// With neither feature the whole tab bar is hidden; SetDocument shows it again
			// whenever a Rack document is set.
			GetChannels().Gone = true;
		}

		// Create the command dispatcher
		m_CommandDispatcher = new CommandDispatcher(this);

		// Register for changes to the background rack
		HostController.GetInstance().AddBackgroundRackHandler(OnBackgroundRackChanged);

		// Close the zoomed view when pressing outside the tabs
		GetChannels().AddOutsidePressHandler(OnOutsidePress);
	}

	private StateButton CreateStateButton()
	{
		// Builds the header button that acts on the host rack's solo state; a click does nothing
		// while no host rack is set.
		StateButton button = new StateButton();
		button.SetState(ActionKind.None);
		button.Click = () =>
		{
			if (m_RackHost != null)
			{
				// While key 17 is held, the click flips solo directly on this host. Otherwise the
				// host's owner sets exclusive mode for it, passing the inverse of the current solo
				// state.
				if (Keyboard.IsKeyPressed(17))
				{
					m_RackHost.SetSoloEnabled(!m_RackHost.GetSoloEnabled());
					return;
				}
				m_RackHost.GetHost().SetExclusiveEnabled(m_RackHost, !m_RackHost.GetSoloEnabled());
			}
		};
		button.TooltipInfo = new TooltipInfo(Localizer.Localize(Strings.StateButtonTooltip), Localizer.Localize(Strings.StateButtonTooltipMore));
		button.Tag = new IndexSelection(new int[] { 1, 2 });
		return button;
	}

	public void UpdateSidebarIcon(bool v)
	{
		// True picks the pin and pin-pressed images, false picks the unlocked pair.
		if (v)
			header_ZoomButton.Image = new SelectDrawable(new ImageDrawable(Resources.icons_pin_png, Gravity.Fill), new ImageDrawable(Resources.icons_pin_pressed_png, Gravity.Fill));
		else
			header_ZoomButton.Image = new SelectDrawable(new ImageDrawable(Resources.icons_pin_unlocked_png, Gravity.Fill), new ImageDrawable(Resources.icons_pin_unlocked_pressed_png, Gravity.Fill));
	}

	public int GetPanelIndex()
	{
		// Index of the selected tab, comparable with the int value of a ViewPage.
		return GetChannels().IndexOfSelected();
	}

	public void SetPanelIndex(int tab)
	{
		// Set the tab
		GetChannels().SelectIndex(tab);
	}

	private void UpdateHeader()
	{
		// Refreshes the back-arrow text from the document name and adds an asterisk only for a
		// modified rack with no parent; a modified top-level rack named Piano shows Piano*. Runs
		// on every modified and name-changed event of the current document.
		if (m_Document != null)
		{
			string text = m_Document.GetNameOrFileName();
			Rack rack = m_Document as Rack;
			if (rack != null && !rack.HasParentRack() && rack.IsModifiedFlag())
			{
				text += "*";
			}
			header_Back.Text = text;
		}
	}

	private void UpdateControllingRack()
	{
		// Moves the state-button subscription from the previous host rack to the current
		// document's host. It runs from SetDocument and on each change event of the current rack,
		// so the button follows the rack when it is re-hosted.
		if (m_RackHost != null)
		{
			// Unsubscribing first keeps a former host from calling UpdateStateButton after the
			// view has moved on.
			m_RackHost.RemoveContentChanged(UpdateStateButton);
		}

		m_RackHost = null;

		Rack rack = m_Document as Rack;
		if (rack != null && rack.GetHostRack() != null)
		{
			m_RackHost = rack.GetHostRack();
			m_RackHost.AddContentChanged(UpdateStateButton);
		}

		// Called even when there is no host, so the button drops back to ActionKind.None.
		UpdateStateButton();
	}

	private void UpdateStateButton()
	{
		if (m_RackHost != null)
		{
			header_StateButton.SetState(m_RackHost.GetGroup());
		}
		else
		{
			header_StateButton.SetState(ActionKind.None);
		}
	}

	public void SetDocument(RackDocument document)
	{
		// The outgoing layout is saved and its handlers are removed only when there was a document
		// and the shell is not shutting down; during shutdown neither happens.
		if (m_Document != null && !AppHost.Shell.IsShuttingDown())
		{
			// Save panel settings
			ViewState state = new ViewState();
			state.RoutingState = RoutingPanel.GetViewState();
			state.BindingsState = BindingsPanel.GetViewState();
			// The selected tab index is stored as a ViewPage and later restored by casting it back
			// to int.
			state.PanelState = (ViewPage)GetChannels().IndexOfSelected();
			m_Document.SetUserData(state);

			m_Document.RemoveModifiedHandler(UpdateHeader);
			m_Document.UnsubscribeNameChanged(UpdateHeader);
			Rack oldRack = m_Document as Rack;
			if (oldRack != null)
			{
				oldRack.RemoveChangedHandler(UpdateControllingRack);
			}
		}

		// Set the new info
		m_Document = document;
		// Reference comparison, recomputed for each document, so background-rack changes only
		// affect a view that is showing the global rack.
		m_IsGlobalRack = m_Document == HostController.GetInstance().GetGlobalRack();

		// The panels get the document before the saved view state is applied, so SetViewState
		// below works against the new content. A null document is passed through as null.
		GetNotesPanel().SetDocument(m_Document);
		RoutingPanel.SetDocument(m_Document);
		BindingsPanel.SetDocument(m_Document);

		if (m_Document is Rack)
		{
			GetChannels().Gone = false;
		}

		// Restore panel settings from the last time this document was shown
		if (m_Document != null && m_Document.GetUserData() != null && !AppHost.Shell.IsShuttingDown())
		{
			// Expects user data holding a ViewState written by this method when the document was
			// last replaced.
			ViewState state = (ViewState)m_Document.GetUserData();
			RoutingPanel.SetViewState(state.RoutingState);
			BindingsPanel.SetViewState(state.BindingsState);
			SetPanelIndex((int)state.PanelState);
		}

		if (m_Document != null)
		{
			m_Document.AddModifiedHandler(UpdateHeader);
			m_Document.SubscribeNameChanged(UpdateHeader);
			Rack newRack = m_Document as Rack;
			if (newRack != null)
			{
				newRack.AddChangedHandler(UpdateControllingRack);
			}
		}

		// Ada racks show the back arrow and zoom button instead of the pin button and never show
		// notes. If index 0 (ShowNotes) was selected, the view moves to index 1 so that a hidden
		// tab is not left selected.
		if (m_Document != null && m_Document.IsAdaRack())
		{
			// Update the header
			UpdateHeader();
			GetChannels().Background = GuiTheme.ButtonFaceColor;
			header_Back.Gone = false;
			header_ButtonPanel.Gone = true;
			header_ZoomButton.Gone = false;
			m_NotesTab.Gone = true;
			if (GetPanelIndex() == 0)
			{
				SetPanelIndex(1);
			}
			// Removes every DismissibleNoticeView among the subviews; ToList copies the sequence
			// first, so removing views does not disturb the enumeration.
			AllSubViews(false).OfType<DismissibleNoticeView>().ToList().ForEach(x => x.RemoveFromSuperview());
		}
		else
		{
			// Every other document, including null, gets the gradient background and the pin
			// button, and the notes tab follows the ShowNotes feature again.
			GetChannels().Background = new Gradient(GuiTheme.SelectionColor, GuiTheme.SelectionTextColor, true);
			header_Back.Gone = true;
			header_ButtonPanel.Gone = false;
			header_ZoomButton.Gone = true;
			m_NotesTab.Gone = !AppInfo.HasEdition(FeatureFlag.ShowNotes);
		}

		// Update controlling rack
		UpdateControllingRack();
	}

	public RackDocument GetCurrentDocument()
	{
		return m_Document;
	}

	public void AttachDocument(RackDocument document)
	{
		SetDocument(document);
	}

	/// <summary>
	/// Loops until the chosen save path is usable. Cancel returns null, and a name without the rack
	/// suffix re-prompts. A name equal to currentPath under ItemRegistry.NamesEqual returns
	/// currentPath itself. A name already held by an open rack in the document store re-prompts
	/// with an error.
	/// </summary>
	private String PromptSaveRackFile(String currentPath)
	{
		FileDialog rackPrompt = new FileDialog();
		rackPrompt.LoadFileTypes = new String[] { Localizer.Localize(Strings.RackFilePattern), Constants.RackFileExtension };
		rackPrompt.FileName = currentPath;
		rackPrompt.Directory = DirectoryHelper.EnsureDirectory(HostController.GetInstance().GetRacksFolder());

		while (true)
		{
			if (!rackPrompt.PromptSave())
				return null;

			if (!rackPrompt.FileName.EndsWith(Constants.RackFileSuffix, StringComparison.CurrentCultureIgnoreCase))
			{
				MessageBox.Error(Strings.RackFileExtensionRequired);
				continue;
			}

			// Returning currentPath rather than the dialog's text lets SaveAs detect a same-file
			// save with a plain string comparison.
			if (ItemRegistry.NamesEqual(rackPrompt.FileName, currentPath))
				return currentPath;

			// A file that is not already loaded as a Rack is accepted.
			if (HostController.GetInstance().GetDocumentStore().GetItem<Rack>(rackPrompt.FileName) == null)
				break;

			MessageBox.Error(Strings.RackAlreadyOpen);
		}

		return rackPrompt.FileName;
	}

	public ShowNoteListView GetNotesPanel()
	{
		return m_NotesPanel;
	}

	private void SetNotesPanel(ShowNoteListView panel)
	{
		m_NotesPanel = panel;
	}

	/// <summary>
	/// The private setters of these panel properties are used only by the constructor, which
	/// assigns them while building the tabs.
	/// </summary>
	[Configurable("routingPanel", IsRequired = true)]
	public TrackTreeView RoutingPanel
	{
		get { return m_RoutingPanel; }
		private set { m_RoutingPanel = value; }
	}

	[Configurable("bindingsPanel", IsRequired = true)]
	public TreeListController BindingsPanel
	{
		get { return m_BindingsPanel; }
		private set { m_BindingsPanel = value; }
	}

	public void ShowPage(ViewPage page)
	{
		// Closes the workspace sidebar, selects the page's tab by its enum value and focuses this
		// view; the insert commands call this first so that their result is visible.
		SuperviewOfType<WorkspaceLayout>().SetSidebarOpen(false);
		GetChannels().SelectIndex((int)page);
		TakeFocus();
	}

	public ICommandTarget GetCommandTarget(String canHandle)
	{
		// The argument is ignored; every command query is answered by the same dispatcher.
		return m_CommandDispatcher;
	}

	public void LoadPluginFile(String pluginPath)
	{
		// Picks the load route by the lowercase extension, and any other extension is ignored.
		// Every exception, including a plugin load error turned into InvalidOperationException,
		// ends in a message box.
		try
		{
			// Get the extension of the plugin
			String ext = Path.GetExtension(NativeSession.GetPathPart(pluginPath)).ToLower();
			// Binary plugins take their display name from the visible-plugin entry with the same
			// path, or else from the file name without extension. The instance is loaded before
			// any routing is built, so a load error aborts before anything is added.
			if (ext == ".vst" || ext == ".component" || ext == ".dll")
			{
				// Find the plugin path in the plugin list
				AudioDeviceInfo pluginInfo = HostController.GetInstance().GetCommandRouter().GetVisiblePlugins().FirstOrDefault(x => x.Path == pluginPath);
				String name = pluginInfo != null ? pluginInfo.Name : Path.GetFileNameWithoutExtension(pluginPath);

				PluginHost plugin = new PluginHost();
				plugin.PluginPath = pluginPath;
				plugin.SetRunMode(Cantabile.RunMode.Running);
				plugin.SetName(m_Document.MakeUniquePluginName(name, plugin.PluginId));
				plugin.SetExpanded(true);
				plugin.LoadPluginInstance();
				if (plugin.HasLoadError())
					throw new InvalidOperationException(plugin.GetLoadError());

				var routing = new RackRouting();
				routing.Objects.Add(plugin);
				// Default routes are built for the new item, with the third argument true when the
				// plugin category is Synth, and then the routing is pasted at position -1.
				m_Document.AddRoutesForItem(routing, plugin, plugin.GetPluginInfo().Category == PluginCategory.Synth, true);
				m_Document.PasteItems(routing, -1);
			}
			else if (ext == ".mjuc" || ext == ".mjus" || ext == ".mjup")
			{
				// Read the file
				byte[] pluginBits = File.ReadAllBytes(pluginPath);
				// The uid read from the file header is matched against each visible plugin's Id as
				// a decimal string, so uid 1234 matches Id "1234". The whole file is stored
				// deflated as the plugin's data.
				uint pluginUid = NativeSession.ReadHeaderVersion(pluginBits);

				// Find the matching plugin
				AudioDeviceInfo pluginInfo = HostController.GetInstance().GetCommandRouter().GetVisiblePlugins().FirstOrDefault(x => x.Id == String.Format("{0}", pluginUid));
				if (pluginInfo == null)
					throw new InvalidOperationException(String.Format(Localizer.Localize("Can't find plugin for '{0}'"), pluginUid));

				var plugin = new PluginHost();
				plugin.PluginPath = pluginInfo.Path;
				plugin.PluginData = DeflateHelper.Compress(pluginBits);
				plugin.SetRunMode(Cantabile.RunMode.Running);
				plugin.SetName(m_Document.MakeUniquePluginName(pluginInfo.Name, plugin.PluginId));
				// Unlike the binary branch, this one adds no routes and does not load the instance
				// before inserting.
				m_Document.InsertItem(-1, plugin);
			}
		}
		catch (Exception x)
		{
			MessageBox.Error(x.Message);
		}
	}

	[CommandState("edit.undo")]
	private CommandState GetUndoState()
	{
		// Undo is disabled when the undo manager has nothing on top; the redo state below checks
		// the forward side the same way.
		if (!m_Document.GetUndoManager().HasTop())
			return CommandState.Disabled;
		else
			return CommandState.Default;
	}

	[CommandState("edit.redo")]
	private CommandState GetRedoState()
	{
		if (!m_Document.GetUndoManager().HasForward())
			return CommandState.Disabled;
		else
			return CommandState.Default;
	}

	[Command("edit.undo")]
	private void Undo()
	{
		ReversibleAction<RackDocument> action = m_Document.GetUndoManager().GetTop();
		// The items touched by the top action go through TrackTreeView.CanDeleteSelection first;
		// if that refuses, the undo is dropped without a message.
		if (action != null && !TrackTreeView.CanDeleteSelection(RackDocument.EnumerateItemsOf(action)))
			return;

		m_Document.GetUndoManager().PopScreen(m_Document);
	}

	[Command("edit.redo")]
	private void Redo()
	{
		ReversibleAction<RackDocument> action = m_Document.GetUndoManager().GetForward();
		// Redo checks the items of the forward action, using EnumerateItemsWith rather than
		// EnumerateItemsOf.
		if (action != null && !TrackTreeView.CanDeleteSelection(RackDocument.EnumerateItemsWith(action)))
			return;

		m_Document.GetUndoManager().GoForward(m_Document);
	}

	[CommandText("edit.undo")]
	private String GetUndoText()
	{
		// Null when there is nothing to undo; otherwise the action's name is formatted into the
		// localized menu text.
		if (m_Document.GetUndoManager().HasTop())
			return String.Format(Localizer.Localize(Strings.Menu_Undo), m_Document.GetUndoManager().GetTopName());
		else
			return null;
	}

	[CommandText("edit.redo")]
	private String GetRedoText()
	{
		if (m_Document.GetUndoManager().HasForward())
			return String.Format(Localizer.Localize(Strings.Menu_Redo), m_Document.GetUndoManager().GetForwardName());
		else
			return null;
	}

	[Command("insert.plugin")]
	private void InsertPlugin()
	{
		ShowPage(ViewPage.Main);

		PluginSelectorDialog dlg = new PluginSelectorDialog(HostController.GetInstance().GetCommandRouter());
		if (!dlg.DoModal())
			return;

		// The selected path goes through LoadPluginFile, so its extension rules and error
		// reporting apply.
		LoadPluginFile(dlg.GetSelectedPath());
	}

	public void InsertRack(String rackFile)
	{
		// Loads a rack file into the current document and rejects a file the document already
		// references.
		if (m_Document == null)
			return;

		ShowPage(ViewPage.Main);

		// Check it doesn't already exist
		if (m_Document.FindRackByFile(rackFile) != null)
		{
			MessageBox.Error(Strings.TabNameAlreadyExists);
			return;
		}

		// Make sure the hosting song also knows about the rack
		Rack rack = m_Document as Rack;
		// When this rack is hosted inside a song, the song loads the file first if it does not
		// already have it, so the song and this rack both hold that rack file.
		if (rack != null && rack.GetHostRack() != null)
		{
			SongProject song = rack.GetHostRack().GetHost() as SongProject;
			if (song != null && song.FindRackByFile(rackFile) == null)
			{
				song.LoadRackFile(rackFile);
			}
		}

		m_Document.LoadRackFile(rackFile);
	}

	[CommandState("insert.newRack")]
	[CommandState("insert.existingRack")]
	private CommandState GetInsertRackState()
	{
		// Shared by the new-rack and existing-rack commands: enabled only for a non-null
		// ordered-rack document.
		if (m_Document == null)
			return CommandState.Disabled;

		if (m_Document.IsOrderedRack())
			return CommandState.Enabled;

		return CommandState.Disabled;
	}

	[Command("insert.embeddedRack")]
	private void InsertEmbeddedRack()
	{
		ShowPage(ViewPage.Main);

		var rack = new Rack();
		m_Document.AddEmbeddedRack(rack);
	}

	[Command("insert.embeddedRackFromFile")]
	private void InsertEmbeddedRackFromFile()
	{
		// The file prompt comes before ShowPage, so cancelling leaves the current page selected;
		// InsertExistingRack switches the page before it prompts.
		String rackFile = PromptOpenRackFile();
		if (rackFile == null)
			return;

		ShowPage(ViewPage.Main);

		try
		{
			var rack = new Rack();
			// The rack takes the chosen path through RenameRack and the file name without
			// extension as its display name before it is embedded; errors go to a message box.
			rack.RenameRack(rackFile);
			rack.SetName(Path.GetFileNameWithoutExtension(rackFile));

			m_Document.AddEmbeddedRack(rack);
		}
		catch (Exception x)
		{
			MessageBox.Error(x.Message);
		}
	}

	[Command("insert.newRack")]
	private void InsertNewRack()
	{
		ShowPage(ViewPage.Main);

		NewFileDialog dlg = new NewFileDialog();
		if (!dlg.DoModal())
			return;

		InsertRack(dlg.BuildFilePath());
	}

	/// <summary>
	/// Shared open prompt for rack files, starting in the racks folder, that returns null on
	/// cancel; unlike PromptSaveRackFile it checks neither the suffix nor the open racks.
	/// </summary>
	internal static String PromptOpenRackFile()
	{
		// Prompt for file
		FileDialog rackPrompt = new FileDialog()
		{
			LoadFileTypes = new String[] { Localizer.Localize(Strings.RackFilePattern), Constants.RackFileExtension },
			Directory = HostController.GetInstance().GetRacksFolder()
		};
		if (!rackPrompt.PromptOpen())
			return null;

		return rackPrompt.FileName;
	}

	[Command("insert.existingRack")]
	private void InsertExistingRack()
	{
		ShowPage(ViewPage.Main);

		String rackFile = PromptOpenRackFile();
		if (rackFile == null)
			return;

		InsertRack(rackFile);
	}

	[Command("insert.mediaPlayer")]
	private void InsertMediaPlayer()
	{
		ShowPage(ViewPage.Main);

		// Create a new instance
		MediaPlayerRack newObj = new MediaPlayerRack();
		newObj.SetName(m_Document.MakeUniqueName(Cantabile.Racks.RoutableObjectKind.MediaPlayer, Strings.MediaPlayerName, 1, true));
		newObj.AddDefaultPorts();

		// Route the player to the output ports
		String file = newObj.GetBackupPorts(false).FirstOrDefault();
		if (file != null)
		{
			// SingleOrDefault yields null when the document has no output block and throws when it
			// has more than one.
			OutputPortsBlock dest = m_Document.GetObjects().OfType<OutputPortsBlock>().SingleOrDefault();
			MidiRoutingPlugin defaultPlugin = HostController.GetInstance().GetAudioEngine().AudioOutputPorts.FirstOrDefault(x => x.Default);
			if (defaultPlugin != null && dest != null)
			{
				AudioRouteObject route = new AudioRouteObject();
				route.SetFile(file);
				route.SetTargetKind(dest.GetRoutableKind());
				route.SetTargetName(dest.ReadName());
				// The route names its target block by kind and name and the output port by name,
				// rather than holding references to them.
				route.SetPluginName(defaultPlugin.Name);

				newObj.GetRoutes().Add(route);
			}
		}

		// Add
		m_Document.InsertItem(-1, newObj);
	}

	[Command("insert.Binding")]
	private void InsertBinding()
	{
		ShowPage(ViewPage.Bindings);

		BindingsPanel.AddEmptyRow();
	}

	[Command("insert.LearnBinding")]
	private void LearnBinding()
	{
		ShowPage(ViewPage.Bindings);

		// Switches to the bindings page before opening the item editor, so the editor appears over
		// the visible list.
		BindingsPanel.ShowItemEditor();
	}

	[Command("insert.showNote")]
	private void InsertShowNote()
	{
		ShowPage(ViewPage.ShowNotes);
		GetNotesPanel().AddNewItem();
	}

	[CommandState("insert.showNote")]
	private CommandState GetInsertShowNoteState()
	{
		// Show notes can be inserted only while a SongProject is being edited.
		if (m_Document is SongProject)
			return CommandState.Enabled;
		else
			return CommandState.Disabled;
	}

	[Command("view.Main")]
	private void ViewMain()
	{
		ShowPage(ViewPage.Main);
	}

	[Command("view.showNotes")]
	private void ViewShowNotes()
	{
		ShowPage(ViewPage.ShowNotes);
	}

	[Command("view.Bindings")]
	private void ViewBindings()
	{
		ShowPage(ViewPage.Bindings);
	}

#region State Changing Commands

	private static Boolean IsEvent(String buttonId)
	{
		// A buttonId ending in Instant selects the event form of the state move, so
		// "control.nextStateInstant" gives true and "control.nextState" gives false.
		return buttonId.EndsWith("Instant");
	}

	[Command("control.nextStateInstant")]
	[Command("control.nextState")]
	private void NextState(String buttonId)
	{
		if (m_Document == null)
			return;

		// Moves one state forward and wraps past the end only when the document says so; the
		// previous-state command passes -1 the same way.
		m_Document.MoveState(1, IsEvent(buttonId), m_Document.ShouldWrapStates(), true);
	}

	[Command("control.previousState")]
	[Command("control.previousStateInstant")]
	private void PreviousState(String buttonId)
	{
		if (m_Document == null)
			return;

		m_Document.MoveState(-1, IsEvent(buttonId), m_Document.ShouldWrapStates(), true);
	}

	[Command("control.firstState")]
	[Command("control.firstStateInstant")]
	private void FirstState(String buttonId)
	{
		if (m_Document != null)
		{
			// Jumps to the first state; the last-state command mirrors this at the other end.
			m_Document.ActivateFirstState(IsEvent(buttonId), true);
		}
	}

	[Command("control.lastState")]
	[Command("control.lastStateInstant")]
	private void LastState(String buttonId)
	{
		if (m_Document != null)
		{
			m_Document.ActivateLastState(IsEvent(buttonId), true);
		}
	}

#endregion

	[CommandState("file.save")]
	public CommandState GetSaveState()
	{
		// Saving is disabled only for racks that have a parent rack; songs and top-level racks
		// stay enabled.
		Rack rack = m_Document as Rack;
		if (rack != null && rack.HasParentRack())
			return CommandState.Disabled;
		else
			return CommandState.Enabled;
	}

	[CommandState("file.saveAs")]
	public CommandState GetSaveAsState()
	{
		// Without the SaveRackAs feature, save-as is disabled for every Rack document while songs
		// stay enabled.
		if (!AppInfo.HasEdition(FeatureFlag.SaveRackAs))
		{
			Rack rack = m_Document as Rack;
			if (rack != null)
				return CommandState.Disabled;
		}

		return CommandState.Enabled;
	}

	[CommandText("file.save")]
	public String GetSaveText()
	{
		Rack rack = m_Document as Rack;
		// Returns null text for songs and child racks; top-level racks get the rack-file or
		// rack-player wording depending on IsAdaRack.
		if (rack == null)
			return null;

		if (rack.HasParentRack())
			return null;

		if (m_Document.IsAdaRack())
			return Localizer.Localize(Strings.Menu_Save_RackFile);
		else
			return Localizer.Localize(Strings.Menu_Save_RackPlayerFile);
	}

	[CommandText("file.saveAs")]
	public String GetSaveAsText()
	{
		if (m_Document != null)
		{
			if (m_Document.IsAdaRack())
				return Localizer.Localize(Strings.Menu_SaveAs_RackFile);
			else
				return Localizer.Localize(Strings.Menu_SaveAs_RackPlayerFile);
		}
		return null;
	}

	[CommandText("file.saveCopyAs")]
	public String GetSaveCopyAsText()
	{
		if (m_Document != null)
		{
			if (m_Document.IsAdaRack())
				return Localizer.Localize(Strings.Menu_SaveCopyAs_RackFile);
			else
				return Localizer.Localize(Strings.Menu_SaveCopyAs_RackPlayerFile);
		}
		return null;
	}

	[Command("file.save")]
	public void Save()
	{
		// Songs go through SongSaver, a top-level rack is written back to its own path, and child
		// racks are skipped silently; only the rack write is wrapped in the error message box.
		SongProject song = m_Document as SongProject;
		if (song != null)
		{
			SongSaver.SaveDocument(song);
			return;
		}

		try
		{
			Rack rack = m_Document as Rack;
			if (rack != null && rack.HasNoParentRack())
			{
				rack.SaveAs(rack.GetFilePath(), true);
			}
		}
		catch (Exception ex)
		{
			MessageBox.Error(ex.Message);
		}
	}

	[Command("file.saveAs")]
	public void SaveAs()
	{
		// The global rack is refused and a rack without a host is ignored; the user picks the
		// target through PromptSaveRackFile.
		SongProject song = m_Document as SongProject;
		if (song != null)
		{
			SongSaver.SaveDocumentAs(song, false);
			return;
		}

		Rack rack = m_Document as Rack;
		if (rack == null)
			return;

		if (rack == HostController.GetInstance().GetGlobalRack())
		{
			MessageBox.Information(Strings.CantSaveGlobalRackAs);
			return;
		}

		RackHost2 host = rack.GetHostRack();
		if (host == null)
			return;

		// Prompt for name
		String newRackFilePath = PromptSaveRackFile(rack.GetFilePath());
		if (newRackFilePath == null)
			return;

		// Save
		try
		{
			// PromptSaveRackFile returns the same string when the user keeps the current name, so
			// this equality catches that case and saves in place; the early return skips the focus
			// and rack-list selection below.
			if (rack.GetFilePath() == newRackFilePath)
			{
				// Immediate save
				rack.SaveAs(rack.GetFilePath(), true);
				return;
			}

			// Save
			rack.SaveAs(newRackFilePath, true);

			// Point the host at the newly saved file
			host.ReloadRack(false, () =>
			{
				// The reload callback clears the embedded rack and points the host at the new
				// file, so the reload reads the copy that was just saved.
				host.EmbeddedRack = null;
				host.RackFile = newRackFilePath;
			});

			// Edit the reloaded rack
			SetDocument(host.GetLoadedRack());
		}
		catch (Exception ex)
		{
			MessageBox.Error(ex.Message);
		}

		// Take focus
		TakeFocus();

		// Highlight the saved document to point out to user the name was changed
		SuperviewOfType<WorkspaceLayout>().GetInspectorPanel().GetRackList().SelectItem(host.GetLoadedRack());
	}

	[Command("file.saveCopyAs")]
	public void SaveCopyAs()
	{
		// Songs use SongSaver with the copy flag true; a rack is written to the new file with
		// false as the second SaveAs argument, and the view keeps editing the original.
		SongProject song = m_Document as SongProject;
		if (song != null)
		{
			SongSaver.SaveDocumentAs(song, true);
			return;
		}

		Rack rack = m_Document as Rack;
		if (rack == null)
			return;

		String name = PromptSaveRackFile(rack.GetFilePath());
		if (name == null)
			return;

		try
		{
			rack.SaveAs(name, false);
		}
		catch (Exception ex)
		{
			MessageBox.Error(ex.Message);
		}
	}

	[CommandState("file.revert")]
	public CommandState GetRevertState()
	{
		// Revert needs a file path, so a document that was never saved stays disabled.
		if (m_Document != null && !String.IsNullOrEmpty(m_Document.GetFilePath()))
			return CommandState.Enabled;
		else
			return CommandState.Disabled;
	}

	[CommandText("file.revert")]
	public String GetRevertText()
	{
		if (m_Document == null || String.IsNullOrEmpty(m_Document.GetFilePath()))
			return null;

		if (m_Document.IsAdaRack())
			return Localizer.Localize(Strings.Menu_LoadFromFile);
		else
			return Localizer.Localize(Strings.Menu_LoadFromRackPlayerFile);
	}

	[Command("file.revert")]
	public void Revert()
	{
		String filePath = m_Document.GetFilePath();
		if (String.IsNullOrEmpty(filePath))
			return;

		// Prompt for discard changes
		if (m_Document.IsModifiedFlag() && !MessageBox.PromptYesNo(String.Format(Strings.DiscardChangesOnRevert, m_Document.GetFilePath())))
			return;

		// Reload
		try
		{
			// Ordered racks are reverted by reloading the whole song through the host controller;
			// any other document is treated as a Rack and reloaded on its host.
			if (m_Document.IsOrderedRack())
			{
				HostController.GetInstance().ReloadSong();
			}
			else
			{
				LoadFromFile(m_Document as Rack);
			}
		}
		catch (Exception ex)
		{
			MessageBox.Error(ex.Message);
		}
	}

	/// <summary>
	/// Reloads a rack from disk on its host and points the view at the result. The rack is
	/// duplicated in the document store before the host check. The reload runs inside a store
	/// scope, and its callback replaces the old rack with null.
	/// </summary>
	private void LoadFromFile(Rack rack)
	{
		HostController.GetInstance().GetDocumentStore().DuplicateItem(rack);

		RackHost2 host = rack.GetHostRack();
		if (host == null)
			return;

		try
		{
			using (HostController.GetInstance().GetDocumentStore().BeginScope())
			{
				// Reload the rack file and replace the stored rack
				host.ReloadRack(true, () => HostController.GetInstance().GetDocumentStore().ReplaceItem(rack, null));
			}

			// Re-initializes UI
			SetDocument(host.GetLoadedRack());
		}
		catch (Exception x)
		{
			MessageBox.Error(x.Message);
		}

		TakeFocus();
		// Runs even after a failed reload, selecting whatever the host now reports as loaded.
		SuperviewOfType<WorkspaceLayout>().GetInspectorPanel().GetRackList().SelectItem(host.GetLoadedRack());
	}

	[CommandText("file.options")]
	public String GetOptionsText()
	{
		if (m_Document.IsAdaRack())
			return Localizer.Localize(Strings.Menu_RackOptions);
		else
			return Localizer.Localize(Strings.Menu_RackPlayerOptions);
	}

	[CommandState("file.options")]
	public CommandState GetOptionsState()
	{
		// Options are closed to child racks, both in this menu state and again inside ShowOptions.
		if (m_Document is Rack && (m_Document as Rack).HasParentRack())
			return CommandState.Disabled;
		else
			return CommandState.Enabled;
	}

	[Command("file.options")]
	public void ShowOptions()
	{
		if (m_Document is Rack && (m_Document as Rack).HasParentRack())
			return;

		ModifiedBehaviourDialog dlg = new ModifiedBehaviourDialog(m_Document);
		dlg.DoModal();
	}

	RackDocument IDocumentHost.GetDocument()
	{
		return m_Document;
	}

	string ITitled.GetTitle()
	{
		// Fixed title string that does not depend on the document.
		return "EditRack";
	}

	[Command("edit.trimRackOfUnusedPluginPorts")]
	public void TrimUnusedPorts()
	{
		// The predicate accepts every connection, so all connections of the document are offered;
		// when there are none, an information box is shown instead of the dialog.
		List<ConnectionItem> conns = ConnectionCollector.CollectConnections(m_Document, x => true);
		if (conns.Count == 0)
		{
			MessageBox.Show(Localizer.Localize(Strings.TrimBackendPluginsNoneFound), MessageBox.Button.OK, MessageBox.Icon.Information);
			return;
		}

		ItemSelectionDialog2 dlg = new ItemSelectionDialog2(m_Document, conns);
		dlg.DoModal();
	}

	private void OnBackClicked()
	{
		// Delegates to the enclosing RackSplitView; the arrow is visible only for Ada racks.
		SuperviewOfType<RackSplitView>().NavigateBack();
	}

	private void ToggleZoom()
	{
		RackSplitView view = SuperviewOfType<RackSplitView>();
		view.SetZoomed(!view.IsZoomed());
	}

	private void OnBackgroundRackChanged()
	{
		// While the global rack is shown, a new global rack replaces it, and if there is none the
		// current song is shown instead; SetDocument recomputes m_IsGlobalRack for whichever
		// document is shown.
		if (m_IsGlobalRack)
		{
			if (HostController.GetInstance().GetGlobalRack() != null)
			{
				SetDocument(HostController.GetInstance().GetGlobalRack());
				return;
			}
			SetDocument(HostController.GetInstance().GetCurrentSong());
		}
	}

	/// <summary>
	/// The zoom button is visible only in the mode set in SetDocument, so outside presses close a
	/// zoomed view only there.
	/// </summary>
	private void OnOutsidePress()
	{
		if (header_ZoomButton.Visible && SuperviewOfType<RackSplitView>().IsZoomed())
		{
			// Invokes the button's own click, ToggleZoom, which turns zoom off because it was on.
			header_ZoomButton.Click();
		}
	}

	/// <summary>
	/// Per-document snapshot kept in the document's user data between SetDocument calls; the
	/// routing and bindings states are whatever objects those panels return.
	/// </summary>
	private sealed class ViewState
	{
		public object RoutingState;
		public object BindingsState;
		public ViewPage PanelState;
	}
}

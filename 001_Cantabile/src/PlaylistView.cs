/*
 * Shows the current set list as a selectable list and keeps it in step with the host's set list.
 * The host's switched and modified events choose which SetListModel this view listens to and
 * refresh the header. The model's add, remove, move, update and history events are then mirrored
 * row by row into the ListView, which asks this class for row counts, heights and views because it
 * is the table's provider. A fuzzy find filter replaces the row source with a ranked list of
 * songs. While the filter is on, row indices no longer match playlist indices, so current-song
 * syncing, Ctrl+A and custom-property commands are switched off.
 */
using Cantabile;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GuiKit;
using GuiKit.DataTransfer;
using GuiKit.Composited;

public sealed partial class PlaylistView : LinearLayout, IListProvider, IListProviderWithMoveSupport, IProvideCommandTarget, IDocumentPanel, IDropHandler, ITitled, IListHost, AutoScrollSettings
{
	/// <summary>
	/// Null means no filter. SetFilter and PlaylistReloadData always change this together with
	/// filterResults.
	/// </summary>
	string filterString;
	/// <summary>
	/// Non-null only while a filter is active. Row n of the table is then filterResults[n] rather
	/// than playlist item n.
	/// </summary>
	List<SongEntry> filterResults;
	/// <summary>
	/// Stays null until OnSetListSwitched runs, so until then GetItemCount returns 0 and the table
	/// is empty.
	/// </summary>
	SetListModel currentPlaylist;
	ListView playlistTable;
	Label playlistHeader;
	Button actionsButton;
	SetListEditor customCommands;
	CommandDispatcher commandDispatcher;
	/// <summary>
	/// Built on first use by GetContextMenu and reused after that.
	/// </summary>
	Menu contextMenu;

	/// <summary>
	/// Builds the notice, the header bar and the table, then subscribes to host set-list events.
	/// The table's provider is set only after InitSubViews has created playlistTable.
	/// </summary>
	public PlaylistView(): base(Orientation.Vertical)
	{
		AutomationGroup = true;
		AutomationId = "playlistview";
		Width = -1;
		Height = -1;

		DropHandler = this;

		commandDispatcher = new CommandDispatcher(this);
		customCommands = new SetListEditor(this);

		var notice = new DismissibleNoticeView();
		notice.SetMessage(Localizer.Localize(StringTable2.cca(-1952182161)));
		notice.SetVisibilityFlags(16u);
		notice.SetUrl(StringTable2.cca(-1952182059));

		InitSubViews = new View[]
		{
			notice,

			new LinearLayout(Orientation.Horizontal)
			{
				Height = 22,
				Background = new Gradient(GuiTheme.SelectionColor, GuiTheme.SelectionTextColor, true),
				InitSubViews = new View[]
				{
					playlistHeader=new Button(Localizer.Localize("{0}"))
					{
						Width=-1,
						Height=-1,
						Gravity=Gravity.Left | Gravity.CenterY,
						Multiline=false,
						Padding=new EdgeInsets(3,0,0,0),
						Font=GuiTheme.DefaultFont,
						TextColor=GuiTheme.SuccessColor,
						TrackPopup=ShowPlaylistPicker,
					},

					// Buttons on right
					actionsButton = new Button(string.Empty)
					{
						Image = new SelectDrawable(
							new ImageDrawable(StringTable2.cca(-1952182115), Gravity.CenterX | Gravity.CenterY),
							new ImageDrawable(StringTable2.cca(-1952182087), Gravity.CenterX | Gravity.CenterY),
							null, null, null, null, null, null, null),
						Width=22,
						Height=22,
						TakesFocus=false,
						TrackPopup=()=>
						{
							// The submenu is captured in a local so it can be filled after the
							// menu tree exists. The whole menu is rebuilt on every click, so the
							// recent-files entries reflect the list at the moment of opening.
							Menu recentMenu;
							var menu = new Menu(null)
							{
								InitItems = new MenuBase[]
								{
									new MenuItem(Localizer.Localize("Create &New Playlist"), "playlist.create"),
									new MenuSeparator(),
									new MenuItem(Localizer.Localize("Save Playlist"), "playlist.save"),
									new MenuItem(Localizer.Localize("Save Playlist As..."), "playlist.saveAs"),
									recentMenu = new Menu(Localizer.Localize("S&end Playlist To...")),
									new MenuSeparator(),
									new MenuItem(Localizer.Localize("Open Songs..."), "playlist.addSongs"),
									new MenuItem(Localizer.Localize("Open Setlist..."), "playlist.addSetlist"),
									new MenuItem(Localizer.Localize("Save Setlist As..."), "playlist.saveSetlist"),
									new MenuSeparator(),
									new MenuItem(Localizer.Localize("Check All"), "playlist.check"),
									new MenuItem(Localizer.Localize("Check Selected"), "playlist.checkSelected"),
									new MenuItem(Localizer.Localize("Uncheck All"), "playlist.uncheck"),
									new MenuItem(Localizer.Localize("Uncheck Selected"), "playlist.uncheckSelected"),
									new MenuSeparator(),
									new Menu(Localizer.Localize("Auto Scroll In Set List"))
									{
										InitItems=new MenuBase[]
										{
											new AutoScrollMenuItem(this, AutoScrollBehaviour.NearTop),
											new AutoScrollMenuItem(this, AutoScrollBehaviour.NearMiddle),
											new AutoScrollMenuItem(this, AutoScrollBehaviour.AwayFromEdges),
											new AutoScrollMenuItem(this, AutoScrollBehaviour.Visible),
										},
									},
									new MenuSeparator(),
									new MenuItem(Localizer.Localize("Copy"), "edit.copy"),
									new MenuItem(Localizer.Localize("Paste"), "edit.paste"),
								},
							};
							// Fills the "Send Playlist To" submenu from the shell's recent files,
							// and picking one opens that document.
							RecentFilesExtensions.BuildRecentMenu(AppHost.Shell.GetRecentFiles(), recentMenu, null, x => AppHost.Shell.OpenDocument(x, null));

							actionsButton.TrackPopupMenu(menu, Gravity.Bottom, PointerKind.Menu);
							return true;
						},
						TooltipInfo = new TooltipInfo("Playlist Actions", "PlaylistActions"),
					},
				},
			},
			playlistTable = new ListView()
			{
				Background = GuiTheme.ButtonFaceColor,
				Width=-1,
				Height=-1,
				VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar,
				HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar,
				MultiSelect = true,
				InsertMarkerView = GuiTheme.CreateDivider(),
			},
		};

		// Assigned after the table is constructed, because GetItemCount and the other provider
		// calls read currentPlaylist and the filter state.
		playlistTable.Provider = this;

		// Switch events re-hook the model's handlers, while modify events only rewrite the header
		// text.
		HostController.GetInstance().AddSetListSwitchedHandler(OnSetListSwitched);

		// Set up for changes to playlist title
		HostController.GetInstance().AddSetListModifiedHandler(CurrentPlaylistPathChanged);

		Tag = new IndexSelection(new int[] { 16, 18, 4, 6 });
	}

	/// <summary>
	/// Removes this view's model and history handlers from the passed set list, then attaches them
	/// to whatever the host now reports as current. It then reloads the rows with the filter
	/// cleared.
	/// </summary>
	void OnSetListSwitched(SetListModel p)
	{
		// Unhook old playlist
		if (p != null)
		{
			p.RemoveSongAddedHandler(PlaylistInsertedItem);
			p.RemoveSongRemovedHandler(PlaylistRemovingItem);
			p.RemoveSongMovedHandler(PlaylistItemMoved);
			p.RemoveSongUpdatedHandler(PlaylistItemChanged);
			p.RemoveStateChangedHandler(PlaylistChanged);
			p.RemoveContentsChangedHandler(PlaylistContentsChanged);
			p.RemoveCurrentSongChangedHandler(CurrentSongChanged);

			p.GetHistory().RemoveChanging(PlaylistChanging);
			p.GetHistory().RemoveChanged(PlaylistChanged_Post);
		}

		// Update local
		currentPlaylist = HostController.GetInstance().GetCurrentSetList();

		// Hook up new playlist
		if (currentPlaylist != null)
		{
			currentPlaylist.AddSongAddedHandler(PlaylistInsertedItem);
			currentPlaylist.AddSongRemovedHandler(PlaylistRemovingItem);
			currentPlaylist.AddSongMovedHandler(PlaylistItemMoved);
			currentPlaylist.AddSongUpdatedHandler(PlaylistItemChanged);
			currentPlaylist.AddStateChangedHandler(PlaylistChanged);
			currentPlaylist.AddContentsChangedHandler(PlaylistContentsChanged);
			currentPlaylist.AddCurrentSongChangedHandler(CurrentSongChanged);

			currentPlaylist.GetHistory().AddChanging(PlaylistChanging);
			currentPlaylist.GetHistory().AddChanged(PlaylistChanged_Post);
		}

		PlaylistReloadData();
		// Only a non-empty list gets its first row selected. An empty list shows just the
		// "(empty)" row with nothing selected.
		if (currentPlaylist != null && currentPlaylist.GetSongs().Count > 0)
		{
			playlistTable.MoveCurrentItem(0, SelectMode.Select, true);
		}

		SourceFilesDialog.RefreshInstance();
	}

	/// <summary>
	/// Uses the file name without its extension in a localized format when the set list has a path.
	/// With no set list or no path, it falls back to a fixed localized text.
	/// </summary>
	void CurrentPlaylistPathChanged()
	{
		var setList = HostController.GetInstance().GetCurrentSetList();
		if (setList != null && setList.GetFilePath() != null)
		{
			playlistHeader.Text = string.Format(Localizer.Localize(StringTable2.cca(-1952181803)), Path.GetFileNameWithoutExtension(setList.GetFilePath()));
			return;
		}
		playlistHeader.Text = Localizer.Localize(StringTable2.cca(-1952181824));
	}

	/// <summary>
	/// Callback for the find input. It ranks songs by FuzzyMatcher score and keeps only those
	/// scoring above 0, best first, and group items are dropped by OfType. OrderByDescending is
	/// stable, so equal scores keep playlist order. Null or empty text removes the filter and
	/// restores selection of the current song.
	/// </summary>
	void SetFilter(string strFilter)
	{
		// Input equal to this string-table entry leaves the filter as it is.
		if (strFilter == StringTable2.cca(-1952167919))
			return;

		// Normalising "" to null lets the equality check below treat clearing an already clear
		// filter as no change.
		if (string.IsNullOrEmpty(strFilter))
			strFilter = null;

		if (filterString == strFilter)
			return;

		// Without a set list the request is dropped and filterString is not updated.
		if (currentPlaylist == null)
			return;

		filterString = strFilter;

		if (filterString != null)
		{
			filterResults = currentPlaylist.GetSongs()
							.OfType<SongEntry>()
							.Select(x => new Pair<SongEntry, double>(x, FuzzyMatcher.Score(x.GetSongName(), filterString)))
							.Where(o => o.GetSecond() > 0)
							.OrderByDescending(r => r.GetSecond())
							.Select(w => w.GetFirst())
							.ToList();
		}
		else
		{
			filterResults = null;
		}

		// Filtered mode selects the best match. Unfiltered mode goes back to the playing song,
		// since SelectCurrentSong ignores calls while filtered.
		playlistTable.ReloadData();

		if (filterResults != null)
		{
			if (filterResults.Count > 0)
				playlistTable.MoveCurrentItem(0, SelectMode.Select, true);
		}
		else
		{
			SelectCurrentSong();
		}
	}

	/// <summary>
	/// Enter with exactly one selected row makes that song current, and the key is always consumed
	/// there, even when the selection is not single. Ctrl+A is handled only when unfiltered, and it
	/// then still passes to the base class.
	/// </summary>
	protected override void OnSubViewKeyEvent(View view, Key key)
	{
		if (key.EventKind == KeyEventKind.Down)
		{
			// Enter key
			if (key.KeyCode == 13)
			{
				// Only handle single selections in the list
				if (playlistTable.SelectedItems.Count() == 1)
				{
					if (filterResults != null)
					{
						// In filtered mode the selected row index is a position in filterResults,
						// not in the playlist.
						SetPlaylistItemSelection(filterResults[playlistTable.SelectedItems.First()]);
					}
					else
					{
						// When the selected row is the trailing "(empty)" row, the result is
						// negative and SetPlaylistItemSelection(null) opens the add-songs flow. A
						// group row is ignored.
						var n = GetCommands().GetSingleSelectedIndex();
						if (n >= 0)
						{
							var item = currentPlaylist.GetSongs()[n];
							if (item is SongEntry song)
							{
								SetPlaylistItemSelection(song);
							}
						}
						else
						{
							SetPlaylistItemSelection(null);
						}
					}
				}
				return;
			}

			// Ctrl+A
			if (filterResults == null && key.CharCode == 'A' && Keyboard.IsKeyPressed(17) && currentPlaylist != null)
			{
				// Select all
				if (currentPlaylist.GetSongs().Count > 0)
				{
					// Selects from the first row to the last song and extends, so the trailing
					// "(empty)" row is left out. For example, with 5 songs the range is rows 0
					// through 4.
					playlistTable.MoveCurrentItem(0, SelectMode.Select, true);
					playlistTable.MoveCurrentItem(currentPlaylist.GetSongs().Count - 1, SelectMode.Extend, true);
				}
			}
		}

		base.OnSubViewKeyEvent(view, key);
	}

	/// <summary>
	/// Null, as sent by the empty row, means "add songs". Otherwise the model is asked to make the
	/// item current, with "Change Selection" as the label.
	/// </summary>
	void SetPlaylistItemSelection(ColoredItemBase item)
	{
		if (item == null)
		{
			GetCommands().AddSongsToSetList();
			return;
		}

		var song = item as SongEntry;
		currentPlaylist.RequestSetCurrent(ItemActionKind.Select, song, false, "Change Selection");
	}

	/// <summary>
	/// The model's index events are applied directly as table row indices, which holds in
	/// unfiltered mode. PlaylistChanging clears the filter before history-driven changes.
	/// </summary>
	void PlaylistInsertedItem(int n, ColoredItemBase obj)
	{
		playlistTable.InsertItem(n);
	}
	void PlaylistRemovingItem(int n, ColoredItemBase item)
	{
		playlistTable.DeleteItem(n);
	}
	void PlaylistItemMoved(int from, int to)
	{
		playlistTable.MoveItem(from, to);
	}
	void PlaylistItemChanged(int n, ColoredItemBase obj)
	{
		playlistTable.ReloadItem(n);
	}
	/// <summary>
	/// Redraws only the current song's row, and only if that row has a realized view.
	/// FindActiveItem returns null for rows that are not on screen.
	/// </summary>
	void PlaylistChanged()
	{
		var i = currentPlaylist.GetSongs().IndexOf(currentPlaylist.GetCurrent());
		if (i >= 0)
		{
			var v = playlistTable.FindActiveItem<TrackRowView>(i);
			if (v != null)
			{
				v.UpdateText();
			}
		}
	}
	/// <summary>
	/// Clears the filter fields directly instead of through SetFilter, so no reselection happens
	/// here.
	/// </summary>
	void PlaylistReloadData()
	{
		filterString = null;
		filterResults = null;
		playlistTable.ReloadData();
	}
	/// <summary>
	/// Any change of focus presence cancels the quick controller mode, which also ends a find input
	/// begun by Find.
	/// </summary>
	public override void OnFocusPresenceChanged()
	{
		AppHost.Shell.QuickController.SetMode(QuickControllerAction.None);
		base.OnFocusPresenceChanged();
	}
	void PlaylistContentsChanged()
	{
		PlaylistReloadData();
	}
	/// <summary>
	/// Clears any filter, unmarks the previous song's row while it is still findable by index, and
	/// then marks and selects the new current song.
	/// </summary>
	void CurrentSongChanged(int n, ColoredItemBase previous)
	{
		AppHost.Shell.QuickController.SetMode(QuickControllerAction.None);
		SetFilter(null);
		if (previous != null)
		{
			var v = playlistTable.FindActiveItem<TrackRowView>(currentPlaylist.GetSongs().IndexOf(previous));
			if (v != null)
			{
				v.SetActive(false);
			}
		}
		SelectCurrentSong();
	}
	/// <summary>
	/// Does nothing while filtered, because the index below is a playlist index and would address
	/// the wrong filtered row. It scrolls according to the auto-scroll setting before selecting.
	/// </summary>
	void SelectCurrentSong()
	{
		if (filterResults != null)
			return;

		var song = currentPlaylist.GetCurrent();
		if (song != null)
		{
			int index = currentPlaylist.GetSongs().IndexOf(song);
			AutoScrollHelper.ScrollToBehaviour(GetAutoScrollBehaviour(), playlistTable, index);
			var v = playlistTable.FindActiveItem<TrackRowView>(index);
			if (v != null)
			{
				v.SetActive(true);
			}
			playlistTable.MoveCurrentItem(index, SelectMode.Select, true);
		}
	}
	/// <summary>
	/// Pairs with PlaylistChanged_Post around each history change. The filter is dropped first so
	/// that row indices equal playlist indices while updates are batched.
	/// </summary>
	void PlaylistChanging()
	{
		SetFilter(null);
		playlistTable.StartUpdates();
	}
	void PlaylistChanged_Post()
	{
		playlistTable.EndUpdates();
		// The selection follows the last update only when the table has focus presence.
		if (playlistTable.FocusPresence != Presence.None)
		{
			playlistTable.UpdateSelectionToLastUpdate();
		}
		SourceFilesDialog.RefreshInstance();
	}
	public void SetList(ListView list)
	{
	}

	// IListProvider Impl
	public int GetItemCount()
	{
		// Unfiltered mode adds one row for the trailing "(empty)" row. For example, 3 songs give 4
		// rows and row 3 is the empty row. Filtered mode has no empty row.
		if (currentPlaylist == null)
			return 0;
		if (filterResults == null)
		{
			return currentPlaylist.GetSongs().Count + 1;
		}
		else
		{
			return filterResults.Count;
		}
	}

	public bool IsHeaderItem(int index)
	{
		return false;
	}

	/// <summary>
	/// Uses the item's own drawable normally and the selected-row gradient in the selected states.
	/// </summary>
	static IDrawable BgDrawable(IDrawable z)
	{
		return new SelectDrawable(z, null, GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient, null, null, GuiTheme.SelectedRowGradient);
	}

	/// <summary>
	/// Reuses a recycled row of the right type when the table offers one. Unfiltered rows past the
	/// last song show the empty row, and any item that is neither a SongEntry nor a TitledSetting
	/// throws NotSupportedException.
	/// </summary>
	public View GetItemView(int item)
	{
		if (filterResults != null)
		{
			var row = playlistTable.GetReusableView<TrackRowView>() ?? new TrackRowView();
			var song = filterResults[item];
			row.BindTrack(song, currentPlaylist.GetCurrent() == song);
			return row;
		}
		else
		{
			if (item >= currentPlaylist.GetSongs().Count)
			{
				var row = playlistTable.GetReusableView<TrackRowView>() ?? new TrackRowView();
				row.ShowEmpty();
				return row;
			}
			else
			{
				var i = currentPlaylist.GetSongs()[item];
				if (i is SongEntry)
				{
					var row = playlistTable.GetReusableView<TrackRowView>() ?? new TrackRowView();
					var song = (SongEntry)i;
					row.BindTrack(song, currentPlaylist.GetCurrent() == song);
					return row;
				}
				if (i is TitledSetting)
				{
					var row = playlistTable.GetReusableView<GroupRowView>() ?? new GroupRowView();
					var group = (TitledSetting)i;
					row.SetGroup(group);
					return row;
				}

				throw new NotSupportedException();
			}
		}
	}

	/// <summary>
	/// Filtered rows are all songs and are 28. Otherwise heights use playlist indices. Group rows
	/// are 22 and song rows and the empty row are 28.
	/// </summary>
	public double GetItemHeight(int n)
	{
		// Returns 0 while no set list is attached, which matches GetItemCount returning 0.
		if (currentPlaylist == null)
			return 0;
		if (filterResults != null)
			return 28;
		if (n >= currentPlaylist.GetSongs().Count)
		{
			return 28;
		}
		if (currentPlaylist.GetSongs()[n] is TitledSetting)
		{
			return 22;
		}
		return 28;
	}
	public void OnItemClicked(int n, PointerKind b)
	{
	}

	/// <summary>
	/// Prepares a new SongEntry that uses the host's current song file, when there is one, and the
	/// next free banked program number among the existing items. It then edits that entry in a
	/// modal PathSelectionDialog.
	/// </summary>
	public void ShowTrackInfo()
	{
		if (currentPlaylist == null)
			return;

		var song = new SongEntry();
		var currentSong = HostController.GetInstance().GetCurrentSong();
		if (currentSong != null)
			song.SetSongFile(currentSong.GetFilePath());
		song.SetBankedProgramNumber(ProgramNumberConverter.GetNextProgramNumber(currentPlaylist.GetPlaylistItems().Select(x => x.GetBankedProgramNumber())));

		var dlg = new PathSelectionDialog(currentPlaylist, song);
		dlg.DoModal();
	}

	/// <summary>
	/// "playlist" and "playlistOrLibrary" commands always go to the dispatcher. Other command
	/// targets come from the SetListEditor, and they are refused while a filter is active.
	/// </summary>
	public ICommandTarget GetCommandTarget(string strTargetType)
	{
		if (strTargetType == "playlist" || strTargetType=="playlistOrLibrary")
			return commandDispatcher;

		// Don't support editing custom properties when filtered
		if (filterResults != null)
			return null;

		return customCommands.GetCommandTarget();
	}

	public SetListEditor GetCommands()
	{
		return customCommands;
	}

	/// <summary>
	/// A menu opened from the keyboard has no point, so it is placed at x 120 on the vertical
	/// centre of the current row. With no current row either, it falls back to (5, 5).
	/// </summary>
	public override void OnContextMenu(PointerKind type, View source, Vector? point)
	{
		if (!point.HasValue && playlistTable.CurrentItem != -1)
		{
			var r = playlistTable.ListLayout.GetItemRect(playlistTable.CurrentItem);
			point = new Vector(120, playlistTable.ContentView.ConvertCoordsTo(this, r.Center).Y);
		}


		var menu = GetContextMenu();
		TrackPopupMenu(menu, point ?? new Vector(5, 5), type);
	}

	Menu GetContextMenu()
	{
		if (contextMenu == null)
		{
			contextMenu = new Menu(null)
			{
				InitItems = new MenuBase[]
				{
					new MenuItem(Localizer.Localize("Create &New Playlist"), "playlist.create"),
					new MenuItem(Localizer.Localize("&Open Songs..."), "playlist.addSongs"),
					new MenuItem(Localizer.Localize("Edit S&etlist..."), "playlist.openSetList"),
					new CommandMenuItem(customCommands, null, false, null),
					new MenuSeparator(),
					new MenuItem(Localizer.Localize("Check All"), "playlist.check"),
					new MenuItem(Localizer.Localize("Check Selected"), "playlist.checkSelected"),
					new MenuItem(Localizer.Localize("Uncheck All"), "playlist.uncheck"),
					new MenuItem(Localizer.Localize("Uncheck Selected"), "playlist.uncheckSelected"),
					new MenuSeparator(),
					new MenuItem(Localizer.Localize("Enable/Disable Checked Songs"), "playlist.enableDisableChecked"),
					new MenuItem(Localizer.Localize("Enable/Disable Unchecked Songs"), "playlist.enableDisableUnchecked"),
					new MenuSeparator(),
					new MenuItem(Localizer.Localize("Save Playlist"), "playlist.save"),
					new MenuItem(Localizer.Localize("Save Playlist As..."), "playlist.saveAs"),
					new MenuItem(Localizer.Localize("Save Setlist As..."), "playlist.saveSetlist"),
					new MenuSeparator(),
					new MenuItem(Localizer.Localize("Select Songs To Remove..."), "playlist.selectSongsToRemove"),
					new MenuItem(Localizer.Localize("Remove Checked Songs"), "playlist.removeChecked"),
					new MenuItem(Localizer.Localize("Remove Unchecked Songs"), "playlist.removeUnchecked"),
					new MenuItem(Localizer.Localize("Remove All Songs"), "playlist.removeAll"),
					new MenuSeparator(),
					new MenuItem(Localizer.Localize("Select Current Song"), "playlist.selectCurrent"),
					new MenuItem(Localizer.Localize("Copy"), "edit.copy"),
					new MenuSeparator(),
					new PluginsMenuItem(),
				},
			};
		}
		return this.contextMenu;
	}

	/// <summary>
	/// Applies typed text to the single selected song only, and returns false for no selection,
	/// several selections or a group item. Text that ParseProgramNumber turns into a negative value
	/// raises a FormatException carrying a localized message.
	/// </summary>
	public bool AcceptTypedText(string programNumber)
	{
		var n = GetCommands().GetSingleSelectedIndex();
		if (n < 0)
			return false;

		var song = currentPlaylist.GetSongs()[n] as SongEntry;
		if (song == null)
			return false;

		var number = ProgramNumberConverter.ParseProgramNumber(programNumber);
		if (number < 0)
		{
			throw new System.FormatException(Localizer.Localize("Invalid channel name"));
		}

		currentPlaylist.InsertItem(song, number);

		return true;
	}


	/// <summary>
	/// Accepts a drag only if the file list holds at least one file whose extension is ".capo",
	/// compared without regard to case.
	/// </summary>
	DragAction IDropHandler.OnDragEnter(IDragOperation d)
	{
		if (d.DataBundle.QueryFormat(DataBundle.Format.FileList))
		{
			var files = d.DataBundle.GetData<FileList>(DataBundle.Format.FileList);
			if (files.Any(x => Path.GetExtension(x).ToLowerInvariant() == ".capo"))
			{
				return DragAction.Copy;
			}
		}
		return DragAction.None;
	}

	DragAction IDropHandler.OnDragOver(IDragOperation d)
	{
		// After a drag has been accepted on entry, every position reports Copy.
		return DragAction.Copy;
	}

	void IDropHandler.OnDragLeave()
	{
	}

	/// <summary>
	/// Adds only the ".capo" files from the dropped list and reports success whenever a file list
	/// was present.
	/// </summary>
	bool IDropHandler.OnDrop(IDragOperation d)
	{
		var files = d.DataBundle.GetData<FileList>(DataBundle.Format.FileList);
		if (files != null)
		{
			GetCommands().AddSongFiles(files.Where(x => Path.GetExtension(x).ToLowerInvariant() == ".capo"));
			return true;
		}

		return false;
	}

	string ITitled.GetTitle()
	{
		return "playlist";
	}

	SetListModel IListHost.GetSetList()
	{
		return currentPlaylist;
	}

	IEnumerable<int> IListHost.GetSelectedIndicies()
	{
		return playlistTable.SelectedItems;
	}

	/// <summary>
	/// With no selection, new items go at the end of the list. Otherwise they go at the first
	/// selected index.
	/// </summary>
	int IListHost.GetInsertLocation()
	{
		if (!playlistTable.SelectedItems.Any())
			return currentPlaylist.GetSongs().Count;

		return playlistTable.SelectedItems.First();
	}

	void IListHost.ReloadSong()
	{
		PlaylistReloadData();
	}

	void IListHost.CheckSetListLock()
	{
		AppHost.Shell.GetCommandRouter().ExecuteCommand("edit.copy", null);
	}

	/// <summary>
	/// Toggles the find input. The first call starts text input that feeds SetFilter, and the next
	/// call ends it.
	/// </summary>
	[Command("edit.find")]
	void Find()
	{
		var controller = AppHost.Shell.QuickController;
		if (controller.GetMode() == QuickControllerAction.None)
		{
			controller.BeginTextInput(SetFilter, Localizer.Localize("Find Songs"));
		}
		else
		{
			controller.SetMode(QuickControllerAction.None);
		}
	}

	/// <summary>
	/// Lists the set-list files in the host's set-lists folder, sorted by ordinal comparison that
	/// ignores case, in a popup under the header. Each file is shown without its extension, the
	/// current file is preselected, and choosing one calls OpenSetList.
	/// </summary>
	public bool ShowPlaylistPicker()
	{
		var files = FileSystemHelpers.EnumerateFilesSafe(HostController.GetInstance().GetSetListsFolder(), StringTable2.cca(-1952088229))
			.OrderBy(x => x, StringComparer.OrdinalIgnoreCase);

		var picker = new PopupListSelector<string>();
		picker.SetItemText(x => Path.GetFileNameWithoutExtension(x));
		picker.SetItemAction(OpenSetList);
		picker.AddItems(files);
		picker.SelectItem(currentPlaylist.GetFilePath());
		picker.SetFilterText(Localizer.Localize(StringTable2.cca(-1952181955)));
		picker.ShowPopup(playlistHeader, Gravity.Bottom);
		return true;
	}

	/// <summary>
	/// Asks to save the current set list first, and a refusal cancels the open. Any exception from
	/// the save or the open is shown in an error box instead of propagating.
	/// </summary>
	void OpenSetList(string path)
	{
		try
		{
			if (!GetCommands().ConfirmSetListSave())
				return;

			HostController.GetInstance().TryOpenSetList(path);
		}
		catch (Exception ex)
		{
			MessageBox.Error(ex.Message);
		}
	}

	/// <summary>
	/// A move is allowed if at least one index is a real song, so the trailing "(empty)" row alone
	/// cannot be dragged.
	/// </summary>
	bool IListProviderWithMoveSupport.CanMove(IEnumerable<int> indices)
	{
		if (currentPlaylist == null)
			return false;

		return indices.Any(x => x < currentPlaylist.GetSongs().Count);
	}

	bool IListProviderWithMoveSupport.CanMove(IEnumerable<int> indices, ref int insertPosition)
	{
		if (currentPlaylist == null)
			return false;

		// Dropping on or past the empty row clamps the target to the song count, which appends to
		// the end.
		if (insertPosition >= currentPlaylist.GetSongs().Count)
			insertPosition = currentPlaylist.GetSongs().Count;

		return true;
	}

	/// <summary>
	/// Moves the chosen items one at a time in index order, so they land together at insertPosition
	/// in their original order. A multi-item move is wrapped in a single history batch.
	/// </summary>
	void IListProviderWithMoveSupport.Move(IEnumerable<int> indices, int insertPosition)
	{
		var items = indices
			.Where(x => x < currentPlaylist.GetSongs().Count)
			.Select(x => currentPlaylist.GetSongs()[x])
			.ToList();

		if (items.Count > 1)
			currentPlaylist.GetHistory().BeginBatch(StringTable2.cca(-1952181973));

		foreach (var item in items)
		{
			// The item's index is looked up again on each pass, because earlier moves shift it.
			int from = currentPlaylist.GetSongs().IndexOf(item);
			int to = insertPosition;
			// Moving down, the target drops by one to allow for the item leaving its old slot. For
			// example, with a,b,c,d,e, moving rows 0 and 1 to 4 gives a from 0 to 3, then b from 0
			// to 3, which yields c,d,a,b,e.
			if (to > from)
				to--;

			currentPlaylist.MoveSong(from, to);

			// Moving up, the next item goes one slot after this one. For example, moving rows 1
			// and 3 to 0 gives 1 to 0 with the insert position becoming 1, then 3 to 1.
			if (from >= to)
				insertPosition++;
		}

		if (items.Count > 1)
			currentPlaylist.GetHistory().EndBatch();
	}

	public AutoScrollBehaviour GetAutoScrollBehaviour()
	{
		return AppHost.Shell.AutoScrollSetList;
	}

	/// <summary>
	/// Stores the setting on the shell and immediately scrolls the current song into place under
	/// the new rule.
	/// </summary>
	public void SetAutoScrollBehaviour(AutoScrollBehaviour value)
	{
		AppHost.Shell.AutoScrollSetList = value;
		if (currentPlaylist != null && playlistTable != null)
		{
			AutoScrollHelper.ScrollToBehaviour(GetAutoScrollBehaviour(), playlistTable, currentPlaylist.GetSongs().IndexOf(currentPlaylist.GetCurrent()));
		}
	}
}

/*
 * Adds a footer row whose button pops up a list of the owner's ports. A click on a port creates a
 * route to it and hands the route to the owner's host document through MoveRoute. Primary ports
 * become MIDI routes and backup ports become audio routes. SetOwner has to be called before the
 * popup opens, because the list builder and the click handler both dereference the owner; retiring
 * the view clears it again.
 */
using System.Linq;
using GuiKit;
using GuiKit.Composited;

public sealed class PopupMenuView : NavigableListRow, IRetirableView
{
	public PopupMenuView() : base(ViewKind.Footer)
	{
		ContentView = new RootLayout()
		{
			InitSubViews = new View[]
			{
				new LinearLayout(Orientation.Horizontal)
				{
					Gravity = Gravity.Left | Gravity.CenterVertical,
					MarginLeft = 27,
					InitSubViews = new View[] { new IconSpacerView(true) },
				},
				_addButton = new MenuButton(Localizer.Localize(StringTable2.GetString(-1952067514)))
				{
					ID = 6,
					TrackPopup = ShowPortList,
					MenuProvider = GetMenu,
					TooltipInfo = new TooltipInfo(Localizer.Localize(StringTable2.GetString(-1952067514)), Localizer.Localize(StringTable2.GetString(-1952067466))),
				},
			},
		};
		SubViews.Add(ContentView);
	}

	protected override void OnViewRetired()
	{
		// Drops the owner when the view is retired so the row keeps no reference to it; a later
		// SetOwner binds it again.
		_owner = null;
		base.OnViewRetired();
	}

	public void SetOwner(RoutableObject owner)
	{
		_owner = owner;
	}

	private void OnItemClicked(MenuItemData item)
	{
		Connection connection;
		if (item.IsRackItem)
		{
			var route = new MidiRoute();
			connection = route;
			// Whether the new MIDI route ignores the shared transpose comes from the owner's
			// IsNameAllowed check on the chosen port label.
			route.SetIgnoreSharedTranspose(_owner.IsNameAllowed(item.Label));
		}
		else
		{
			connection = new AudioRouteObject();
		}
		connection.SetPortName(item.Label);
		(_owner.GetHost() as RackDocument).MoveRoute(_owner, connection, -1);
	}

	private bool ShowPortList()
	{
		var list = new TextListView<MenuItemData>()
		{
			TextSelector = item => item.Label,
			ItemClickHandler = OnItemClicked,
		};
		// Primary ports are listed first and flagged IsRackItem, so clicking one builds a
		// MidiRoute; backup ports follow and build an AudioRouteObject.
		list.Items.AddRange(_owner.GetPrimaryPorts(true).Select(name => new MenuItemData() { IsRackItem = true, Label = name }));
		list.Items.AddRange(_owner.GetBackupPorts(true).Select(name => new MenuItemData() { IsRackItem = false, Label = name }));

		var popup = new ListPopup(Localizer.Localize(StringTable2.GetString(-1952067543)), list);
		popup.SetSelectedIndex(-1);
		popup.Anchor(_addButton, Gravity.Right);
		popup.Track();
		return true;
	}

	private static Menu GetMenu()
	{
		// The menu is built on the first request and cached in the static field, so every row
		// returns the same instance.
		if (s_menu == null)
		{
			s_menu = new Menu(null)
			{
				InitItems = new MenuBase[]
				{
					new MenuItem(Localizer.Localize(StringTable2.GetString(-1952066987)), StringTable2.GetString(-1952067000)),
				},
			};
		}
		return s_menu;
	}

	private sealed class MenuItemData
	{
		public bool IsRackItem;
		public string Label;
	}

	private Button _addButton;
	private RoutableObject _owner;
	private static Menu s_menu;
}

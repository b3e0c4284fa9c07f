/*
 * Edits a configuration's list of routes, each assigning a channel, a mix level and optional pan
 * and fade placements. Selecting a route loads its values into the editors while _loading is set,
 * so OnRouteEdited ignores those programmatic changes. User edits write straight back to the
 * selected route and refresh its list row. If a route's channel is not among the options, a null
 * placeholder is put at index 0 of the channel combo until the next selection change. ApplyChanges
 * validates the name and hands the edited list to the configuration.
 */
using Cantabile;
using GuiKit.Forms;
using System.Linq;

internal sealed partial class ChannelRouteDialog : GuiKit.Dialog
{
	/// <summary>
	/// True while a null placeholder sits at index 0 of _channelCombo. While it is there, combo
	/// indexes are shifted by one relative to _channelOptions.
	/// </summary>
	bool _placeholderInserted;
	AssignmentRecord _selectedRoute;
	/// <summary>
	/// Set while controls are filled from the selected route, so OnRouteEdited does not write those
	/// values back.
	/// </summary>
	bool _loading;
	IChannelCollection _channels;
	ConfigurationBase _configuration;
	object _context;
	KeyValuePair2[] _channelOptions;
	ListView<AssignmentRecord> _routeList;
	ComboBox<KeyValuePair2> _channelCombo;
	TextField _levelField;
	ComboBox<PanPlacement> _panCombo;
	ComboBox<FadePlacement> _fadeCombo;
	TextField _nameField;

	void AddRoute()
	{
		// With no channel options a route cannot be given a channel, so the user is told and
		// nothing is added.
		if (_channelOptions.Length == 0)
		{
			GuiKit.MessageBox.Information(Localizer.Localize(StringTable2.Get(-1952100562)));
			return;
		}

		AssignmentRecord route = _configuration.CreateRoute();
		route.AssignedChannel = _channelOptions[0].Key;
		// A new route starts on the first channel at level 1.0, which the level field shows as
		// 100.
		route.MixLevel = 1.0f;
		_routeList.Items.Add(route);
		_routeList.SelectedIndex = _routeList.Items.Count - 1;
		_routeList.SelectionChanged();
	}

	void RemoveRoute()
	{
		int index = _routeList.SelectedIndex;
		if (index >= 0)
		{
			_routeList.Items.RemoveAt(_routeList.SelectedIndex);
			// The same index is reselected, so the row that moved up into it becomes the
			// selection.
			_routeList.SelectedIndex = index;
			_routeList.SelectionChanged();
		}
	}

	void OnSelectedRouteChanged()
	{
		_selectedRoute = _routeList.SelectedItem;

		// The placeholder is removed first so combo indexes match _channelOptions again before any
		// lookup.
		if (_placeholderInserted)
		{
			_channelCombo.Items.RemoveAt(0);
			_placeholderInserted = false;
		}

		_channelCombo.Enabled = _selectedRoute != null;
		_levelField.Enabled = _selectedRoute != null;
		// The pan and fade combos may be absent, so each use is null-checked.
		if (_panCombo != null)
			_panCombo.Enabled = _selectedRoute != null;
		if (_fadeCombo != null)
			_fadeCombo.Enabled = _selectedRoute != null;

		if (_selectedRoute == null)
		{
			_channelCombo.SelectedIndex = -1;
			_levelField.Text = string.Empty;
			if (_fadeCombo != null)
				_fadeCombo.SelectedIndex = -1;
			if (_panCombo != null)
				_panCombo.SelectedIndex = -1;
			return;
		}

		_loading = true;

		// The match index is used directly as the combo index, which is valid only because the
		// placeholder was removed above.
		int index = EnumerableExtensions.FindFirstIndex(_channelOptions, MatchesSelectedChannel);
		if (index < 0)
		{
			_placeholderInserted = true;
			_channelCombo.Items.Insert(0, null);
			_channelCombo.SelectedIndex = 0;
		}
		else
		{
			_channelCombo.SelectedIndex = index;
		}

		// The level is stored as a fraction and shown as a percentage, so 0.75 becomes 75
		// formatted with the table's format string.
		_levelField.Text = (_selectedRoute.MixLevel * 100f).ToString(StringTable2.Get(-1952100366));
		if (_panCombo != null)
			_panCombo.SelectedItem = _selectedRoute.PanPlacement;
		if (_fadeCombo != null)
			_fadeCombo.SelectedItem = _selectedRoute.FadePlacement;

		_loading = false;
	}

	void OnRouteEdited()
	{
		if (_selectedRoute == null || _loading)
			return;

		// While the placeholder is selected, the route's unknown channel is kept rather than
		// overwritten.
		if (!_placeholderInserted || _channelCombo.SelectedIndex != 0)
			_selectedRoute.AssignedChannel = _channelCombo.SelectedItem.Key;

		float level;
		// Text that does not parse counts as 100. Typing 50 stores 0.5, and typing abc stores 1.0.
		if (!float.TryParse(_levelField.Text, out level))
			level = 100f;
		_selectedRoute.MixLevel = level / 100f;

		if (_fadeCombo != null)
			_selectedRoute.FadePlacement = _fadeCombo.SelectedItem;
		if (_panCombo != null)
			_selectedRoute.PanPlacement = _panCombo.SelectedItem;

		_routeList.UpdateAtIndex(_routeList.SelectedIndex);
	}

	public override void ApplyChanges()
	{
		_nameField.Validate(!string.IsNullOrWhiteSpace(_nameField.Text), Localizer.Localize(StringTable2.Get(-1952100379)));
		// The name has already passed the non-blank check and is stored with surrounding
		// whitespace trimmed.
		_configuration.Name = _nameField.Text.Trim();
		_configuration.ApplyRoutes(_context, _routeList.Items);
	}

	string FormatRouteCell(AssignmentRecord route, int column)
	{
		// For a route with no channel, column 0 shows a localized label and other columns are
		// empty.
		if (route.AssignedChannel == null)
		{
			if (column == 0)
				return Localizer.Localize(StringTable2.Get(-1952100417));
			return string.Empty;
		}

		if (column == 0)
		{
			KeyValuePair2 option = _channelOptions.FirstOrDefault(x => x.Key == route.AssignedChannel);
			if (option != null)
				return option.Value;
			// A channel missing from the options is shown by its raw key with a localized suffix.
			return route.AssignedChannel + Localizer.Localize(StringTable2.Get(-1952100430));
		}

		// Non-channel columns show the level as a percentage, so 1.0 is formatted as 100.
		return string.Format(StringTable2.Get(-1952101283), route.MixLevel * 100f);
	}

	string FormatChannelOption(KeyValuePair2 option)
	{
		// A null option is the placeholder and is labelled with the selected route's channel, so
		// it is only valid while a route is selected.
		if (option == null)
			return string.Format(Localizer.Localize(StringTable2.Get(-1952101293)), _selectedRoute.AssignedChannel);
		return option.Value;
	}

	bool MatchesSelectedChannel(KeyValuePair2 option)
	{
		return option.Key == _selectedRoute.AssignedChannel;
	}
}

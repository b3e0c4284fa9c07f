/*
 * Builds a dialog for one channel group item, with a name field, a list of routes, add and remove
 * buttons, and a grid of fields for the selected route. Edits in the grid's channel, level, pan
 * and fade controls go to OnRouteEdited, and selection changes in the list go to
 * OnSelectedRouteChanged. The list is filled with fresh routes from configuration.CreateRoute,
 * copied from the context's assignments, so the grid edits those copies rather than the
 * configuration's routes.
 */
using Cantabile;
using GuiKit;
using GuiKit.Forms;
using System.Linq;

internal sealed partial class ChannelRouteDialog
{
	/// <summary>
	/// Edits one item of a channel group: its name and its routes for the context (e.g. a scene).
	/// The list holds copies, so Cancel leaves the item's routes untouched. Pan and fade are offered
	/// only for routes that keep them (mix routes).
	/// </summary>
	public ChannelRouteDialog(IChannelCollection channels, ConfigurationBase configuration, object context, KeyValuePair2[] channelOptions)
	{
		_channels = channels;
		_configuration = configuration;
		_context = context;
		// A null options array becomes an empty one, so the channel combo always gets an array to
		// load and format.
		_channelOptions = channelOptions ?? new KeyValuePair2[0];
		// One throwaway route decides the dialog's shape. Only when CreateRoute yields
		// ChannelMixSettings are the pan and fade combos built and those values copied. Otherwise
		// _panCombo and _fadeCombo are not assigned here.
		bool mix = configuration.CreateRoute() is ChannelMixSettings;

		Title = configuration.Name;
		var grid = new GridLayout()
		{
			Columns = new GridMetrics[] { new GridMetrics() { size = GridMetrics.Auto }, new GridMetrics() { size = GridMetrics.Stretch } },
			ColumnSpacing = 10,
			RowSpacing = 10,
			Width = -1,
			Height = GridMetrics.Auto,
			InitSubViews = new View[]
			{
				new Label(Localizer.Localize("prop_output_channel")),
				_channelCombo = new ComboBox<KeyValuePair2>() { Width = GridMetrics.Stretch, FormatItem = FormatChannelOption, LoadItems = _channelOptions, SelectionChanged = OnRouteEdited },
				new Label(Localizer.Localize("prop_mix_level")),
				_levelField = new TextField() { Width = 80, HasSpinner = true, SpinnerFunction = TextField.CreateSpinnerFunction(1, 100, 0, null), Changed = OnRouteEdited },
			}
		};
		if (mix)
		{
			grid.SubViews.Add(new Label(Localizer.Localize("prop_pan_placement")));
			grid.SubViews.Add(_panCombo = new ComboBox<PanPlacement>()
			{
				Width = 120,
				FormatItem = PanFadeHelpers.PanPlacementLabel,
				LoadItems = new[] { PanPlacement.None, PanPlacement.LeftBalance, PanPlacement.RightBalance, PanPlacement.LeftPan, PanPlacement.RightPan },
				SelectionChanged = OnRouteEdited
			});
			grid.SubViews.Add(new Label(Localizer.Localize("prop_fade_placement")));
			grid.SubViews.Add(_fadeCombo = new ComboBox<FadePlacement>()
			{
				Width = 120,
				FormatItem = PanFadeHelpers.FadePlacementLabel,
				LoadItems = new[] { FadePlacement.None, FadePlacement.FrontBalance, FadePlacement.RearBalance, FadePlacement.FrontPan, FadePlacement.RearPan },
				SelectionChanged = OnRouteEdited
			});
		}

		Content = new LinearLayout(Orientation.Vertical)
		{
			MinWidth = 360,
			Padding = new EdgeInsets(10),
			Spacing = 8,
			InitSubViews = new View[]
			{
				new Label(Localizer.Localize("Name:")),
				_nameField = new TextField() { Width = -1, Text = configuration.Name },
				_routeList = new ListView<AssignmentRecord>()
				{
					Width = -1,
					Height = 150,
					LoadColumns = new ListViewColumn[]
					{
						new ListViewColumn(Localizer.Localize("prop_output_channel"), 220, 0, Gravity.Left),
						new ListViewColumn(Localizer.Localize("prop_mix_level"), 80, 1, Gravity.Left),
					},
					FormatItem = FormatRouteCell,
					SelectionChanged = OnSelectedRouteChanged,
				},
				new LinearLayout(Orientation.Horizontal)
				{
					Spacing = 5,
					InitSubViews = new View[]
					{
						new Button(Localizer.Localize("Add...")) { Click = AddRoute },
						new Button(Localizer.Localize("Remove")) { Click = RemoveRoute },
					}
				},
				grid,
				new OKCancelButtons(Orientation.Horizontal),
			}
		};

		// Copies of the current routes
		foreach (var r in configuration.GetAssignments(context))
		{
			// Each copy comes from CreateRoute, so it has the same concrete type as routes made by
			// the dialog. Channel and level are copied for every route, while pan and fade are
			// copied only in mix mode.
			var copy = configuration.CreateRoute();
			copy.AssignedChannel = r.AssignedChannel;
			copy.MixLevel = r.MixLevel;
			if (mix)
			{
				copy.PanPlacement = r.PanPlacement;
				copy.FadePlacement = r.FadePlacement;
			}
			_routeList.Items.Add(copy);
		}
		// Runs once after the list is filled, so the grid matches the list's initial selection
		// before the dialog is shown.
		OnSelectedRouteChanged();
	}
}

/*
 * Builds a vertical panel with a title label above a multi-select list, and acts as that list's
 * data provider over an in-memory list of name/value entries. Reload rebuilds the entries and asks
 * the list to reload. It runs once at construction and again through a handler registered with the
 * host controller for session changes. The list pulls rows through the IListProvider methods,
 * reusing row views where it can, and each row binds one entry, hiding its value label when the
 * entry has no value.
 */
using System.Collections.Generic;
using GuiKit;
using GuiKit.Composited;

public sealed class DiagnosticsPanel : LinearLayout, IListProvider
{
	private Label titleLabel;

	private ListView listView;

	/// <summary>
	/// Entries shown by the list, in display order. Reload clears and refills this list and the
	/// provider methods index into it, so the count and indices the list uses stay in step only
	/// because ReloadData follows every refill.
	/// </summary>
	private List<DiagnosticsPanel.DiagnosticEntry> items;

	public DiagnosticsPanel()
		: base(Orientation.Vertical)
	{
		items = new List<DiagnosticsPanel.DiagnosticEntry>();
		base.AutomationGroup = true;
		base.AutomationId = StringTable2.cca(-1952109760);
		base.Background = (IDrawable)GuiKit.Color.Red;
		base.Width = -1.0;
		base.Height = -1.0;
		base.Height = 220.0;
		base.MinHeight = 20.0;
		base.MaxHeight = 400.0;
		View[] subViews = new View[2];
		titleLabel = new Label(Localizer.Localize(StringTable2.cca(-1952109719)))
		{
			Width = -1.0,
			Height = 22.0,
			Gravity = Gravity.BottomLeft,
			Multiline = false,
			Background = new Gradient(GuiTheme.SelectionColor, GuiTheme.SelectionTextColor, true),
			Padding = new EdgeInsets(3.0, 0.0, 0.0, 0.0),
			Font = GuiTheme.DefaultFont,
			TextColor = GuiTheme.SuccessColor
		};
		subViews[0] = titleLabel;
		listView = new ListView();
		((View)listView).Background = (IDrawable)GuiTheme.ButtonFaceColor;
		((LayoutElement)listView).Width = -1.0;
		((LayoutElement)listView).Height = -1.0;
		((ScrollView)listView).VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar;
		((ScrollView)listView).HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar;
		listView.MultiSelect = true;
		subViews[1] = listView;
		base.InitSubViews = subViews;
		// The provider is assigned after both subviews and the items list exist and before the
		// first Reload, so the list's first count query sees a valid list.
		listView.Provider = this;
		((VerticalListLayout)(object)listView.ListLayout).FixedItemHeight = 22.0;
		// The handler refreshes the entries on each session change, and the direct call below
		// fills the list without waiting for one.
		HostController.GetInstance().AddSessionChangedHandler(Reload);
		Reload();
	}

	/// <summary>
	/// Rebuilds from scratch: seven fixed localized name/value pairs, then a name-only audio driver
	/// line, another localized name-only line, and a formatted line from a string chosen by
	/// Platform.IsX64 plus the full application version.
	/// </summary>
	private void Reload()
	{
		items.Clear();
		items.Add(new DiagnosticItem(Localizer.Localize(StringTable2.cca(-1952109797)), StringTable2.cca(-1952109813)));
		items.Add(new DiagnosticItem(Localizer.Localize(StringTable2.cca(-1952109768)), StringTable2.cca(-1952109603)));
		items.Add(new DiagnosticItem(Localizer.Localize(StringTable2.cca(-1952109628)), StringTable2.cca(-1952109588)));
		items.Add(new DiagnosticItem(Localizer.Localize(StringTable2.cca(-1952109676)), StringTable2.cca(-1952109690)));
		items.Add(new DiagnosticItem(Localizer.Localize(StringTable2.cca(-1952109656)), StringTable2.cca(-1952110497)));
		items.Add(new DiagnosticItem(Localizer.Localize(StringTable2.cca(-1952110521)), StringTable2.cca(-1952110479)));
		items.Add(new DiagnosticItem(Localizer.Localize(StringTable2.cca(-1952110572)), StringTable2.cca(-1952110535)));
		// With no driver spec, a localized fallback name is shown instead. Both branches leave the
		// value null, so the row hides its value label.
		if (HostController.GetInstance().GetAudioEngine().AudioDriverSpec != null)
		{
			items.Add(new DiagnosticItem(HostController.GetInstance().GetAudioEngine().AudioDriverSpec.GetDisplayName()));
		}
		else
		{
			items.Add(new DiagnosticItem(Localizer.Localize(StringTable2.cca(-1952110386))));
		}
		items.Add(new DiagnosticItem(Localizer.Localize(StringTable2.cca(-1952110348))));
		items.Add(new DiagnosticItem(string.Format(StringTable2.cca(-1952110412), (object)(Platform.IsX64 ? StringTable2.cca(-1952065589) : StringTable2.cca(-1952065583)), (object)AppInfo.GetFullVersion())));
		listView.ReloadData();
	}

	void IListProvider.SetList(ListView list)
	{
	}

	int IListProvider.GetItemCount()
	{
		return items.Count;
	}

	bool IListProvider.IsHeaderItem(int index)
	{
		return false;
	}

	/// <summary>
	/// A recycled row is used when the list has one free, and a new row is built only otherwise.
	/// Bind overwrites the name, value and visibility either way, so a reused row keeps nothing
	/// from its previous entry.
	/// </summary>
	View IListProvider.GetItemView(int index)
	{
		DiagnosticRow row = listView.GetReusableView<DiagnosticRow>();
		if (row == null)
		{
			row = new DiagnosticRow();
		}
		row.Bind(items[index]);
		return row;
	}

	double IListProvider.GetItemHeight(int index)
	{
		// Matches the FixedItemHeight set on the list layout in the constructor, so changing one
		// without the other makes them disagree.
		return 22.0;
	}

	void IListProvider.OnItemClicked(int index, PointerKind kind)
	{
	}

	/// <summary>
	/// Row with a stretching name label and a value label capped at 100 wide over a nine-slice
	/// image. Its background switches to the selected-row gradient under two control-state
	/// combinations.
	/// </summary>
	private sealed class DiagnosticRow : ListViewRow
	{
		private DiagnosticEntry boundEntry;

		private BoundLabel nameLabel;

		private BoundLabel valueLabel;

		public DiagnosticRow()
		{
			base.Background = new SelectDrawable(new StyleSelector<IDrawable>.Option[2]
			{
				new StyleSelector<IDrawable>.Option((ControlState)528, (ControlState)528, GuiTheme.SelectedRowGradient),
				new StyleSelector<IDrawable>.Option((ControlState)520, (ControlState)520, GuiTheme.SelectedRowGradient)
			});
			LinearLayout layout = new LinearLayout(Orientation.Horizontal);
			((LayoutContainer)layout).Gravity = Gravity.BottomLeft;
			View[] subviews = new View[2];
			nameLabel = new BoundLabel(null)
			{
				Text = string.Empty,
				Font = GuiTheme.DefaultFont,
				Width = -1.0,
				Height = -2.0,
				Multiline = false
			};
			nameLabel.TextColor = new SelectColor(GuiTheme.SuccessColor, null, GuiTheme.BackdropColor, null, null);
			((LayoutElement)nameLabel).MarginLeft = 5.0;
			subviews[0] = nameLabel;
			valueLabel = new BoundLabel(null)
			{
				Width = -1.0,
				MaxWidth = 100.0,
				Gravity = Gravity.CenterBottom,
				MarginRight = 5.0,
				Font = GuiTheme.DefaultFont,
				Multiline = false,
				TextColor = GuiTheme.SuccessColor,
				Background = new NineSliceImage(StringTable2.cca(-1952114380), new EdgeInsets(5.0), 1f)
			};
			subviews[1] = valueLabel;
			((View)layout).InitSubViews = subviews;
			((ICollection<View>)base.SubViews).Add(layout);
		}

		public void Bind(DiagnosticEntry entry)
		{
			boundEntry = entry;
			nameLabel.SetText(entry.GetName());
			valueLabel.SetText(entry.GetValue());
			((LayoutElement)valueLabel).Gone = valueLabel.GetText() == null;
		}
	}

	private sealed class DiagnosticItem : DiagnosticEntry
	{
		private string name;

		private string value;

		public DiagnosticItem(string name, string value = null)
		{
			this.name = name;
			this.value = value;
		}

		public override string GetName()
		{
			return name;
		}

		public override string GetValue()
		{
			return value;
		}
	}

	/// <summary>
	/// Subclasses must supply a name. The value defaults to null, which rows treat as having no
	/// value.
	/// </summary>
	private abstract class DiagnosticEntry
	{
		public abstract string GetName();

		public virtual string GetValue()
		{
			return null;
		}

		protected DiagnosticEntry()
		{
		}
	}
}

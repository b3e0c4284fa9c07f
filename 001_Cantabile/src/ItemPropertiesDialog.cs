/*
 * Shows a modal properties form for a rack or folder channel collection: the constructor fills the
 * controls from the item, and ApplyChanges writes them back. Each optional control is hidden by
 * one test: IsVisibleInUi, RequiresSave, IsMonoChannel, or whether the item is a MixerChannelBase.
 * The same test guards both the initial read into that control and the write-back from it, so a
 * hidden control never changes the item.
 */
using Cantabile.Service.UI;
using Cantabile.Tools;
using GuiKit;
using GuiKit.Forms;
using System;

internal sealed class ItemPropertiesDialog : Dialog
{
	public ItemPropertiesDialog(IChannelCollection f)
	{
		_item = f;
		// The rack test is used only to pick the noun that goes into the title format string.
		bool isRack = f.IsRack();
		Title = String.Format(AppResources.xNamedObjectProperties, isRack ? AppResources.Rack : AppResources.Folder);

		var vg = new LinearLayout(Orientation.Vertical) { MinWidth = 320, Padding = new EdgeInsets(10), Spacing = 5 };
		vg.InitSubViews =
			new View[]
			{
					new Label(AppResources.Name),
					_name = new TextField(){ Width=-1 },
					new Label(AppResources.Aliases) { Gone = !_item.IsVisibleInUi() },
					_aliases = new TextField() { Width=-1, Gone = !_item.IsVisibleInUi()},
					_enabled = new CheckBox(AppResources.Enabled) { Gone = !_item.RequiresSave() },
					_defaultItem = new CheckBox(AppResources.DefaultItem) { Gone = !f.IsMonoChannel() },
					_showInMonitor = new CheckBox(AppResources.ShowInRackMonitor) { Width = -1, Gone=! (f is MixerChannelBase), MarginTop=-5},
					_includeInMasterIndicator = new CheckBox(AppResources.IncludeInMasterInputIndicator) { Width = -1, Gone = !(f is MixerChannelBase), MarginTop = -5 },
					new OKCancelButtons(Orientation.Horizontal),
			};

		Content = vg;

		// Initialize
		_name.Text = _item.Name;

		if (f.RequiresSave())
			_enabled.Checked = _item.Enabled;

		if (f.IsMonoChannel())
			_defaultItem.Checked = _item.Default;

		if (f.IsVisibleInUi())
			_aliases.Text = _item.Aliases;

		// The type test short-circuits before the cast, so items that are not mixer channels leave
		// both boxes unchecked as well as hidden.
		_showInMonitor.Checked = f is MixerChannelBase && ((MixerChannelBase)f).ShowInMonitor;
		_includeInMasterIndicator.Checked = f is MixerChannelBase && ((MixerChannelBase)f).IncludeInMasterIndicator;
	}

	public override void ApplyChanges()
	{
		// The blank-name check runs before any property is written. The stored name is then the
		// trimmed text, so "  Bass " becomes "Bass".
		_name.Validate(!String.IsNullOrWhiteSpace(_name.Text), AppResources.XNameCannotBeEmpty);

		_item.Name = _name.Text.Trim();

		if (_item.RequiresSave())
			_item.Enabled = _enabled.Checked;

		if (_item.IsMonoChannel())
			_item.Default = _defaultItem.Checked;

		if (_item.IsVisibleInUi())
			_item.Aliases = _aliases.Text;

		// The monitor and master-indicator flags exist only on MixerChannelBase; for any other
		// item the two hidden check boxes are never read.
		var r = _item as MixerChannelBase;
		if (r != null)
		{
			r.ShowInMonitor = _showInMonitor.Checked;
			r.IncludeInMasterIndicator = _includeInMasterIndicator.Checked;
		}
	}

	IChannelCollection _item;
	TextField _name;
	TextField _aliases;
	CheckBox _enabled;
	CheckBox _defaultItem;
	CheckBox _showInMonitor;
	CheckBox _includeInMasterIndicator;
}

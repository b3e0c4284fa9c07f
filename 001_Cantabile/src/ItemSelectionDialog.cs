/*
 * Dialog that edits a rack's MIDI port list through a ChannelListPanel. The dialog passes itself
 * to the panel as its options, answering the feature queries with fixed values and supplying both
 * the starting items and newly created ones. ApplyChanges then writes the panel's items back to
 * the rack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

public sealed partial class ItemSelectionDialog : GuiKit.Dialog, ChannelListPanel.IPanelOptions
{
	Rack _write;
	ChannelListPanel _editor;

	public ItemSelectionDialog(Rack write)
	{
		_write = write;
		_editor = new ChannelListPanel();

		Resizeable = true;
		// The title uses the rack's file name without folder or extension.
		Title = string.Format(Localizer.Localize("{0} Editor"), Path.GetFileNameWithoutExtension(write.GetFilePath()));
		MinimumSize = new GuiKit.Size(540, 300);

		var layout = new LinearLayout(Orientation.Vertical);
		layout.Padding = new EdgeInsets(10);
		layout.Spacing = 10;
		layout.InitSubViews = new View[]
			{
				_editor.BuildView(this),
				new OKCancelButtons(Orientation.Horizontal)
			};

		this.Content = layout;

		// Items are loaded only after the panel's view has been built and placed in the layout.
		_editor.LoadItems(null);
	}

	public override void ApplyChanges()
	{
		base.ApplyChanges();
		// Each edited item is cast to MidiBindingSource; CreateItem only makes that type, so added
		// rows pass the cast.
		_write.SetMidiPorts(_editor.GetItems().Cast<MidiBindingSource>().ToList());
	}

	public bool IsGrouped()
	{
		return false;
	}

	public bool AllowsSecondary()
	{
		return true;
	}

	public bool AllowsPrimary()
	{
		return true;
	}

	public bool SupportsDefault(bool isInput)
	{
		return false;
	}

	public bool ShowsAliases()
	{
		return true;
	}

	public bool HasSubEntries()
	{
		return false;
	}

	public bool SupportsEnabling()
	{
		return false;
	}

	public IEnumerable<ChannelBase> GetInitialItems()
	{
		// A new list is returned, so adding or removing rows in the panel leaves the rack's list
		// as it was until ApplyChanges.
		return _write.GetMidiPorts().ToList();
	}

	public ChannelBase CreateItem(bool isInput)
	{
		return new MidiBindingSource { IsInput = isInput };
	}

	public string GetClipboardFormat()
	{
		return "IO Handler";
	}

	public Type GetItemBaseType()
	{
		return typeof(MidiEndpoint);
	}

}

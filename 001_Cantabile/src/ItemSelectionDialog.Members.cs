using System;
using System.Collections.Generic;
using System.Linq;

// The list panel options this dialog leaves to its defaults
public sealed partial class ItemSelectionDialog
{
	// Pasted entries become the type CreateItem makes, which ApplyChanges expects.
	public Type GetItemType()
	{
		return typeof(MidiBindingSource);
	}

	// A rack's MIDI ports offer no predefined entries to pick from.
	public IEnumerable<string> GetEntries(bool isInput)
	{
		return Enumerable.Empty<string>();
	}

	public string FormatEntryLabel(bool isInput, string entry)
	{
		return entry;
	}
}

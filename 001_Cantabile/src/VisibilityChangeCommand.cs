/*
 * Undoable change to a text note's state. The constructor saves the note's serialized state. The
 * first Apply runs the supplied action, and each later Apply restores the saved state instead.
 * Each Apply saves the state it found beforehand, so repeated calls swap between two states, and
 * Revert does the same thing as Apply.
 */
using System;

internal sealed class VisibilityChangeCommand : ReversibleAction<RackDocument>
{
	private ItemCollection collection;
	private TextNote note;
	private string savedState;
	private bool wasHidden;
	private Action pendingAction;

	public VisibilityChangeCommand(ItemCollection collection, TextNote note, Action action)
	{
		SetName(Localizer.Localize(StringTable2.Get(-1952091879)));
		this.collection = collection;
		this.note = note;
		savedState = Serializer.Serialize(this.note, SerializeOptions.None);
		wasHidden = this.note.Hidden;
		pendingAction = action;
	}

	public override void Apply(RackDocument document)
	{
		string state = Serializer.Serialize(note, SerializeOptions.None);
		bool hidden = note.Hidden;
		if (pendingAction != null)
		{
			pendingAction();
			// The action is cleared after it runs once, so a redo restores the serialized state
			// instead of running the action again.
			pendingAction = null;
		}
		else
		{
			Serializer.Deserialize(savedState, note, SerializeOptions.None);
		}
		savedState = state;
		// The collection is told the note's hidden flag as it was before this change.
		collection.NotifyVisibilityChanged(note, hidden);
	}

	public override void Revert(RackDocument document)
	{
		Apply(document);
	}
}

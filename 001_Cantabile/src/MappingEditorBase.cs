/// <summary>
/// Base for editors of one MIDI filter item. A subclass builds the view, copies model values into
/// it in LoadFromModel and writes them back in SaveToModel. PullFromModel raises the loading flag
/// so that change events fired while filling controls do not save. CommitChange brackets each save
/// with undo-manager calls.
/// </summary>
public abstract class MappingEditorBase
	{
		private bool loading;
		public MidiFilterDialog UndoManager;
		protected MidiFilterItem model;
		internal GuiKit.Forms.Form HostForm;
		public MappingEditorBase(MidiFilterItem model)
		{
			this.model = model;
		}

		public abstract GuiKit.Forms.View BuildView();

		public virtual void ApplyMidiMessage(GuiKit.Forms.View view, MidiMessage message)
		{
			GuiKit.Forms.MidiChannelBar channelBar = view as GuiKit.Forms.MidiChannelBar;
			// A negative channel means the message carries none, so the channel bar is left
			// unchanged.
			if (channelBar != null && message.GetChannel() >= 0)
			{
				channelBar.Channel = message.GetChannel();
				channelBar.OnChanged();
			}
			else
			{
				SpinnerTextField spinner = view as SpinnerTextField;
				// The note-on data byte goes to a spinner, and a control-change number goes to a
				// controller box; both then raise their change events.
				if (spinner != null && message.IsNoteOn())
				{
					spinner.DisplayValue(message.GetData1());
					spinner.OnChanged();
				}
				ControllerNumberBox controllerBox = view as ControllerNumberBox;
				if (controllerBox != null && message.IsControlChange())
				{
					controllerBox.SetController(message.GetControlChangeChecked());
					controllerBox.OnChanged();
				}
			}
		}

		protected abstract void LoadFromModel();

		protected abstract void SaveToModel();

		public void PullFromModel()
		{
			loading = true;
			LoadFromModel();
			loading = false;
		}

		protected void CommitChange()
		{
			// Changes raised during PullFromModel are dropped here, which keeps a load from
			// writing back into the model.
			if (!loading)
			{
				try
				{
					// OnItemChecking runs before the model is changed and RefreshItem after; any
					// exception is swallowed, so no error reaches the control that fired the
					// change.
					UndoManager.OnItemChecking(model);
					SaveToModel();
					UndoManager.RefreshItem(model);
				}
				catch (System.Exception)
				{
				}
			}
		}
	}

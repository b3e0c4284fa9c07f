/*
 * Handles the edit.audioPorts and edit.midiPorts commands for the current rack, exposed through
 * the CommandDispatcher returned by GetCommandTarget. Both commands are enabled and get their menu
 * text only while a rack has been set with SetProject. With no rack, they are disabled and their
 * text is null.
 */
using Cantabile;
using GuiKit;

public sealed class PortsCommandHandler
{
    public PortsCommandHandler()
    {
        _commandRouter = new CommandDispatcher(this);
    }
	
	Rack _rack;
    CommandDispatcher _commandRouter;

	public void SetProject(Rack value)
	{
		_rack = value;
	}

    public ICommandTarget GetCommandTarget()
    {
        return _commandRouter;
    }

    [CommandState("edit.midiPorts")]
    [CommandState("edit.audioPorts")]
    CommandState GetPortsCommandState()
    {
        if (_rack!=null)
            return CommandState.Enabled;

        return CommandState.Disabled;
    }

    [CommandText("edit.audioPorts")]
    string GetAudioPortsText()
    {
        if (_rack != null)
            return Strings.AudioEngine_AudioPortsCommand.Localize();

        return null;
    }

    [CommandText("edit.midiPorts")]
    string GetMidiPortsText()
    {
        if (_rack != null)
            return Strings.MidiEngine_MidiPortsCommand.Localize();

        return null;
    }

    [Command("edit.audioPorts")]
    void EditAudioPorts()
    {
        // Each command builds its own dialog on the current rack and calls DoModal on it.
        var editor = new FileItemsDialog(_rack);
        editor.DoModal();
    }

    [Command("edit.midiPorts")]
    void EditMidiPorts()
    {
        var editor = new ItemSelectionDialog(_rack);
        editor.DoModal();
    }
}

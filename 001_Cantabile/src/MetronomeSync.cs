/// <summary>
/// Connects a song's metronome to a clock sync device. The device is linked to a slot node whose
/// target follows the session tracker's selected transport, and the device's grid follows the
/// metronome's time signature. LoadSettings registers both objects with the activation context and
/// attaches them to its monitor graph. SaveSettings first clears those containers and then removes
/// both objects from the context.
/// </summary>
public sealed class MetronomeSync : IViewModel
{
    SongProject _clock;
    ClockSyncDevice _myClockGenerator = new ClockSyncDevice();
    SlotNode _clockForwardingSettings = new SlotNode();

    public MetronomeSync(SongProject host)
    {
        _clock = host;
        _clock.Metronome.TimeSignatureChanged += OnHostMetronomeTimeSignatureChanged;

        _myClockGenerator.SetLinkedDevice(_clockForwardingSettings);
        _clock.GetSessionController().GetTracker().AddSelectionChanged(UpdateClockSource);

        // Runs once here so that the slot matches the current selection before any selection
        // change fires.
        UpdateClockSource();
    }

    void UpdateClockSource()
    {
        HostTransport src = _clock.GetSessionController().GetTracker().GetSelectedItem();
        _clockForwardingSettings.SetTarget(src);
        // The slot is active only when a transport is selected and its active set is a
        // ClockSyncDevice.
        _clockForwardingSettings.SetActive(src != null && src.GetActiveSet() is ClockSyncDevice);
    }

    internal void LoadSettings()
    {
        MetronomeSettings controller = _clock.GetActivationContext();
        controller.AddClockDevice(_myClockGenerator);
        controller.AddForwardingSlot(_clockForwardingSettings);
        _clockForwardingSettings.SetContainer(controller.GetMonitorGraph());
        _myClockGenerator.SetClockSensitivity(controller.MidiClockSensitivity);
        _myClockGenerator.SetContainer(controller.GetMonitorGraph());
        _myClockGenerator.GetLink().SetContainer(controller.GetMonitorGraph());
    }

    internal void SaveSettings()
    {
        _clockForwardingSettings.SetContainer(null);
        _myClockGenerator.SetContainer(null);
        _myClockGenerator.GetLink().SetContainer(null);

        MetronomeSettings controller = _clock.GetActivationContext();
        controller.RemoveClockDevice(_myClockGenerator);
        controller.RemoveForwardingSlot(_clockForwardingSettings);
    }

    HostTransport IViewModel.GetTransport()
    {
        // The view model's transport is the device's link, the same object attached to the monitor
        // graph in LoadSettings.
        return _myClockGenerator.GetLink();
    }

    string IViewModel.GetQualifiedName()
    {
        return Strings.Category_ClockSettings;
    }

    string IViewModel.GetDisplayName()
    {
        return Localizer.Localize(Shared.MetronomeUI.Metronome);
    }

    void IViewModel.OnActivated()
    {
    }

    void IViewModel.OnDeactivated()
    {
    }

    private void OnHostMetronomeTimeSignatureChanged()
    {
        _myClockGenerator.SetGridSize(_clock.Metronome.TimeSignature.Numerator, _clock.Metronome.TimeSignature.Denominator);
    }

}

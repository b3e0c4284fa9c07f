/*
 * Binds one song's playback settings to a player rack and keeps an indicator control in step with
 * them. The factory picks an audio or MIDI binding from the media kind and then subscribes it.
 * Once subscribed, range and loop-count changes reach the indicator. Unless the settings ignore
 * global transpose, changes to the host's transpose tracker reach OnPositionChanged as a combined
 * value. Resubscribe removes those handlers again.
 */
using System;

internal abstract class PlaybackBinding
{
    public abstract DeviceControl GetIndicator();
    public abstract SongSettings GetModel();
    public abstract void Attach(PluginChain chain);
    public abstract void Detach();
    public abstract void Refresh();
    protected PlaybackBinding()
    {
    }

    /// <summary>
    /// Returns null for null settings or for a media kind that is neither audio nor MIDI; any
    /// binding returned has already been subscribed.
    /// </summary>
    public static PlaybackBinding Create(MediaPlayerRack rack, SongSettings settings)
    {
        if (settings == null)
            return null;

        PlaybackBinding m = null;

        if (settings.GetMediaKind() == SourceKind.Audio)
            m = new AudioPortBinding(rack, settings);
        if (settings.GetMediaKind() == SourceKind.Midi)
            m = new ChannelProcessor(rack, settings);

        if (m != null)
            m.Subscribe();

        return m;
    }

    private void Subscribe()
    {
        GetModel().AddStartPositionChangedHandler(OnRangeChanged);
        GetModel().AddLoopCountChangedHandler(OnLoopCountChanged);
        // Calling both handlers once right after registering pushes the current range and loop
        // count to the indicator before any change event fires.
        OnRangeChanged();
        OnLoopCountChanged();
        if (!GetModel().GetIgnoreGlobalTranspose())
            HostController.GetInstance().GetTransposeTracker().AddChangeHandler(OnTransposeChanged);
    }

    private void OnTransposeChanged()
    {
        OnPositionChanged(GetPosition());
    }

    private void OnRangeChanged()
    {
        if (GetIndicator() != null)
            GetIndicator().SetTimes(GetModel().GetStartPosition(), GetModel().GetEndPosition());
    }

    private void OnLoopCountChanged()
    {
        if (GetIndicator() != null)
            GetIndicator().SetPan(GetModel().GetLoopCount());
    }

    /// <summary>
    /// Removes the handlers that Subscribe added; the transpose handler is removed under the same
    /// ignore-global-transpose check used when it was added.
    /// </summary>
    public virtual void Resubscribe()
    {
        if (GetModel() != null)
        {
            GetModel().RemoveStartPositionChangedHandler(OnRangeChanged);
            GetModel().RemoveLoopCountChangedHandler(OnLoopCountChanged);
        }
        if (!GetModel().GetIgnoreGlobalTranspose())
            HostController.GetInstance().GetTransposeTracker().RemoveChangeHandler(OnTransposeChanged);
    }

    public virtual AudioOutput2 GetOutput()
    {
        return null;
    }

    public virtual Func<bool> GetEnabledCheck()
    {
        return null;
    }

    public virtual void SetGain(float value)
    {
    }

    public virtual void SetMaximum(float value)
    {
    }

    public virtual void OnPositionChanged(int position)
    {
    }

    public virtual void SetMuted(bool muted)
    {
    }

    public int GetPosition()
    {
        if (GetModel().GetIgnoreGlobalTranspose())
            return GetModel().GetTranspose();

        // Example: the tracker reads 2 and the song transpose is -1, giving 1; with the ignore
        // flag set the result would be -1.
        return HostController.GetInstance().GetTransposeTracker().ReadValue() + GetModel().GetTranspose();
    }
}

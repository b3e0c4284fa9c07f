/// <summary>
/// Progress display for loading songs and racks (a busy dialog shown while a load takes long).
/// ReportProgress returns false when the user cancelled.
/// </summary>
public interface ILoadProgress
{
    void BeginLoad(FrameEventArgs e);
    bool ReportProgress(FrameEventArgs e);
    void EndLoad(FrameEventArgs e);
}

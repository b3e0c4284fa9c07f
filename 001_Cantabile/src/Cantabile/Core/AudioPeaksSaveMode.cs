/*
 * Choices for where audio peak data is saved, or whether it is saved at all.
 */
namespace Cantabile.Core
{
    public enum AudioPeaksSaveMode
    {
        Disabled,
        WithAudioFile,
        InTempFolder,
    }
}

/*
 * Enumerates three animation states: running, finished and stopped.
 */
namespace GuiKit
{
	public enum AnimationState
	{
		Running,
		Finished,
		Stopped,
	}
}

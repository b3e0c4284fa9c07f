using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GuiKit
{
	/// <summary>
	/// Records the time of calles to Update(). CallS to Value return the current frames per second
	/// </summary>
	[ComVisible(false)]
	public class FrameRateCalculator
	{
		Queue<double> queue = new Queue<double>();

		public FrameRateCalculator() {
		}

		public void Update()
		{
			queue.Enqueue(AnimationTimer.CurrentTime);
		}

		public int Value
		{
			get
			{
				double this_new_time = AnimationTimer.CurrentTime;
				// Times older than one second are dropped, so the remaining count is the number of
				// frames drawn in the last second.
				while (queue.Count > 0 && queue.Peek() + 1 < this_new_time)
					queue.Dequeue();
				return queue.Count;
			}
		}
	}
}

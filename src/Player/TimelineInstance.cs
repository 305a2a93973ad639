/*
 * Pairs a Timeline with a start time and a length; the constructor leaves the mutable started flag
 * false.
 */
namespace Prirerix.Player
{
	public class TimelineInstance
	{
		public readonly double start;
		public readonly double length;
		public readonly Timeline timeline;
		public bool started;

		public TimelineInstance(double start, double length, Timeline timeline)
		{
			this.start = start;
			this.length = length;
			this.timeline = timeline;
		}
	}
}

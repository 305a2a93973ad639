namespace Prirerix.Player
{
	/// <summary>
	/// Starts, updates and ends the timelines of the main timeline as the time passes
	/// </summary>
	public sealed class TimelineSystem
	{
		public readonly Timeline mainTimeline = new Timeline(0);

		/// <summary>
		/// Plays the main timeline at the demo's full runtime
		/// </summary>
		public void Update(double fullTime)
		{
			update(mainTimeline, fullTime, fullTime);
		}

		void update(Timeline timeline, double time, double realTime)
		{
			foreach (var instance in timeline.children)
			{
				double local = time - instance.start;
				if (local >= 0 && local < instance.length)
				{
					if (!instance.started)
					{
						instance.started = true;
						instance.timeline.Start(realTime);
					}
					instance.timeline.Update((float)(local / instance.length), realTime);
				}
				else if (instance.started)
				{
					instance.started = false;
					instance.timeline.End(realTime);
				}
				update(instance.timeline, local, realTime);
			}
		}
	}
}

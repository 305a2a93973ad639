/*
 * Checks that TimelineSystem calls Start, Update and End on a nested Timeline in the right order
 * as time advances, using a Recorder that logs each call's name, position and time to a shared
 * list.
 */
using System.Collections.Generic;
using Prirerix.Player;
using Xunit;

namespace Prirerix.Tests
{
    public class TimelineTests
    {
        class Recorder : Timeline
        {
            public List<string> calls;
            string name;

            public Recorder(string name, double length, List<string> calls) : base(length)
            {
                this.name = name;
                this.calls = calls;
            }

            public override void Start(double realTime) { calls.Add(name + " start " + realTime); }
            public override void Update(float pos, double realTime) { calls.Add(name + " " + pos + " " + realTime); }
            public override void End(double realTime) { calls.Add(name + " end " + realTime); }
        }

        [Fact]
        public void StartsOnceUpdatesWithItsPositionAndEndsOnceAsTheTimePasses()
        {
            var calls = new List<string>();
            var system = new TimelineSystem();
            var part = new Recorder("part", 2, calls);
            part.Add(1, 0.5, new Recorder("child", 0, calls));
            system.mainTimeline.Add(1, part);

            // Nothing is logged at 0.5, before the part starts at 1, nor at 3.5, after both have
            // ended.
            foreach (var time in new[] { 0.5, 1, 2.25, 3, 3.5 }) system.Update(time);

            // At 2.25 the part's position is (2.25 - 1) / 2 = 0.625; the child, placed at 1 within
            // the part, is logged after its parent, and at 3 the parent ends first.
            Assert.Equal(new[] { "part start 1", "part 0 1", "part 0.625 2.25", "child start 2.25", "child 0.5 2.25", "part end 3", "child end 3" }, calls);
        }
    }
}

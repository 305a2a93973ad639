/*
 * Holds a duration and a list of child instances, each placing another Timeline at a start time.
 * The timeline grows its own length to cover every child added; subclasses override the empty
 * Update, Start and End hooks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Prirerix.Player {
    public class Timeline {

        public double length { get; protected set; }
        /// <summary>
        /// children is a read-only wrapper over this list, so it reflects later Add and Remove
        /// calls.
        /// </summary>
        private List<TimelineInstance> _children;
        public readonly ReadOnlyCollection<TimelineInstance> children;

        public Timeline(double length) {
            this.length = length;
            this._children = new List<TimelineInstance>();
            this.children = _children.AsReadOnly();
        }

        public TimelineInstance Add(double start, double length, Timeline timeline) {
            var instance = new TimelineInstance(start, length, timeline);
            return this.Add(instance);
        }

        /// <summary>
        /// Takes the child's length as it is at the time of this call.
        /// </summary>
        public TimelineInstance Add(double start, Timeline timeline) {
            var instance = new TimelineInstance(start, timeline.length, timeline);
            return this.Add(instance);
        }

        public TimelineInstance Add(TimelineInstance timelineInstance) {
            this._children.Add(timelineInstance);
            // Extends length to the child's end. For example, a length of 10 and a child at 8
            // lasting 5 give 13; a child ending before 10 leaves it unchanged.
            var newTimelineEnd = timelineInstance.start + timelineInstance.length;
            if (this.length < newTimelineEnd) {
                this.length = newTimelineEnd;
            }
            return timelineInstance;
        }

        /// <summary>
        /// Does not shrink length, which keeps any end set by the removed child.
        /// </summary>
        public bool Remove(TimelineInstance instance) {
            return this._children.Remove(instance);
        }

        public virtual void Update(float pos, double realTime) { }
        public virtual void Start(double realTime) { }
        public virtual void End(double realTime) { }
    }
}

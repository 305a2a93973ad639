namespace Prirerix.Parts.Sphere {
    /// <summary>
    /// A named event at a position of the part
    /// </summary>
    public class Trigger {
        public string name;
        public float time;
        public bool hit;

        public Trigger(string name, float time) {
            this.name = name;
            this.time = time;
        }
    }
}

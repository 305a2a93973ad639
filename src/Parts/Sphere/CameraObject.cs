using Prirerix.Engine;

namespace Prirerix.Parts.Sphere {
    /// <summary>
    /// The camera and its distance from the centre
    /// </summary>
    public class CameraObject {
        public SceneObject camera;
        public int range;
        public int goalRange;

        public CameraObject(SceneObject camera) {
            this.camera = camera;
        }
    }
}

using Prirerix.Engine;
using SharpDX;

namespace Prirerix.Parts.Sphere {
    /// <summary>
    /// A box flying to its goal point
    /// </summary>
    public class SphereObject {
        private Vector3 _currentPoint;

        public int id;
        public SceneObject sceneObject;
        public float speed;
        public bool temp;
        public Vector3 goalPoint;

        /// <summary>
        /// Where the box is; setting it moves the box's scene object
        /// </summary>
        public Vector3 currentPoint {
            get { return _currentPoint; }
            set {
                _currentPoint = value;
                sceneObject.local.TranslationVector = value;
            }
        }
    }
}

using System;
using Prirerix.Engine;
using SharpDX;

namespace Prirerix.Parts.Sphere {
    public class SpikeObject {
        private SceneObject spikeSceneObject;

        public SpikeObject(SceneObject spikeSceneObject) {
            this.spikeSceneObject = spikeSceneObject;
        }

        public void CurrentPoint(Vector3 vector3) {
            spikeSceneObject.local.TranslationVector = vector3;
        }

        public void Scale(float p) {
            spikeSceneObject.local = Matrix.Scaling(p);
        }

        public void Rotate(float frameTime) {
            float angle = (frameTime / (float) Math.PI) * 4;
            spikeSceneObject.local *= Matrix.RotationYawPitchRoll(angle, angle, angle);
        }

        public SceneObject SceneObject {
            get { return spikeSceneObject; }
        }
    }
}

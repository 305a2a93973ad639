/*
 * Wraps a scene object and drives its local matrix for a spike: scale, position and spin.
 */
using System;
using Prirerix.Engine;
using SharpDX;

namespace Prirerix.Parts.Sphere {
    public class SpikeObject {
        private SceneObject spikeSceneObject;

        public SpikeObject(SceneObject spikeSceneObject) {
            this.spikeSceneObject = spikeSceneObject;
        }

        public void CurrentPoint(Vector3 point) {
            spikeSceneObject.local.TranslationVector = point;
        }

        public void Scale(float scale) {
            // Replaces the whole local matrix, dropping any earlier position or rotation, so it
            // has to come before CurrentPoint and Rotate.
            spikeSceneObject.local = Matrix.Scaling(scale);
        }

        public void Rotate(float frameTime) {
            // A frameTime of π/4 gives an angle of 1 radian about all three axes.
            float angle = (frameTime / (float) Math.PI) * 4;
            spikeSceneObject.local *= Matrix.RotationYawPitchRoll(angle, angle, angle);
        }

        public SceneObject SceneObject {
            get { return spikeSceneObject; }
        }
    }
}

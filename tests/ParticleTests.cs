/*
 * Drives a ParticleSystem by hand over one emitter in a fresh scene, using the shared demo's
 * device and assets. It checks spawning, motion, forces and death against numbers worked out from
 * the emitter's settings.
 */
using System;
using System.Linq;
using Prirerix.Engine;
using Prirerix.Loader;
using Prirerix.Systems;
using SharpDX;
using Xunit;

namespace Prirerix.Tests
{
    public class ParticleTests
    {
        /// <summary>
        /// Puts the emitter on an object at x = 100 with fixed settings so every expected value is
        /// exact: energy 1 to 2 s, a fixed spawn count, speed 1 along +Z, an ellipsoid of radius 10
        /// with range factor 1, and world-space particles.
        /// </summary>
        static Emitter Emitter(Scene scene, bool continous, int spawn)
        {
            Assert.NotNull(Shared.Device);
            var holder = new SceneObject("emitter");
            holder.local = Matrix.Translation(100, 0, 0);
            scene.add(holder);
            scene.CalculateWorldMatrices();
            var emitter = holder.addComponent<Emitter>();
            emitter.particleCount = 20;
            emitter.minEnergy = 1;
            emitter.maxEnergy = 2;
            emitter.minSpawn = emitter.maxSpawn = spawn;
            emitter.minVelocity = emitter.maxVelocity = 1;
            emitter.velMin = emitter.velMax = new Vector3(0, 0, 1);
            emitter.areaEllipsoid = new Vector3(10);
            emitter.minRangeFactor = 1;
            emitter.worldSpace = true;
            emitter.continous = continous;
            emitter.emit = true;
            return emitter;
        }

        [Fact]
        public void OneShotEmitterSpawnsInItsWorldAreaThenParticlesMoveAndDie()
        {
            var scene = new Scene();
            var emitter = Emitter(scene, false, 5);
            var system = new ParticleSystem(Shared.Device, Shared.Assets);

            // After 0.5 s, the expected position (100, 0, 10.5) adds the holder's x of 100, the
            // radius of 10 along the fixed +Z direction, and 0.5 s at speed 1. Energies of 1 to 2
            // lose 0.5, which gives the 0.5 to 1.5 range, and a one-shot emitter turns emit off.
            system.Update(scene, 0.5f, 10);
            var alive = emitter.particles.Where(p => p.energy > 0).ToArray();
            Assert.Equal(5, alive.Length);
            Assert.False(emitter.emit);
            Assert.All(alive, p => Assert.InRange(p.energy, 0.5f, 1.5f));
            Assert.All(alive, p => Assert.Equal(new Vector3(100, 0, 10.5f), p.position));
            Assert.All(alive, p => Assert.Equal(1, p.color.Alpha));

            emitter.constantForce = new Vector3(0, 4, 0);
            // Two steps of 0.125 s under a force of 4 along Y add 4 × 0.25 = 1 to the velocity's
            // Y.
            system.Update(scene, 0.125f, 10.125);
            system.Update(scene, 0.125f, 10.25);
            Assert.All(alive, p => Assert.Equal(new Vector3(0, 1, 1), p.velocity));

            // A 2 s step outlasts the highest remaining energy of 1.5, so every particle ends
            // fully transparent.
            system.Update(scene, 2, 12);
            Assert.All(emitter.particles, p => Assert.Equal(0, p.color.Alpha));
        }

        [Fact]
        public void ContinuousEmitterSpawnsItsRateEachSecond()
        {
            var scene = new Scene();
            var emitter = Emitter(scene, true, 8);
            var system = new ParticleSystem(Shared.Device, Shared.Assets);

            // Eight frames of 0.125 s make one second, at a rate of 8 a second.
            for (int frame = 1; frame <= 8; frame++) system.Update(scene, 0.125f, frame * 0.125);

            Assert.Equal(8, emitter.particles.Count(p => p.energy > 0));
        }
    }
}

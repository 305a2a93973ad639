/*
 * Simulates CPU particles for each scene object that has an Emitter, and writes them into that
 * emitter's vertex buffer once per frame. Update first works out how many particles to spawn,
 * reusing dead particles before overwriting random live ones. It then ages all particles and moves
 * them with friction and a constant force, and finally writes each particle's position and color
 * into the mapped buffer. resetParticle draws velocity, start position and lifetime from the
 * emitter's ranges. Update relies on the rnd and device properties, which are marked as console
 * variables and registered with ConsoleSystem in the constructor.
 */
using Prirerix.Loader;
using SharpDX;
using SharpDX.Direct3D11;
using System;
using Prirerix.Engine;
using SharpDX.Windows;

namespace Prirerix.Systems
{
    public sealed class ParticleSystem
    {
        [ConsoleVariable("e_random")]
        public Random rnd { get; set; }
        [ConsoleVariable("r_device")]
        public Device device { get; set; }

        public ParticleSystem(Device device, AssetLoader assetLoader)
        {
            ConsoleSystem.SetBindings(this);
        }

        public void Update(Scene scene, float frameDeltaTime, double fullTime)
        {
            foreach (SceneObject sceneObj in scene.getAll<Emitter>())
            {
                Emitter emitter = sceneObj.getComponent<Emitter>();
                if (emitter.emit)
                {
                    // The spawn count is drawn uniformly between minSpawn and maxSpawn and then
                    // truncated; e.g. min 10, max 30 and NextDouble 0.5 give 20.
                    var numFreeParticles = (int)(emitter.minSpawn + (emitter.maxSpawn - emitter.minSpawn) * (float)rnd.NextDouble());
                    if (emitter.lastEmit == 0)
                    {
                        // A lastEmit of 0 means the emitter has never fired, so it is set one
                        // frame back to give the first emission a one-frame interval.
                        emitter.lastEmit = fullTime - frameDeltaTime;
                    }
                    if (emitter.continous)
                    {
                        // In continuous mode the count is a rate per second: at 20, spawning waits
                        // until 0.05 s have passed, and 0.1 s yields 20 × 0.1 = 2 particles. Until
                        // then lastEmit is left alone so the elapsed time keeps adding up; a count
                        // of 0 gives an infinite interval and never spawns.
                        if (fullTime - emitter.lastEmit < (1f / numFreeParticles))
                        {
                            numFreeParticles = 0;
                        }
                        else
                        {
                            numFreeParticles = (int)(numFreeParticles * (fullTime - emitter.lastEmit));
                            emitter.lastEmit = fullTime; 
                        }
                    }
                    else
                    {
                        // One-shot mode clears the emit flag, so the burst fires once until emit
                        // is set again.
                        emitter.emit = false;
                        emitter.lastEmit = fullTime;
                    }
                    if (numFreeParticles > 0)
                    {
                        // Dead particles, those with energy at or below zero, are reused first, in
                        // index order.
                        for (int i = 0; i < emitter.particleCount; i++)
                        {
                            if (numFreeParticles == 0)
                            {
                                break;
                            }
                            var particle = emitter.particles[i];
                            if (particle.energy <= 0)
                            {
                                resetParticle(emitter, sceneObj.world, particle);
                                numFreeParticles--;
                            }
                        }
                        //Random resets in case we still got some free particles
                        while (numFreeParticles-- > 0)
                        {
                            // Any leftover count overwrites random particles, live ones included;
                            // Next's upper bound is exclusive, so the index stays inside
                            // particleCount.
                            resetParticle(emitter, sceneObj.world, emitter.particles[rnd.Next(0, (int)emitter.particleCount)]);
                        }
                    }
                }
                for (int i = 0; i < emitter.particleCount; i++)
                {
                    var particle = emitter.particles[i];
                    // Energy is the remaining lifetime in seconds; dead particles keep their slot
                    // in the buffer but get alpha 0.
                    particle.energy -= frameDeltaTime;
                    if (particle.energy <= 0)
                    {
                        particle.color.Alpha = 0;
                    }
                    else
                    {
                        var vel = particle.velocity;
                        // Friction shrinks velocity by friction×dt each frame (friction 2, dt 0.1
                        // gives ×0.8), then the constant force is added as acceleration, and
                        // position moves with the updated velocity.
                        vel -= vel * emitter.friction * frameDeltaTime;
                        vel += emitter.constantForce * frameDeltaTime;
                        particle.velocity = vel;
                        particle.position += vel * frameDeltaTime;
                    }
                }

                SharpDX.DataStream stream;
                // WriteDiscard drops the old contents, so every particle is written each frame as
                // a Vector3 position and a Color4, which must match the mesh's vertex layout;
                // unmapping hands the buffer back to the GPU.
                this.device.ImmediateContext.MapSubresource(emitter.mesh.vertexBuffer, MapMode.WriteDiscard, MapFlags.None, out stream);
                stream.Position = 0;
                for (int i = 0; i < emitter.particleCount; i++)
                {
                    var particle = emitter.particles[i];
                    stream.Write(particle.position);
                    stream.Write(particle.color);
                }
                this.device.ImmediateContext.UnmapSubresource(emitter.mesh.vertexBuffer, 0);
            }
        }

        /// <summary>
        /// Particle is a class, so changes made here update the object stored in emitter.particles.
        /// </summary>
        private void resetParticle(Emitter emitter, Matrix emitterTransform, Particle particle)
        {
            // Each axis is drawn independently between velMin and velMax; this vector is also
            // reused below as the spawn direction.
            Vector3 randvec = new Vector3(
                emitter.velMin.X + (emitter.velMax.X - emitter.velMin.X) * ((float)rnd.NextDouble()),
                emitter.velMin.Y + (emitter.velMax.Y - emitter.velMin.Y) * ((float)rnd.NextDouble()),
                emitter.velMin.Z + (emitter.velMax.Z - emitter.velMin.Z) * ((float)rnd.NextDouble()));
            if (emitter.worldSpace)
            {
                // TransformNormal applies the emitter's rotation and scale but not its
                // translation, which suits a direction.
                particle.velocity = Vector3.TransformNormal(randvec, emitterTransform);
            }
            else
            {
                particle.velocity = randvec;
            }
            // Scales the direction by a random speed between minVelocity and maxVelocity.
            particle.velocity *= emitter.minVelocity + (emitter.maxVelocity - emitter.minVelocity) * ((float)rnd.NextDouble());

            Vector3 randBasedPositionInsideEllipsoid;
            if (emitter.emitSurface != null)
            {
                IMesh mesh = emitter.emitSurface;
                // With a surface set, the particle spawns on a random vertex; Next(vertexCount)
                // returns 0 to vertexCount - 1.
                randBasedPositionInsideEllipsoid = mesh.vertexPositions[rnd.Next(mesh.vertexCount)];
            }
            else
            {
                // Otherwise the random direction is scaled per axis by the ellipsoid radius and a
                // factor in (minRangeFactor, 1]; e.g. minRangeFactor 0.5 and NextDouble 0.4 give 1
                // - 0.5 × 0.4 = 0.8.
                randBasedPositionInsideEllipsoid = new Vector3(
                    (randvec.X) * emitter.areaEllipsoid.X * (1f - (1f - emitter.minRangeFactor) * (float)rnd.NextDouble()),
                    (randvec.Y) * emitter.areaEllipsoid.Y * (1f - (1f - emitter.minRangeFactor) * (float)rnd.NextDouble()),
                    (randvec.Z) * emitter.areaEllipsoid.Z * (1f - (1f - emitter.minRangeFactor) * (float)rnd.NextDouble()));
            }
            if (emitter.worldSpace)
            {
                // TransformCoordinate applies the full transform, translation included, so the
                // spawn point follows the emitter.
                particle.position = Vector3.TransformCoordinate(randBasedPositionInsideEllipsoid, emitterTransform);
            }
            else
            {
                particle.position = randBasedPositionInsideEllipsoid;
            }

            // Lifetime is drawn between minEnergy and maxEnergy and counted down in seconds by
            // Update.
            particle.energy = emitter.minEnergy + (emitter.maxEnergy - emitter.minEnergy) * (float)rnd.NextDouble();

            // Restores the alpha that Update set to zero when the particle died.
            particle.color.Alpha = 1;
        }
    }

    /// <summary>
    /// A reference type, so Update and resetParticle change particles in place inside the emitter's
    /// array.
    /// </summary>
    public class Particle
    {
        public Vector3 position;
        public Color4 color;
        public Vector3 velocity;
        public float energy;
    }
}

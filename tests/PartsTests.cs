/*
 * Watches the one demo run that Shared starts, then asserts on what it saw. Played.Note is called
 * on every timer tick with the demo time. Its first call caches the scene, the main timeline's
 * child instances and their timelines by reflection. Every call updates running maxima, minima and
 * flags, and each timed sample runs once, on the first tick at or past its time. Every test reads
 * Shared.Demo first, which blocks until the run has ended, so Played's fields are complete when
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Prirerix.Engine;
using Prirerix.Parts.Sphere;
using Prirerix.Player;
using Prirerix.PostProcess;
using Prirerix.Render;
using SharpDX;
using SharpDX.Direct3D11;
using Xunit;
using SphereTimeline = Prirerix.Parts.Sphere.Sphere;
using Filter = Prirerix.PostProcess.IFilter<SharpDX.Direct3D11.ShaderResourceView, SharpDX.Direct3D11.ShaderResourceView>;

namespace Prirerix.Tests
{
    /// <summary>
    /// The demo played once by its own Demo.Run (Shared.Demo), with what its parts did on the way
    /// </summary>
    public class PartsTests
    {
        /// <summary>
        /// Notes, at each tick of the timer in Run's loop, what the tests read at their demo times (with margins of seconds on each side)
        /// </summary>
        public static class Played
        {
            static Scene scene;
            static TimelineInstance[] instances;
            /// <summary>
            /// The timelines of the main timeline's children, in child order. The tests treat index
            /// 0 as slime, 1 as ball, 2 as box fly and 3 as the sphere.
            /// </summary>
            public static object[] parts;
            static SphereTimeline sphere;
            static List<KeyValuePair<double, Action>> samples;
            /// <summary>
            /// Centre emitter velocities from the previous tick, compared by index with the current
            /// ones; null until the first tick before 41 s.
            /// </summary>
            static Vector3[] velocities;
            /// <summary>
            /// One row per Part call, each holding the started flag of every instance at that
            /// moment.
            /// </summary>
            public static List<bool[]> started = new List<bool[]>();
            public static List<bool> partCameraCurrent = new List<bool>();
            public static Matrix[] slimeCamera = new Matrix[2];
            public static Vector3[] ballCamera = new Vector3[2], boxFlyCamera = new Vector3[2];
            /// <summary>
            /// leftAliveBefore stays -1 if no tick came before 1 s; the fields named most keep the
            /// largest count seen on any tick.
            /// </summary>
            public static int leftAliveBefore = -1, leftAliveAfter, mostReversed, mostBoxesHome, mostLetters, sphereSlimeAlive;
            /// <summary>
            /// Starting at float.MaxValue and 1 lets the first Math.Min take the observed value.
            /// </summary>
            public static float closestRange = float.MaxValue, flashAtRest, leastFlash = 1;
            public static bool particlesWritten, sphereSlimeMoving, boxFlyWhole, boxFlyLeft, shaken, settled;
            public static ShaderResourceView[] chainGiven, chainExpected;
            /// <summary>
            /// Octant codes 0 to 7 of the goal points of exploding boxes.
            /// </summary>
            public static HashSet<int> explodeOctants = new HashSet<int>();

            static T Get<T>(object part, string field) { return Shared.Get<T>(part, field); }

            /// <summary>
            /// Reads the scene's private object list, so it needs scene to have been set by the
            /// first Note call.
            /// </summary>
            public static bool InScene(SceneObject sceneObject) { return Get<List<SceneObject>>(scene, "objects").Contains(sceneObject); }

            /// <summary>
            /// PostProcessSystem keeps its filters as key/filter pairs in a private static list;
            /// this returns the filters in list order.
            /// </summary>
            static Filter[] Chain()
            {
                var filters = typeof(PostProcessSystem).GetField("filters", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                return ((List<KeyValuePair<int, Filter>>)filters).Select(pair => pair.Value).ToArray();
            }

            /// <summary>
            /// Called from a sample taken while a part should be playing. It records which
            /// instances have started and whether that part's camera is the scene's current one.
            /// </summary>
            static void Part(SceneObject camera)
            {
                started.Add(instances.Select(instance => instance.started).ToArray());
                partCameraCurrent.Add(scene.currentCamera == camera);
            }

            /// <summary>
            /// Inverting the camera's local matrix, taken here as a view matrix, gives its world
            /// transform, whose translation is the eye position.
            /// </summary>
            static Vector3 Eye(int part) { return Matrix.Invert(Get<SceneObject>(parts[part], "camera").local).TranslationVector; }

            public static void Note(Demo demo, double time)
            {
                if (scene == null)
                {
                    scene = Get<Scene>(demo, "mainScene");
                    instances = Get<TimelineSystem>(demo, "timelineSystem").mainTimeline.children.ToArray();
                    parts = instances.Select(instance => instance.timeline).ToArray();
                    sphere = (SphereTimeline)parts[3];
                    samples = Samples(demo);
                }
                if (time < 41)
                {
                    var center = Get<SceneObject>(parts[0], "center").getComponent<Emitter>();
                    // A particle counts as reversed when the dot product of its new and previous
                    // velocities is below -0.99 times the product of their lengths, an angle over
                    // about 172 degrees. For example, (0, 0, 2) against (0, 0, -3) gives -6, which
                    // is below -5.94. Matching by index relies on the particle array keeping its
                    // order between ticks.
                    if (velocities != null) mostReversed = Math.Max(mostReversed, center.particles.Where((p, i) => Vector3.Dot(p.velocity, velocities[i]) < -0.99f * p.velocity.Length() * velocities[i].Length()).Count());
                    velocities = center.particles.Select(p => p.velocity).ToArray();
                }
                var points = Get<List<Vector3>>(sphere, "spherePoints");
                var sphereObjects = Get<Dictionary<int, SphereObject>>(sphere, "sphereObjects").Values;
                // A box is home when it is not temporary and its current point equals the sphere
                // point at its id.
                mostBoxesHome = Math.Max(mostBoxesHome, sphereObjects.Count(so => !so.temp && so.currentPoint == points[so.id]));
                // Boxes whose goal is further than 7900 from the origin are taken as exploding.
                // Their octant is coded X > 0 as 1, Y > 0 as 2 and Z > 0 as 4, so a goal of
                // (-8000, 100, 50) falls in octant 6.
                explodeOctants.UnionWith(sphereObjects.Where(so => so.goalPoint.Length() > 7900).Select(so => (so.goalPoint.X > 0 ? 1 : 0) + (so.goalPoint.Y > 0 ? 2 : 0) + (so.goalPoint.Z > 0 ? 4 : 0)));
                mostLetters = Math.Max(mostLetters, Get<List<int>>(sphere, "letterObjects").Count);
                closestRange = Math.Min(closestRange, Get<CameraObject>(sphere, "cameraObject").range);
                leastFlash = Math.Min(leastFlash, Get<FlashFilter>(sphere, "flashFilter").Position);
                // Once the letters trigger is hit, the camera is still when its local matrix
                // equals the fixed view from (-2000, 0, -4800) towards (-2000, 0, -1000). Settled
                // is updated before shaken, so it needs a still tick after some earlier tick that
                // was not still.
                if (Get<Trigger>(sphere, "lettersTrigger").hit)
                {
                    var still = Get<CameraObject>(sphere, "cameraObject").camera.local == Matrix.LookAtLH(new Vector3(-2000, 0, -4800), new Vector3(-2000, 0, -1000), Vector3.UnitY);
                    settled |= shaken && still;
                    shaken |= !still;
                }
                // Counted on each tick before 1 s, so the value left is that of the last such
                // tick.
                if (time < 1) leftAliveBefore = Get<SceneObject>(parts[0], "left").getComponent<Emitter>().particles.Count(p => p.energy > 0);
                // ToList copies the due samples so they can be removed from samples inside the
                // loop; removal makes each one run only once.
                foreach (var sample in samples.Where(sample => sample.Key <= time).ToList())
                {
                    sample.Value();
                    samples.Remove(sample);
                }
            }

            /// <summary>
            /// Maps demo times in seconds to the checks taken at them.
            /// </summary>
            static List<KeyValuePair<double, Action>> Samples(Demo demo)
            {
                var renderer = Get<DeferredRender>(demo, "renderer");
                var boxFly = parts[2];
                // True only when the plane, every pillar and a DOFFilter in the chain are all
                // present at once.
                Func<bool> boxFlyInScene = () => InScene(Get<SceneObject>(boxFly, "plane")) && Get<SceneObject[]>(boxFly, "scenePillars").All(InScene) && Chain().Any(filter => filter is DOFFilter);
                var all = new Dictionary<double, Action>
                {
                    [10] = () =>
                    {
                        Part(Get<SceneObject>(parts[0], "camera"));
                        slimeCamera[0] = Get<SceneObject>(parts[0], "camera").local;
                        var left = Get<SceneObject>(parts[0], "left").getComponent<Emitter>();
                        leftAliveAfter = left.particles.Count(p => p.energy > 0);
                        var center = Get<SceneObject>(parts[0], "center").getComponent<Emitter>();
                        // Finds the first live centre particle, maps the emitter's vertex buffer
                        // for reading and seeks to that particle's stripe. There the test expects
                        // its position as a Vector3 followed by its colour as a Color4, equal to
                        // what the particle holds on the CPU.
                        var alive = Array.FindIndex(center.particles, p => p.energy > 0);
                        DataStream stream;
                        Shared.Device.ImmediateContext.MapSubresource(center.mesh.vertexBuffer, MapMode.Read, MapFlags.None, out stream);
                        stream.Position = alive * ParticleMesh.StripeSize;
                        particlesWritten = alive >= 0 && stream.Read<Vector3>() == center.particles[alive].position && stream.Read<Color4>() == center.particles[alive].color;
                    },
                    [20] = () => slimeCamera[1] = Get<SceneObject>(parts[0], "camera").local,
                    [50] = () => { Part(Get<SceneObject>(parts[1], "camera")); ballCamera[0] = Eye(1); },
                    [68] = () => ballCamera[1] = Eye(1),
                    [85] = () => { Part(Get<SceneObject>(parts[2], "camera")); boxFlyCamera[0] = Eye(2); boxFlyWhole = boxFlyInScene(); },
                    [105] = () => boxFlyCamera[1] = Eye(2),
                    [116] = () => { boxFlyLeft = !InScene(Get<SceneObject>(boxFly, "plane")) && !Chain().Any(filter => filter is DOFFilter); flashAtRest = Get<FlashFilter>(sphere, "flashFilter").Position; },
                    [120] = () =>
                    {
                        // The sphere part's camera is the one inside its CameraObject.
                        Part(Get<CameraObject>(sphere, "cameraObject").camera);
                        var alive = Get<SceneObject>(sphere, "slime").getComponent<Emitter>().particles.Where(p => p.energy > 0).ToArray();
                        sphereSlimeAlive = alive.Length;
                        // Every live slime particle must have a non-zero velocity.
                        sphereSlimeMoving = alive.All(p => p.velocity != Vector3.Zero);
                    },
                    [160] = () =>
                    {
                        // Records the input each sphere filter was given and the depth view
                        // PostProcessSystem holds. The expected wiring is that bloom reads the
                        // renderer's output, flash reads bloom's, sobel reads flash's, and depth
                        // is the renderer's depth view.
                        var filters = new Filter[] { Get<BloomFilter>(sphere, "bloomFilter"), Get<FlashFilter>(sphere, "flashFilter"), Get<SobelFilter>(sphere, "sobelFilter") };
                        chainGiven = filters.Select(filter => Get<ShaderResourceView>(filter, "inputRV")).Concat(new[] { PostProcessSystem.Depth }).ToArray();
                        chainExpected = new[] { renderer.output }.Concat(filters.Take(2).Select(filter => filter.output)).Concat(new[] { renderer.DepthView }).ToArray();
                    },
                };
                return all.ToList();
            }
        }

        [Fact]
        public void TheTimelinePlaysEachPartInItsTimeWithItsCameraAndEachEndTakesItsObjectsAway()
        {
            // Reading Shared.Demo plays the whole demo first if no other test has yet, so Played
            // is filled.
            var demo = Shared.Demo;
            var parts = Played.parts;
            // Each sample that called Part found that part's camera current.
            Assert.Equal(new[] { true, true, true, true }, Played.partCameraCurrent);
            for (int part = 0; part < 4; part++)
            {
                // Row i comes from the sample inside part i, which must see only instance i
                // started; for example, row 2 is false, false, true, false.
                Assert.Equal(Enumerable.Range(0, 4).Select(i => i == part), Played.started[part]);
            }
            // Every scene object the four parts own, the sphere's boxes included, must be gone
            // from the scene after the run, and no instance may still be marked started.
            var removed = new[] { "ball", "light", "camera" }.Select(field => Shared.Get<SceneObject>(parts[1], field))
                .Concat(Shared.Get<SceneObject[]>(parts[2], "scenePillars")).Concat(new[] { Shared.Get<SceneObject>(parts[2], "plane") })
                .Concat(new[] { Shared.Get<SceneObject>(parts[3], "slime"), Shared.Get<CameraObject>(parts[3], "cameraObject").camera, Shared.Get<SpikeObject>(parts[3], "spikeObject").SceneObject })
                .Concat(Shared.Get<Dictionary<int, SphereObject>>(parts[3], "sphereObjects").Values.Select(so => so.sceneObject));
            Assert.DoesNotContain(removed, Played.InScene);
            Assert.DoesNotContain(true, Shared.Get<TimelineSystem>(demo, "timelineSystem").mainTimeline.children.Select(instance => instance.started));
        }

        [Fact]
        public void SlimeOrbitsItsCameraAndTrack12StartsItsSideEmitters()
        {
            Assert.NotNull(Shared.Demo);
            Assert.NotEqual(Played.slimeCamera[0], Played.slimeCamera[1]);
            // The left emitter had no live particles before 1 s and 1000 at 10 s.
            Assert.Equal(new[] { 0, 1000 }, new[] { Played.leftAliveBefore, Played.leftAliveAfter });
        }

        [Fact]
        public void BallsCameraGoesRoundTheBall()
        {
            Assert.NotNull(Shared.Demo);
            Assert.NotEqual(Played.ballCamera[0], Played.ballCamera[1]);
            // The eye moved but kept its distance from the origin to one decimal place, as an
            // orbit around the origin would.
            Assert.Equal(Played.ballCamera[0].Length(), Played.ballCamera[1].Length(), 1);
        }

        [Fact]
        public void BoxFlyRaisesItsPillarsOutOfItsPlaneUnderDepthOfFieldAsItsCameraComesForward()
        {
            Assert.NotNull(Shared.Demo);
            Assert.True(Played.boxFlyWhole, "pillars, plane and DOFFilter while BoxFly plays");
            Assert.True(Played.boxFlyLeft, "no plane nor DOFFilter after it");
            // Between 85 s and 105 s the eye advanced by more than 1000 along Z.
            Assert.True(Played.boxFlyCamera[1].Z > Played.boxFlyCamera[0].Z + 1000);
        }

        [Fact]
        public void SphereEmitsItsSlimeShootsItsBoxesComesInAndWritesAndExplodesTheText()
        {
            Assert.NotNull(Shared.Demo);
            Assert.True(Played.sphereSlimeAlive > 0 && Played.sphereSlimeMoving, Played.sphereSlimeAlive + " slime particles alive");
            // On some tick every sphere point had its box home. The camera range reached exactly
            // 1500, letters appeared and were all gone by the end, and exploding goals covered all
            // eight octants.
            Assert.Equal(Shared.Get<List<Vector3>>(Played.parts[3], "spherePoints").Count, Played.mostBoxesHome);
            Assert.Equal(1500, Played.closestRange);
            Assert.True(Played.mostLetters > 0);
            Assert.Empty(Shared.Get<List<int>>(Played.parts[3], "letterObjects"));
            Assert.Equal(8, Played.explodeOctants.Count);
        }

        [Fact]
        public void EachFrameWritesTheParticlesAndRunsThePostProcessChain()
        {
            Assert.NotNull(Shared.Demo);
            Assert.True(Played.particlesWritten);
            // Compares the inputs recorded at 160 s with the outputs they should be, element by
            // element.
            Assert.Equal(Played.chainExpected, Played.chainGiven);
        }

        [Fact]
        public void MidiNotesDriveSlimeAndSphere()
        {
            Assert.NotNull(Shared.Demo);
            // More than 2000 centre particles reversed within a single tick before 41 s.
            Assert.True(Played.mostReversed > 2000, Played.mostReversed + " centre particles reversed");
            // The flash filter stood at 1 at 116 s and dipped below 1 on some tick.
            Assert.Equal(1, Played.flashAtRest);
            Assert.True(Played.leastFlash < 1);
            Assert.True(Played.shaken && Played.settled);
        }
    }
}

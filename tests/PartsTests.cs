using System.Collections.Generic;
using System.Linq;
using Prirerix.Engine;
using Prirerix.Parts.Sphere;
using Prirerix.Player;
using Prirerix.PostProcess;
using Prirerix.Render;
using SharpDX;
using SharpDX.Direct3D11;
using Xunit;
using SphereTimeline = Prirerix.Parts.Sphere.Sphere;

namespace Prirerix.Tests
{
    /// <summary>
    /// The demo's frames played from 0 to 173.5 s at 20 frames a second, once, with what the parts did on the way
    /// </summary>
    public class PartsTests
    {
        class Run
        {
            public bool[] partCameraCurrent = new bool[4];
            public List<bool[]> started = new List<bool[]>();
            public ShaderResourceView[] chain = new ShaderResourceView[3];
            public ShaderResourceView[] expectedChain;
            public bool particlesWritten;
            public int leftAliveBefore, leftAliveAfter, centerReversed;
            public float flashPosition;
            public bool shaken, settled;
            public int boxes, spherePoints, mostLetters, lettersLeft;
        }

        static Run run;

        static Run Play()
        {
            if (run != null) return run;
            var r = new Run();
            var scene = Shared.Get<Scene>(Shared.Demo, "mainScene");
            var instances = Shared.Get<TimelineSystem>(Shared.Demo, "timelineSystem").mainTimeline.children;
            var parts = instances.Select(instance => instance.timeline).ToArray();
            var sphere = (SphereTimeline)parts[3];
            var sphereCamera = Shared.Get<CameraObject>(sphere, "cameraObject").camera;
            var cameras = parts.Take(3).Select(part => Shared.Get<SceneObject>(part, "camera")).Concat(new[] { sphereCamera }).ToArray();
            var left = Shared.Get<SceneObject>(parts[0], "left").getComponent<Emitter>();
            var center = Shared.Get<SceneObject>(parts[0], "center").getComponent<Emitter>();
            var letters = Shared.Get<List<int>>(sphere, "letterObjects");
            var renderer = Shared.Get<DeferredRender>(Shared.Demo, "renderer");
            r.expectedChain = new[] { Shared.Get<FlashFilter>(sphere, "flashFilter").output, Shared.Get<SobelFilter>(sphere, "sobelFilter").output, renderer.output };
            var cameraBase = Matrix.LookAtLH(new Vector3(-2000, 0, -4800), new Vector3(-2000, 0, -1000), Vector3.UnitY);
            Vector3[] velocities = null;

            for (int frame = 0; frame <= 3470; frame++)
            {
                if (frame == 120) velocities = center.particles.Select(p => p.velocity).ToArray();
                var output = Shared.Frame(frame / 20.0, 0.05f);
                switch (frame)
                {
                    case 39: r.leftAliveBefore = left.particles.Count(p => p.energy > 0); break;
                    case 40: r.leftAliveAfter = left.particles.Count(p => p.energy > 0); break;
                    case 120: r.centerReversed = center.particles.Where((p, i) => p.velocity == -velocities[i]).Count(); break;
                    case 400:
                        DataStream stream;
                        Shared.Device.ImmediateContext.MapSubresource(center.mesh.vertexBuffer, MapMode.Read, MapFlags.None, out stream);
                        r.particlesWritten = stream.Read<Vector3>() == center.particles[0].position && stream.Read<Color4>() == center.particles[0].color;
                        break;
                    case 2362: r.flashPosition = Shared.Get<FlashFilter>(sphere, "flashFilter").Position; break;
                    case 2400: r.chain[0] = output; break;
                    case 2990:
                        r.boxes = Shared.Get<Dictionary<int, SphereObject>>(sphere, "sphereObjects").Count;
                        r.spherePoints = Shared.Get<List<Vector3>>(sphere, "spherePoints").Count;
                        break;
                    case 3100: r.chain[1] = output; break;
                    case 3470: r.chain[2] = output; break;
                }
                if (frame >= 3201 && frame <= 3203) r.shaken |= sphereCamera.local != cameraBase;
                if (frame == 3206) r.settled = sphereCamera.local == cameraBase;
                r.mostLetters = System.Math.Max(r.mostLetters, letters.Count);
                foreach (var part in new[] { 400, 1200, 1900, 2800 }.Select((f, i) => new { f, i }).Where(x => x.f == frame))
                {
                    r.partCameraCurrent[part.i] = scene.currentCamera == cameras[part.i];
                    r.started.Add(instances.Select(instance => instance.started).ToArray());
                }
            }
            r.started.Add(instances.Select(instance => instance.started).ToArray());
            r.lettersLeft = letters.Count;
            return run = r;
        }

        [Fact]
        public void TheTimelinePlaysEachPartInItsTimeWithItsCameraAndEndsThem()
        {
            var r = Play();
            Assert.Equal(new[] { true, true, true, true }, r.partCameraCurrent);
            for (int part = 0; part < 5; part++)
            {
                Assert.Equal(Enumerable.Range(0, 4).Select(i => i == part), r.started[part]);
            }
        }

        [Fact]
        public void EachFrameWritesTheParticlesAndRunsThePostProcessChain()
        {
            var r = Play();
            Assert.True(r.particlesWritten);
            Assert.Equal(r.expectedChain, r.chain);
        }

        [Fact]
        public void MidiNotesDriveSlimeAndSphere()
        {
            var r = Play();
            Assert.Equal(new[] { 0, 1000 }, new[] { r.leftAliveBefore, r.leftAliveAfter });
            Assert.True(r.centerReversed > 2900, r.centerReversed + " centre particles reversed");
            Assert.Equal(0.5f, r.flashPosition, 3);
            Assert.True(r.shaken && r.settled);
        }

        [Fact]
        public void SphereShootsItsBoxesWritesTheTextAndExplodesIt()
        {
            var r = Play();
            Assert.Equal(r.spherePoints, r.boxes);
            Assert.Equal(115, r.mostLetters);
            Assert.Equal(0, r.lettersLeft);
        }
    }
}

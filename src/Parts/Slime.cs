/*
 * Builds an opening scene from three particle emitters, a point light and a camera, and adds them
 * all to the scene passed in. Two side emitters sit mirrored along z and stay idle, while a centre
 * emitter sprays continuously from a mesh surface; all three share one textured material. Update
 * moves the camera on a fixed-radius orbit around the origin, driven by real runtime. NoteSet is
 * meant to be hooked to MIDI note starts: it switches on the side emitters and reverses the centre
 * particles. Construction reads the console-bound asset loader and device, so binding has to
 * happen before any asset is fetched.
 */
namespace Prirerix.Parts {
    using System;
    using System.Linq;
    using Prirerix.Engine;
    using Prirerix.Loader;
    using Prirerix.Loader.Resource;
    using Prirerix.Player;
    using Prirerix.Systems;
    using SharpDX;

    using SharpDX.Direct3D11;

    /// <summary>
    /// A timeline part whose length is given by the caller. Its scene objects stay in the shared
    /// scene, so the renderer and particle system pick them up every frame.
    /// </summary>
    internal class Slime : Timeline {

        /// <summary>
        /// Sound System 01
        /// </summary>
        SceneObject left;

        /// <summary>
        /// Sound System 02
        /// </summary>
        SceneObject right;

        /// <summary>
        /// Particle System
        /// </summary>
        SceneObject center;

        /// <summary>
        /// Sphere
        /// </summary>
        SceneObject ball;

        /// <summary>
        /// Point light
        /// </summary>
        SceneObject light;

        /// <summary>
        /// First person camera
        /// </summary>
        SceneObject camera;

		/// <summary>
		/// The assetloader.
		/// </summary>
		[ConsoleVariable("e_assetLoader")]
		public AssetLoader assetLoader {
			// Filled by ConsoleSystem.SetBindings from the variable registered under
			// "e_assetLoader"; it stays unset until the constructor's first statement runs.
			set;
			get;
		}

		/// <summary>
		/// The Direct3D device.
		/// </summary>
		[ConsoleVariable("r_device")]
		public Device device {
			set;
			get;
		}

		/// <summary>
		/// The randomizer.
		/// </summary>
		[ConsoleVariable("e_random")]
		public Random rnd {
			set;
			get;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Slime"/> class.
		/// </summary>
		/// <param name="scene">The scene.</param>
		/// <param name="length">The length of this effect.</param>
		public Slime(Scene scene, double length)
			: base(length) {
			// Must stay the first statement, because every GetAsset call and ShaderResourceView
			// below reads the bound assetLoader and device.
			ConsoleSystem.SetBindings(this);

            /* Scene objects */
            this.left = new SceneObject("left");
            this.right = new SceneObject("right");
            this.center = new SceneObject("center");
            this.ball = new SceneObject("ball");

            /* Load textures */
            var text = this.assetLoader.GetAsset<Texture2D>("img/spheretan3");
            ShaderResourceView textView = new ShaderResourceView(this.device, text);
            
            var height = this.assetLoader.GetAsset<Texture2D>("img/sphere");
            ShaderResourceView heightView = new ShaderResourceView(this.device, height);

            // Declared outside the blocks so that later blocks can reuse them: the centre emitter
            // takes its spawn surface from d3d, and all three emitters share mat2.
            Lanmeno3DFile d3d;
            Material mat2;

            /* Create Emitter/Particle Effect for sound 01 */
            {
                var mat = new Material {
                    height = null,
                    texture = null,
                    transparent = false,
                    lightAmbient = 1.5f,
                    lightDistortion = 0.185f,
                    lightPower = 3f,
                    lightScale = 4f,
                    specularPower = 100f,
                    subsurfaceColor = new Color3(1, 0, 0)
                };

                // The "GeoSphere001" mesh inside this model becomes the centre emitter's spawn
                // surface further down.
                d3d = this.assetLoader.GetAsset<Lanmeno3DFile>("models/ball");

                var height2 = this.assetLoader.GetAsset<Texture2D>("img/spheretan3");
                ShaderResourceView heightView2 = new ShaderResourceView(this.device, height2);

                var text2 = this.assetLoader.GetAsset<Texture2D>("img/sphere3");
                ShaderResourceView textView2 = new ShaderResourceView(this.device, text2);

                // One material instance for every emitter, so a change here alters the look of all
                // three particle sets at once.
                mat2 = new Material {
                    height = heightView2,
                    texture = textView2,
                    transparent = false,
                    lightAmbient = 4f,
                    lightDistortion = 0.5f,
                    lightPower = 5f,
                    lightScale = 4f,
                    specularPower = 100f,
                    subsurfaceColor = new Color3(0, 1, 0),
                };

                // The left emitter fires a single, non-continuous burst, and only after NoteSet
                // sees track 12, because emit starts as false.
                var emit = this.left.addComponent<Emitter>();
                emit.particleCount = 1000;
                emit.constantForce = new Vector3(0f, 0f, 0f);
                emit.minVelocity = 100f;
                emit.maxVelocity = 0;
                emit.minEnergy = 1000;
                emit.maxEnergy = 1000;
                emit.minSpawn = 5000;
                emit.maxSpawn = 5000;
                emit.friction = 0.9999f;
                emit.minRangeFactor = 0.95f;
                emit.areaEllipsoid = new Vector3(1, 50, 1);
                emit.worldSpace = true;
                emit.material = mat2;
                emit.continous = false;
                // Velocity is 0 on x, anywhere in -1..1 on y, and fixed at -10 on z, so particles
                // drift along negative z; the right emitter mirrors this with +10.
                emit.velMin = new Vector3(0f, -1f, -10f);
                emit.velMax = new Vector3(0f, 1f, -10f);
                emit.emit = false;
                // Each emitter gets its own ParticleEffect with a fresh filter instance; none of
                // them share GPU state.
                var particle = this.left.addComponent<ParticleEffect>(new ParticleEffect(this.device, new Effects.SlimeParticleEffectFilter(device, this.assetLoader)));
                // Added only after the components are configured, so the first particle update
                // already sees the final settings.
                scene.@add(this.left);
            }

            /* Create Emitter/Particle Effect for sound 02 */
            {
                var emit = this.right.addComponent<Emitter>();
                emit.particleCount = 1000;
                emit.constantForce = new Vector3(0f, 0f, 0f);
                emit.minVelocity = 100f;
                emit.maxVelocity = 0;
                emit.minEnergy = 1000;
                emit.maxEnergy = 1000;
                emit.minSpawn = 5000;
                emit.maxSpawn = 5000;
                emit.friction = 0.9999f;
                emit.minRangeFactor = 0.95f;
                emit.areaEllipsoid = new Vector3(1, 50, 1);
                emit.worldSpace = true;
                emit.material = mat2;
                emit.continous = false;
                // Mirrored z velocity (+10) against the left emitter's -10 sends the two bursts in
                // opposite directions.
                emit.velMin = new Vector3(0f, -1f, 10f);
                emit.velMax = new Vector3(0f, 1f, 10f);
                emit.emit = false;
                var particle = this.right.addComponent<ParticleEffect>(new ParticleEffect(this.device, new Effects.SlimeParticleEffectFilter(device, this.assetLoader)));
                scene.@add(this.right);
            }

            /* Create Emitter/Particle Effect for particle system */
            {
                // The centre emitter is the only one active from the start (emit and continous are
                // both true).
                var emit = this.center.addComponent<Emitter>();
                emit.particleCount = 3000;
                emit.constantForce = new Vector3(0f, 0f, 0f);
                emit.minVelocity = 5f;
                emit.maxVelocity = 15f;
                emit.minEnergy = 3f;
                emit.maxEnergy = 30f;
                emit.minSpawn = 1000;
                emit.maxSpawn = 1000;
                emit.friction = 0.9999f;
                emit.minRangeFactor = 1f;
                emit.areaEllipsoid = new Vector3(500f, 500f, 500f);
                // Local space means spawned particles follow the centre object's transform,
                // including the 1.5 scale and the 12.5 z offset set below.
                emit.worldSpace = false;
                emit.emitSurface = d3d.getMesh("GeoSphere001");
                emit.material = mat2;
                emit.continous = true;
                emit.velMin = new Vector3(-1f, -1f, -1f);
                emit.velMax = new Vector3(1f, 1f, 1f);
                emit.emit = true;
                var particle = this.center.addComponent<ParticleEffect>(new ParticleEffect(this.device, new Effects.SlimeParticleEffectFilter(device, this.assetLoader)));
                // Only the scale part of the local matrix is written here; the translation
                // assigned later leaves this scale intact.
                this.center.local.ScaleVector = new Vector3(1.5f);
                scene.@add(this.center);
            }



            //translate the spheres away from the center
            this.left.local.TranslationVector = new Vector3(0f, 0f, 25f);
            // The side emitters end up 50 units apart, at z = +25 and z = -25, with the centre
            // halfway between 0 and the left one.
            this.right.local.TranslationVector = new Vector3(0f, 0f, -25f);
            this.center.local.TranslationVector = new Vector3(0f, 0f, 12.5f);

            /* Light Scene object */
            this.light = new SceneObject("light");
            this.light.addComponent<PointLight>(new PointLight(new Color3(1, 1, 1), 160 + 65));
			// Replaces the whole local matrix, so the light carries no rotation or scale, only the
			// offset to z = -150.
			this.light.local = Matrix.Translation(new Vector3(0, 0, -150));
            scene.@add(this.light);

            /* Camera Scene object */
            this.camera = new SceneObject("camera");
            // The projection uses a 60° vertical field of view (π/3), a 1280:720 aspect matching
            // DOFFilter's 1280×720 output, and depth from 1 to 8000.
            this.camera.addComponent<Camera>(new Camera() {
                projection = Matrix.PerspectiveFovLH((float)Math.PI / 3f, 1280f / 720f, 1f, 8000f),
            });
            // This is the starting view only; every Update call overwrites camera.local.
            this.camera.local = Matrix.LookAtLH(new Vector3(0f, 0f, -100), new Vector3(0f, 0f, 1f), Vector3.UnitY);
            // DOFFilter reads the projection and DepthOfField from scene.currentCamera's Camera
            // component, so the current camera must carry one.
            scene.currentCamera = this.camera;
            scene.@add(this.camera);
		}
		
		/// <summary>
		/// Updates the current state of the timeline.
		/// </summary>
		/// <param name="pos">The position inside the timeline.</param>
		/// <param name="realTime">The real(=system) runtime where the timeline is currently visible inside [0:timeline.length]</param>
		public override void Update(float pos, double realTime) {
			// The camera position turns (1200, 0, 0) about z by realTime/8 radians, then about x
			// by realTime/5.2 radians. Rotation keeps the length, so the camera always stays 1200
			// units from the origin, well inside the 8000 far plane. For example, at realTime = 0
			// the camera sits at (1200, 0, 0).
			Vector3 cameraPos = Vector3.TransformCoordinate(
				new Vector3(1200f, 0f, 0f),
				Matrix.RotationZ((float)realTime / 8f) *
                Matrix.RotationX((float)realTime / 5.2f));

            // The camera always looks at the origin with y as up; pos is not used, so the motion
            // depends only on real runtime.
            this.camera.local = Matrix.LookAtLH(cameraPos, new Vector3(0f, 0f, 0f), Vector3.UnitY);
        }

		/// <summary>
		/// Event handler when both Sound Systems' musics are set.
		/// </summary>
		/// <param name="track">The track number.</param>
		public void NoteSet(int track) {
            // Track 12 only ever switches the side emitters on; nothing here turns them off, so
            // repeated notes just set the flag again.
            if (track == 12) {
                Emitter emit = this.left.getComponent<Emitter>();
                emit.emit = true;
                emit = this.right.getComponent<Emitter>();
                emit.emit = true;
            }

            switch(track) {
                case 8:
                    // Only particles alive at this moment are reversed; particles spawned
                    // afterwards keep their original direction. A second track-8 note reverses the
                    // same set back.
                    var emit = this.center.getComponent<Emitter>();
                    foreach(var particle in emit.particles) {
                        particle.velocity *= -1;
                    }
                    break;
            }

            // Logs every incoming track, including the ones with no effect, which helps when
            // mapping MIDI tracks to reactions.
            ConsoleSystem.WriteLine("Track: " + track);
        }
	}
}

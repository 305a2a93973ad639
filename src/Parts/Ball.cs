namespace Prirerix.Parts {
    using System;
    using Prirerix.Engine;
    using Prirerix.Loader;
    using Prirerix.Loader.Resource;
    using Prirerix.Player;
    using Prirerix.Systems;
    using SharpDX;

    using SharpDX.Direct3D11;

    internal class Ball : Timeline {

        /// <summary>
        /// Sphere
        /// </summary>
        SceneObject ball;

        /// <summary>
        /// Point light
        /// </summary>
        SceneObject light;

        /// <summary>
        /// Camera turning around the sphere
        /// </summary>
        SceneObject camera;

        /// <summary>
        /// The scene.
        /// </summary>
        Scene scene;

		/// <summary>
		/// The assetloader.
		/// </summary>
		[ConsoleVariable("e_assetLoader")]
		public AssetLoader assetLoader {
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
		/// Initializes a new instance of the <see cref="Ball"/> class.
		/// </summary>
		/// <param name="scene">The scene.</param>
		/// <param name="length">The length of this effect.</param>
		public Ball(Scene scene, double length)
			: base(length) {
			ConsoleSystem.SetBindings(this);
            this.scene = scene;

            /* Load textures */
            ShaderResourceView heightView = new ShaderResourceView(this.device, this.assetLoader.GetAsset<Texture2D>("img/sphere"));
            ShaderResourceView textView = new ShaderResourceView(this.device, this.assetLoader.GetAsset<Texture2D>("img/spheretan3"));

            var mat = new Material {
                height = heightView,
                texture = textView,
                transparent = false,
                lightAmbient = 1.5f,
                lightDistortion = 0.185f,
                lightPower = 3f,
                lightScale = 4f,
                specularPower = 100f,
                subsurfaceColor = new Color3(1, 0, 0)
            };

            /* Sphere Scene object */
            this.ball = new SceneObject("ball");
            this.assetLoader.GetAsset<Lanmeno3DFile>("models/ball").importNodeToObject("GeoSphere001", this.ball, mat);

            /* Light Scene object */
            this.light = new SceneObject("light");
            this.light.addComponent<PointLight>(new PointLight(new Color3(1, 1, 1), 400));
            this.light.local = Matrix.Translation(new Vector3(0, 150, -250));

            /* Camera Scene object */
            this.camera = new SceneObject("camera");
            this.camera.addComponent<Camera>(new Camera() {
                projection = Matrix.PerspectiveFovLH((float)Math.PI / 3f, 1280f / 720f, 1f, 8000f),
            });
		}

		public override void Start(double realTime) {
            this.scene.@add(this.ball);
            this.scene.@add(this.light);
            this.scene.@add(this.camera);
            this.scene.currentCamera = this.camera;
        }

		/// <summary>
		/// Turns the camera once around the sphere over the part.
		/// </summary>
		/// <param name="pos">The position inside the timeline.</param>
		/// <param name="realTime">The real(=system) runtime.</param>
		public override void Update(float pos, double realTime) {
            float angle = pos * (float)Math.PI * 2f;
            this.camera.local = Matrix.LookAtLH(new Vector3((float)Math.Sin(angle) * 400f, 100f, (float)Math.Cos(angle) * -400f), Vector3.Zero, Vector3.UnitY);
        }

		public override void End(double realTime) {
            this.scene.remove(this.ball);
            this.scene.remove(this.light);
            this.scene.remove(this.camera);
        }
	}
}

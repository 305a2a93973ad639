namespace Prirerix {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.InteropServices;

    using Prirerix.Effects;
    using Prirerix.Engine;
    using Prirerix.Loader;
    using Prirerix.Loader.Handler;
    using Prirerix.Loader.Resource;
    using Prirerix.Parts;
    using Prirerix.PostProcess;
    using Prirerix.Player;
    using Prirerix.Render;
    using Prirerix.Systems;

    using SharpDX.D3DCompiler;
    using SharpDX.Direct3D11;
    using SharpDX.DXGI;
    using SharpDX.Windows;
    using SharpDX;

    using Device = SharpDX.Direct3D11.Device;

    /// <summary>
    /// Represents the main class for the demo.
    /// </summary>
    public sealed class Demo : IDisposable {

        /// <summary>
        /// Retreives the current Performance Counter.
        /// </summary>
        /// <param name="lpPerformanceCount">The current performance counter.</param>
        /// <returns>true if stuff works out, false if the performance-counter is not available.</returns>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        /// <summary>
        /// Retreives the Performance Counter Frequency.
        /// </summary>
        /// <param name="lpFrequency">The performance counter frequency.</param>
        /// <returns>true if stuff works out, false if the performance-counter is not available.</returns>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

		/// <summary>
		/// The performance counter frequency.
		/// </summary>
		private long frequency;

        /// <summary>
        /// Gets or sets the form real client size.
        /// </summary>
        [ConsoleVariable("w_size")]
        public Size FormSize {
            get {
                return _formSize;
            }

            set {
                if (_formSize != value) {
                    _formSize = value;
                    window.ClientSize = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the demo shall be run in fullscreen mode or not.
        /// </summary>
        [ConsoleVariable("w_fullscreen")]
        public bool FullscreenMode { get; set; }

        /// <summary>
        /// Gets or sets the refresh rate with which the demo shall be run.
        /// </summary>
        [ConsoleVariable("w_refreshrate")]
        public int RefreshRate { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Demo"/> class.
        /// </summary>
        public Demo() {
            // The frequency divides every tick count in Run, so construction cannot continue
            // without it.
            if (!QueryPerformanceFrequency(out this.frequency)) {
                throw new Win32Exception();
            }

            // window and input initialization
            this.window = new RenderForm("Lanmeno demo");
            this.window.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.window.Show();
            this.window.MouseEnter += this.window_MouseEnter;
            this.window.MouseLeave += this.window_MouseLeave;
            // The window must already exist here, because the FormSize setter writes to
            // window.ClientSize.
            ConsoleSystem.SetBindings(this);
            this.directInput = new SharpDX.DirectInput.DirectInput();
            this.keyboard = new SharpDX.DirectInput.Keyboard(this.directInput);
            // DirectInput needs the keyboard acquired before Poll and GetCurrentState. Quit
            // releases it again.
            this.keyboard.Acquire();

            // D3D device, backbuffer and swapchain
            SwapChainDescription swapChainDescription = new SwapChainDescription {
                BufferCount = 1,
                Usage = Usage.RenderTargetOutput | Usage.UnorderedAccess,
                OutputHandle = this.window.Handle,
                IsWindowed = !this.FullscreenMode,
                ModeDescription = new ModeDescription(0, 0, new Rational(this.RefreshRate, 1), Format.R8G8B8A8_UNorm),
                SampleDescription = new SampleDescription(1, 0),
                Flags = SwapChainFlags.AllowModeSwitch,
                SwapEffect = SwapEffect.Discard,
            };

            // FullscreenMode and RefreshRate are read only in the description above, so changing
            // them after construction has no effect on the swap chain. A width and height of zero
            // in the mode description let DXGI take the size from the window's client area.
            Device.CreateWithSwapChain(SharpDX.Direct3D.DriverType.Hardware, DeviceCreationFlags.None, swapChainDescription, out this.device, out this.swapChain);
            ConsoleSystem.AddVariable<Device>("r_device", this.device);
            ConsoleSystem.AddVariable<SwapChain>("r_swapChain", this.swapChain);
            // BufferCount is 1, so buffer 0 is the only back buffer. Run copies each finished
            // frame into it.
            this.backBuffer = Texture2D.FromSwapChain<Texture2D>(this.swapChain, 0);
            // GetParent returns a counted reference to the factory, so it is disposed right after
            // use. IgnoreAll keeps DXGI from handling Alt+Enter and Print Screen and from watching
            // the window's messages.
            var factory = this.swapChain.GetParent<Factory>();
            factory.MakeWindowAssociation(this.window.Handle, WindowAssociationFlags.IgnoreAll);
            factory.Dispose();

            // asset loader intialization
            this.assetLoader = new AssetLoader();
            // The texture, 3DS and lanmeno handlers take the device created above, so registration
            // has to follow device creation.
            this.assetLoader.RegisterAssetHandler(new TextureAssetHandler(this.device), "jpg", "png");
            this.assetLoader.RegisterAssetHandler(new ThreeDSAssetHandler(this.device), "3ds");
            this.assetLoader.RegisterAssetHandler(new TextfileAssetHandler(), "fx", "xml", "txt", "hlsl");
            this.assetLoader.RegisterAssetHandler(new MidiAssetHandler(), "mid");
            this.assetLoader.RegisterAssetHandler(new SoundAssetHandler(), "ogg");
            this.assetLoader.RegisterAssetHandler(new Lanmeno3DAssetHandler(this.device), "lanmeno");
            this.assetLoader.RegisterAssetHandler(new ImageTextHandler(), "text");
            this.assetLoader.RegisterAssetHandler(new ShaderAssetHandler(), "fxo");
            ConsoleSystem.AddVariable<AssetLoader>("e_assetLoader", this.assetLoader);
            // A fixed seed gives the same random sequence on every run.
            ConsoleSystem.AddVariable<Random>("e_random", new Random(1233));

            /* Initialize the ProgressBar */
            this.progressBar = new ProgressBar();
            this.progressBar.Render();
            // Asset loading fills only the first half of the bar, with a progress of 100 mapping
            // to 0.5. Run fills the other half by adding 0.1 for each of the five steps
            // InitializeParts yields, which ends at 1.0.
            this.assetLoader.ProgressChanged += progress => { this.progressBar.percentage = (progress / 100) * 0.5f; this.progressBar.Render(); };
        }

		/// <summary>
		/// Handles mouse leaving the window.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The arguments.</param>
		private void window_MouseLeave(object sender, EventArgs e) {
			System.Windows.Forms.Cursor.Show();
		}

		/// <summary>
		/// Handles mouse entering the window.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The arguments.</param>
		private void window_MouseEnter(object sender, EventArgs e) {
			System.Windows.Forms.Cursor.Hide();
		}

		/// <summary>
		/// Called whenever the MidiPlayer starts a new note.
		/// </summary>
		/// <param name="track">The MIDI-track.</param>
		/// <param name="note">The actual note.</param>
		/// <param name="fullTime">The point in time this note starts.</param>
		private void midiPlayer_NoteStart(int track, Midi.Note note, double fullTime) {
            switch (track) {
                case 4:
                    break;

                case 5:
                    break;

                case 12:
                    break;

                default:
                    break;
            }
        }

		/// <summary>
		/// Initializes all subsystems.
		/// </summary>
		private void InitializeEngine() {
            // Load runs before the renderer and particle system are built, because both receive
            // this loader.
            this.assetLoader.Load();
            this.renderer = new DeferredRender(this.device, this.assetLoader);
            this.particleSystem = new ParticleSystem(this.device, this.assetLoader);
            this.timelineSystem = new TimelineSystem();

            /* Init Main Scene */
            this.mainScene = new Scene();
        }

		/// <summary>
		/// Initializes all parts.
		/// </summary>
		/// <returns>The thread-enumerator for the LongThreadVoids.</returns>
		private IEnumerable<Object> InitializeParts() {
            // Each yield ends one step. Run advances one step per frame, so the progress bar is
            // redrawn between steps.
            Console.WriteLine("Assets and music");
            Midi mid = this.assetLoader.GetAsset<Midi>("music/javuridemo_28");
            this.midiPlayer = new MidiPlayer(mid);
            ConsoleSystem.AddVariable<MidiPlayer>("e_midi", this.midiPlayer);

            // The music stream is only opened when Sounds is 1.
            if (SoundPlayer.Sounds == 1) {
                var demoSound = this.assetLoader.GetAsset<string>("music/javuridemo_26");
                SoundPlayer.soundPlayer.SetPlayerVolume(SoundPlayer.SoundVolume, SoundPlayer.SoundVolume);
                SoundPlayer.soundPlayer.OpenFile(demoSound, libZPlay.TStreamFormat.sfAutodetect);
            }

            yield return null;

            Console.WriteLine("Part 1");
            Slime slime = new Slime(this.mainScene, 41d);
            // Slime receives every MIDI note start, but only its track number.
            this.midiPlayer.NoteStart += (track, note, fullTime) => slime.NoteSet(track);
            // The start times chain: each part starts at the previous start plus the previous
            // part's constructor value (0+41=41, 41+36=77, 77+37=114). Changing one of those
            // values means moving every later start.
            this.timelineSystem.mainTimeline.Add(0d, slime);
            yield return null;

            Console.WriteLine("Part 2");
            Ball ball = new Ball(this.mainScene, 36d);
            this.timelineSystem.mainTimeline.Add(41d, ball);
            yield return null;

            Console.WriteLine("Part 3");
            BoxFly boxFly = new BoxFly(this.mainScene, 37d);
            this.timelineSystem.mainTimeline.Add(77d, boxFly);
            yield return null;

            Console.WriteLine("Part 4");
            Parts.Sphere.Sphere sphere = new Parts.Sphere.Sphere(this.mainScene, 58d);
            this.timelineSystem.mainTimeline.Add(114d, sphere);
            yield return null;
		}

		/// <summary>
		/// Starts the actual demo.
		/// </summary>
		/// <returns>The system uptime when the demo was actually started.</returns>
		private long StartDemo() {
			/* get the start time */
            long startTime;
            QueryPerformanceCounter(out startTime);

            // The offset moves the start time back so that fullRuntime begins at startOffset
            // seconds, and the seek below uses the same offset in milliseconds. For example, 12.5
            // moves the start back 12.5 × frequency ticks and seeks to 12500 ms.
            float startOffset = 0;
            startTime = startTime - (long)(startOffset * this.frequency);

            libZPlay.TStreamTime time = new libZPlay.TStreamTime { ms = (uint)(startOffset * 1000) };
            SoundPlayer.soundPlayer.Seek(libZPlay.TTimeFormat.tfMillisecond, ref time, libZPlay.TSeekMethod.smFromBeginning);
            SoundPlayer.soundPlayer.StartPlayback();

			return startTime;
		}

		/// <summary>
		/// Runs the demo.
		/// </summary>
		public void Run() {
            this.InitializeEngine();
            bool initialized = false;

            /* Prepare parts */
            IEnumerator<object> partsInitialization = this.InitializeParts().GetEnumerator();

            /* Initialize timings */
            var startTime = 0L;
            var currentTime = 0L;
            var lastFrameTime = 0L;
            double fullRuntime = 0;
            int frameCount = 0;
            float frameTimeAccumulator = 0.0f;

            SharpDX.Direct3D11.DeviceContext context = this.device.ImmediateContext;

            /* run the renderloop */
            RenderLoop.Run(
                this.window,
                delegate {

                    /* Check for Escape-quit */
                    this.keyboard.Poll();
                    SharpDX.DirectInput.KeyboardState keyboardState = this.keyboard.GetCurrentState();
                    if (keyboardState.IsPressed(SharpDX.DirectInput.Key.Escape)) {
                        this.Quit();
                    }

                    /* Initializing parts */
                    if (!initialized && partsInitialization.MoveNext()) {
                        // While InitializeParts still has steps, each frame runs exactly one step
                        // and does nothing else.
                        this.progressBar.percentage += 0.1f;
                        this.progressBar.Render();
                        return;
                    } else if (!initialized) {
                        initialized = true;
                        this.progressBar.Destroy();
                        // The previous-frame time starts at the demo start, so the first frame's
                        // delta is measured from the start and not from zero.
                        startTime = lastFrameTime = this.StartDemo();
                    } else {
                        QueryPerformanceCounter(out currentTime);
                        // Ticks divided by the frequency give seconds, e.g. 30,000,000 ticks at
                        // 10,000,000 Hz is 3.0 s.
                        fullRuntime = (double)(currentTime - startTime) / frequency;
                        float lastFrameTimeSec = (float)(currentTime - lastFrameTime) / frequency;
                        lastFrameTime = currentTime;

                        /* MIDI-Player & Timeline update */
                        midiPlayer.Update(fullRuntime);
                        // MIDI and timeline run before the world matrices are calculated, so
                        // anything they change in the scene reaches the particle update and the
                        // renderer in this same frame.
                        timelineSystem.Update(fullRuntime);

                        /* calculate world matrices */
                        mainScene.CalculateWorldMatrices();

                        /* update particle systems */
                        particleSystem.Update(this.mainScene, lastFrameTimeSec, fullRuntime);

                        /* Render Scene */
                        renderer.Render(this.mainScene);

                        /* Apply PostProcess */
                        var lastShaderResourceView = PostProcessSystem.Apply(this.renderer.output, this.renderer.DepthView, this.mainScene);

                        /* Blit to BackBuffer */
                        context.CopyResource(lastShaderResourceView.Resource, this.backBuffer);

                        /* Present the backbuffer */
                        this.swapChain.Present(0, PresentFlags.None);

                        /* update fps window title */
                        frameCount++;
                        // The frame rate is averaged over spans longer than half a second. For
                        // example, 30 frames in 0.52 s show about 57.7.
                        frameTimeAccumulator += lastFrameTimeSec;
                        if (frameTimeAccumulator > 0.5f) {
                            this.window.Text = "Lanmeno Demo - FPS: " + (frameCount / frameTimeAccumulator) + " - " + fullRuntime;
                            frameTimeAccumulator = 0.0f;
                            frameCount = 0;
                        }
                    }
                });
        }

		/// <summary>
		/// Gracefully quits the demo.
		/// </summary>
		private void Quit() {
            /* Free Keyboard */
            this.keyboard.Unacquire();

            /* Quit */
            System.Windows.Forms.Application.Exit();
        }

		/// <summary>
		/// Disposes all objects used by the demo.
		/// </summary>
		public void Dispose() {
            this.assetLoader.Dispose();
            this.window.Dispose();
            this.renderer.Dispose();
            // The back buffer and swap chain are released before the device that created them.
            this.backBuffer.Dispose();
            this.swapChain.Dispose();
            this.device.Dispose();
            this.keyboard.Dispose();
            this.directInput.Dispose();
        }

		#region "Fields"

		/// <summary>
		/// The main window in which the demo is displayed.
		/// </summary>
        private RenderForm window;

		/// <summary>
		/// The asset loader.
		/// </summary>
        private AssetLoader assetLoader;

		/// <summary>
		/// The deferred renderer.
		/// </summary>
        private DeferredRender renderer;

		/// <summary>
		/// The midi player.
		/// </summary>
        private MidiPlayer midiPlayer;

		/// <summary>
		/// The form's real size.
		/// </summary>
		private Size _formSize;

		/// <summary>
		/// The main system device.
		/// </summary>
		private Device device;

		/// <summary>
		/// The swapchain.
		/// </summary>
		private SwapChain swapChain;

		/// <summary>
		/// The main backbuffer.
		/// </summary>
		private Texture2D backBuffer;

		/// <summary>
		/// The DirectInput instance.
		/// </summary>
		private SharpDX.DirectInput.DirectInput directInput;

		/// <summary>
		/// The Keyboard instance.
		/// </summary>
		private SharpDX.DirectInput.Keyboard keyboard;

		/// <summary>
		/// The main Timeline system.
		/// </summary>
		private TimelineSystem timelineSystem;

		/// <summary>
		/// The current Particle System.
		/// </summary>
		private ParticleSystem particleSystem;

		/// <summary>
		/// The main scene.
		/// </summary>
		private Scene mainScene;

		/// <summary>
		/// The demo's progressbar.
		/// </summary>
		private ProgressBar progressBar;

		#endregion
    }
}

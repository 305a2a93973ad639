/*
 * Runs one timed scene segment around an orbiting particle emitter. After the box trigger, pooled
 * boxes fly from the emitter to points on a subdivided sphere. After the letters trigger, the
 * camera is fixed on a text area and boxes fly to points sampled from text rows, until "explode"
 * triggers scatter them outward. Update runs once per frame: it fires due triggers, then advances
 * the flash, camera, spike, emitter, box spawning and letter placement, and finally moveBoxes
 * moves every object in sphereObjects toward its goal. The spawning and letter code hand objects
 * between sphereObjects, freeObjects, letterObjects and currentMovers, which moveBoxes reads to
 * decide what happens to an object when it arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prirerix.Effects;
using Prirerix.Engine;
using Prirerix.Loader;
using Prirerix.Loader.Resource;
using static Prirerix.Loader.Resource.Midi;
using Prirerix.Player;
using Prirerix.PostProcess;
using Prirerix.Render;
using Prirerix.Systems;
using SharpDX;
using SharpDX.Direct3D11;

namespace Prirerix.Parts.Sphere
{
    class Sphere : Timeline
    {
        private class Face
        {
            public Vector3 p1;
            public Vector3 p2;
            public Vector3 p3;
            public override bool Equals(object obj)
            {
                if (obj is Face)
                {
                    Face f = obj as Face;
                    if (f.p1 == this.p1 && f.p2 == this.p2 && f.p3 == this.p3)
                    {
                        return true;
                    }
                }
                return false;
            }    

            /// <summary>
            /// Summing the corner hashes gives corners listed in any order the same hash, while
            /// Equals still requires the same order.
            /// </summary>
            public override int GetHashCode()
            {
                return p1.GetHashCode() + p2.GetHashCode() + p3.GetHashCode();
            }
        }

	    /// <summary>
	    /// Creates 3000 boxes up front, keyed by ids 0 to 2999. get() takes the id at the front of
	    /// the free list and release() appends the id, so freed ids are reused first-in first-out;
	    /// get() with no free id left throws from the list indexer.
	    /// </summary>
	    private class SphereObjectPool
	    {
        private SceneObject boxes;
		private Material boxMaterial;
		private Random rnd;
		private Dictionary<int, SphereObject> objects;
		private List<int> freeObjects;
		private Scene scene;

		public SphereObjectPool(Scene scene, Random rnd, Material boxMaterial)
		{
			this.scene = scene;
			this.rnd = rnd;
			this.boxMaterial = boxMaterial;

			objects = new Dictionary<int, SphereObject>();
			freeObjects = new List<int>();
		}

		public void generate(Lanmeno3DFile boxes)
		{
			this.boxes = new SceneObject( "boxes" );

			// Each box gets its own Material copy so that it can have a random subsurface colour
			// while sharing the template's textures; rnd.Next(7) + 1 picks one of the nodes Box001
			// to Box007.
			for( int i = 0; i < 3000; ++i )
			{
				Material mat = new Material();
				mat.height = boxMaterial.height;
				mat.texture = boxMaterial.texture;
				mat.transparent = boxMaterial.transparent;
				mat.lightAmbient = 4.0f;
				mat.lightDistortion = 0.185f;
				mat.lightPower = 4.0f;
				mat.lightScale = 1.5f;
				mat.subsurfaceColor = new Color3( (float)rnd.NextDouble(), (float)rnd.NextDouble(), (float)rnd.NextDouble() );
				SceneObject so = boxes.importNodeToObject("Box00"+(rnd.Next(7) + 1), this.boxes, mat);

				SphereObject sphere = new SphereObject();
				sphere.speed = 20;
				sphere.sceneObject = so;
				// The id doubles as the index into spherePoints for boxes launched by shootBoxes.
				sphere.id = i;

				objects.Add(i, sphere);
				freeObjects.Add(i);
			}
		}

		public SphereObject get()
		{
			int id = freeObjects[0];
			freeObjects.RemoveAt(0);
			SphereObject so = objects[id];
			// Setting goalPoint equal to currentPoint makes moveBoxes treat the box as already
			// arrived until a caller sets a new goal.
			so.currentPoint = new Vector3( 0, 0, -19000 );
			so.goalPoint = so.currentPoint;
			scene.add(so.sceneObject);

			return so;
		}

		public SphereObject get( int id )
		{
			return objects[id];
		}

		public void release(SphereObject so)
		{
			scene.remove(so.sceneObject);
			freeObjects.Add(so.id);
		}
	   }

		private Scene scene;
        private TextUtil textUtil;
		/// <summary>
		/// Goal positions on the sphere, indexed by object id.
		/// </summary>
		private List<Vector3> spherePoints;
		private SpikeObject spikeObject;

		/// <summary>
		/// Every object that moveBoxes moves; objects are added when launched and removed only when
		/// a temp object is released.
		/// </summary>
		private Dictionary<int, SphereObject> sphereObjects;

		/// <summary>
		/// Ids of non-temp boxes that have arrived once and may be borrowed as letter points; this
		/// list is separate from the pool's own free list.
		/// </summary>
		private List<int> freeObjects;
		/// <summary>
		/// Ids currently forming text; explode sends all of them outward and clears the list.
		/// </summary>
		private List<int> letterObjects;

		/// <summary>
		/// Ids launched by shootBoxes that have not yet arrived; its size caps spawning against
		/// maxMovers.
		/// </summary>
		private HashSet<int> currentMovers = new HashSet<int>();

		private int maxMovers = 100;

		private List<Trigger> triggers;

		private Vector2 textAreaTopLeft;
		private Vector2 textAreaBottomRight;

		private SceneObject slime;
		private SceneObject boxes;

		private SceneObject light;

		private CameraObject cameraObject;

		private FlashFilter flashFilter;
		private BloomFilter bloomFilter;
		private SobelFilter sobelFilter;

		/// <summary>
		/// The value -1 marks the flash or shake as inactive.
		/// </summary>
		private double flashStart = -1;
		private double shakeStart = -1;
		/// <summary>
		/// Phase offset added to the camera orbit angle; each channel-14 note advances it by 0.2π.
		/// </summary>
		private double extra = 1.5;
		private float currentHeight = -1;
		private List<int> effectIds;
		private Trigger lettersTrigger;
		private Trigger shootBoxesTrigger;

		private SphereObjectPool pool;
		private double lastRealTime;
		private double spurtStart;

        [ConsoleVariable("e_assetLoader")]
        public AssetLoader assetLoader { get; set; }

        [ConsoleVariable("r_device")]
        public Device device { get; set; }

        [ConsoleVariable("e_random")]
        public Random rnd { get; set; }

        [ConsoleVariable("e_midi")]
        public MidiPlayer midi { get; set; }

        public Sphere( Scene scene, double length )
			: base( length )
		{
            // Fills the ConsoleVariable properties (asset loader, device, random, midi), so it
            // must run before any of them are used below.
            ConsoleSystem.SetBindings( this );

			// The text area is 4000 units tall (2000 - -2000); shootLetters wraps to a new page
			// when the rows would exceed that height.
			textAreaTopLeft = new Vector2( -7000, 2000 );
			textAreaBottomRight = new Vector2( -3000, -2000 );
			Text textsAsset = assetLoader.GetAsset<Text>( "img/tekstit" );
			textUtil = new TextUtil( textsAsset, textAreaTopLeft, textAreaBottomRight );

			this.scene = scene;
			// Four subdivisions of an octahedron, scaled to radius 1800.
			spherePoints = generateSpherePoints( 4, 1800 );

			Lanmeno3DFile boxes = assetLoader.GetAsset<Lanmeno3DFile>( "models/BoxesLow" );
			Lanmeno3DFile spike = assetLoader.GetAsset<Lanmeno3DFile>( "models/lonkeropallo" );

			Texture2D greenTexture2D = assetLoader.GetAsset<Texture2D>("img/green");
			ShaderResourceView greenTextureView = new ShaderResourceView( device, greenTexture2D );

			Texture2D boxesTexture2D = assetLoader.GetAsset<Texture2D>("img/green");
			ShaderResourceView boxesTextureView = new ShaderResourceView( device, boxesTexture2D );

			Texture2D spikeTexture2D = assetLoader.GetAsset<Texture2D>( "img/test2" );
			ShaderResourceView spikeTextureView = new ShaderResourceView( device, spikeTexture2D );

			letterObjects = new List<int>();

			sphereObjects = new Dictionary<int, SphereObject>();
			freeObjects = new List<int>();
			effectIds = new List<int>();

            triggers = new List<Trigger>();
			// Each trigger fires once, in the first Update where pos exceeds its time. With the
			// two close1/far pairs, the camera range goes to 1500 at 0.3, 4500 at 0.36, 1500 at
			// 0.4 and 4500 at 0.43.
			lettersTrigger = new Trigger("kirjaimet", 0.62f);
			shootBoxesTrigger = new Trigger("ammunta", 0.2f);

			triggers.Add(shootBoxesTrigger);
			triggers.Add(new Trigger("close1", 0.3f));
			triggers.Add(new Trigger("far", 0.36f));
			triggers.Add(lettersTrigger);
			triggers.Add(new Trigger("synkka", 0.05f));
			triggers.Add(new Trigger("close1", 0.4f));
			triggers.Add(new Trigger("far", 0.43f));


			flashFilter = new FlashFilter( device, assetLoader );
			flashFilter.Color = new Vector3( 0.5f, 0.5f, 0.5f );
			bloomFilter = new BloomFilter( device, assetLoader );
			sobelFilter = new SobelFilter( device, assetLoader );

			Material boxMaterial = new Material();
			boxMaterial.height = greenTextureView;
			boxMaterial.texture = boxesTextureView;
			boxMaterial.transparent = true;
			boxMaterial.lightAmbient = 4.0f;
			boxMaterial.lightDistortion = 0.185f;
			boxMaterial.lightPower = 4.0f;
			boxMaterial.lightScale = 1.5f;
			boxMaterial.subsurfaceColor = new Color3( (float)rnd.NextDouble(), (float)rnd.NextDouble(), (float)rnd.NextDouble() );

			this.boxes = new SceneObject( "boxes" );
			// The pool copies boxMaterial per box and adds boxes to the scene only when get()
			// hands them out.
			pool = new SphereObjectPool( scene, rnd, boxMaterial );
			pool.generate( boxes );

			Material spikeMaterial = new Material();
			spikeMaterial.height = greenTextureView;
			spikeMaterial.texture = spikeTextureView;
			spikeMaterial.transparent = true;
			spikeMaterial.lightAmbient = 4.0f;
			spikeMaterial.lightDistortion = 0.185f;
			spikeMaterial.lightPower = 4.0f;
			spikeMaterial.lightScale = 1.5f;
			spikeMaterial.subsurfaceColor = new Color3( 1, 0, 0 );

			SceneObject spikeObject = new SceneObject( "spike" );
			spike.importNodeToObject("Cone001", spikeObject, spikeMaterial);

			this.spikeObject = new SpikeObject( spikeObject );
			this.spikeObject.CurrentPoint( new Vector3( 0, 0, 0 ) );
			this.spikeObject.Scale( 6 );

			slime = new SceneObject( "Slime" );
			// Overwritten every frame by updateSlime; shootBoxes launches boxes from wherever the
			// emitter currently is.
			slime.local.TranslationVector = new Vector3(0.0f, 0.0f, 4500.0f);

			Texture2D slimeTexture2D = assetLoader.GetAsset<Texture2D>("img/spheretan3");
			ShaderResourceView slimeTextureView = new ShaderResourceView(device, slimeTexture2D);

			Texture2D slimeTexture2D2 = assetLoader.GetAsset<Texture2D>("img/sphere3");
			ShaderResourceView slimeTextureView2 = new ShaderResourceView(device, slimeTexture2D2);

			Material slimeMaterial= new Material();
			slimeMaterial.height = slimeTextureView;
			slimeMaterial.texture = slimeTextureView2;
			slimeMaterial.transparent = false;
			slimeMaterial.lightAmbient = 2.0f;
			slimeMaterial.lightDistortion = 0.12f;
			slimeMaterial.lightPower = 2.0f;
			slimeMaterial.lightScale = 2.0f;
			slimeMaterial.specularPower = 100.0f;
			slimeMaterial.subsurfaceColor = new Color3( 0f, 1, 0 );

			// maxVelocity set here is replaced each frame by updateSlime's spurt formula.
			Emitter emitter = slime.addComponent<Emitter>();
			emitter.particleCount = 12600;
			emitter.constantForce = new Vector3( 0, 0, 0 );
			emitter.minVelocity = 24;
			emitter.maxVelocity = 50;
			emitter.minEnergy = 7;
			emitter.maxEnergy = 7;
			emitter.minSpawn = 1200;
			emitter.maxSpawn = 1200;
			emitter.friction = 0.9999f;
			emitter.minRangeFactor = 0.95f;
			emitter.areaEllipsoid = new Vector3( 70, 70, 70 );
			emitter.worldSpace = true;
			emitter.material = slimeMaterial;
			emitter.continous = true;

			ParticleEffect effect = new ParticleEffect( device, new SlimeParticleEffectFilter(device, assetLoader) );
			slime.addComponent<ParticleEffect>( effect );

			light = new SceneObject( "light" );
			light.addComponent<PointLight>( new PointLight( new Color3( 0.7f, 1, 0.7f), 3000.0f ) );
			// Parented to the emitter so the light follows its path.
			light.parent = slime;
			
			SceneObject cameraObject = new SceneObject("camera");
			// 60° field of view, 16:9 aspect, depth range 1 to 10000.
			cameraObject.addComponent<Camera>( new Camera { projection = Matrix.PerspectiveFovLH( (float)(Math.PI / 3.0), 1280.0f/720.0f, 1.0f, 10000.0f) } );
			cameraObject.local = Matrix.LookAtLH(new Vector3(0, 0, -4500), new Vector3(0, 0, 0), Vector3.UnitY);
			
			// range and goalRange set the orbit distance used by moveCamera.
			this.cameraObject = new CameraObject( cameraObject );
			this.cameraObject.range = 4500;
			this.cameraObject.goalRange = 4500;
		}

		public override void Start( double realTime )
		{
			flashStart = -1;
			// Seeds lastRealTime so that the first frameTime in Update measures time since Start.
			lastRealTime = realTime;

			// The numbers order the filters in the post-process chain; the Sobel filter is added
			// later at 20 by the letters trigger.
			PostProcessSystem.AddFilter(1, bloomFilter);
			PostProcessSystem.AddFilter(15, flashFilter);

			scene.add( light );

			scene.add( cameraObject.camera );
			scene.currentCamera = cameraObject.camera ;
			cameraObject.camera.local = Matrix.LookAtLH(new Vector3(0, 0, -4500), new Vector3(0, 0, 0), Vector3.UnitY);
			scene.add( spikeObject.SceneObject );

			scene.add( slime );
		}

		/// <summary>
		/// Subscribed only by the "synkka" trigger. Channel 10 restarts the flash; channel 14
		/// starts a camera shake, shifts the orbit phase and restarts the emitter velocity spurt.
		/// </summary>
		private void midi_NoteStart( int track, Note note, double fullTime )
		{
			if( note.channel == 10 )
			{
				flashStart = fullTime;
			}
			else if( note.channel == 14 )
			{
				shakeStart = fullTime;
				extra += Math.PI * 0.2;
			}

			if( note.channel == 14 )
			{
				spurtStart = fullTime;
			}
		}

		public override void End(double realTime)
		{
			// Every box a caller has taken from the pool stays in sphereObjects until it is
			// released, so this removes all boxes still in the scene.
			foreach( var pair in sphereObjects )
			{
				scene.remove( pair.Value.sceneObject );
			}
			scene.remove( slime );
			scene.remove( cameraObject.camera );
			scene.remove( spikeObject.SceneObject );
			scene.remove( light );
			// Removing a handler that was never added is a no-op for a C# event, so End works even
			// if "synkka" never fired.
			midi.NoteStart -= midi_NoteStart;

			PostProcessSystem.Remove(flashFilter);
			PostProcessSystem.Remove(bloomFilter);
			PostProcessSystem.Remove(sobelFilter);
		}

		public override void Update( float pos, double realTime )
		{
			// Frame delta in seconds; every speed below is scaled by it.
			float frameTime = (float)(realTime - lastRealTime);
			lastRealTime = realTime;

			foreach( var trig in triggers )
			{
				// The comparison is strict and the flag is set after handling, so several triggers
				// passed in one long frame all fire, in list order.
				if( trig.hit == false && pos > trig.time )
				{
					handleTrigger( trig.name, pos, realTime );
					trig.hit = true;
				}
			}

			if( flashStart != -1 )
			{
				// Progress runs from 0 to 1 over 0.2 s; for example, 0.1 s after the note it is
				// 0.5. On reaching 1 the flash ends and the filter is left at 1.
				float flashProg = (float)(realTime - flashStart);

				flashProg = Math.Min( flashProg / 0.2f, 1.0f );
				if( flashProg == 1.0f )
				{
					flashStart = -1;
					flashProg = 1;
				}
				flashFilter.Position = flashProg;
			}
			
			moveCamera( pos, frameTime, realTime );
			spikeObject.Rotate( frameTime );
			updateSlime( pos, realTime );

			// Spawning runs before moveBoxes so new objects start moving in the same frame.
			shootBoxes( pos, frameTime );

			shootLetters( pos, frameTime );

			moveBoxes( frameTime );
		}

		/// <summary>
		/// While set, no new letter points are placed until the pending explode has cleared the
		/// letters and all movers have arrived; totalHeight is the downward offset of the current
		/// row from the top of the text area.
		/// </summary>
		private bool wait = false;
		private float totalHeight = 0;

		private void shootLetters( float pos, float frameTime )
		{
			if( wait == false && lettersTrigger.hit && currentMovers.Count < maxMovers && textUtil.hasTextLeft() )
			{
				if( currentHeight == -1 )
				{
					// Caches the current row's height; -1 means it is read again on the next pass.
					currentHeight = textUtil.getRow().Height;
				}
				// Places about 500 points per second; at frameTime 0.016 the bound is 8, so 8
				// points are placed.
				for( int i = 0; i < 500 * frameTime; i++ )
				{
					Vector2 point;
					bool hadPoint = textUtil.getPoint( out point );

					if( hadPoint == false )
					{
						// The row is used up, so the offset moves down by the row height plus a
						// 150-unit gap. If the next row still fits in the 4000-unit area the frame
						// ends there. Otherwise the offset resets to the top, an explode is
						// scheduled 0.05 later and placement waits. For example, 3000 used plus a
						// 1200-high row gives 4200, which is over 4000.
						totalHeight += currentHeight + 150;
						currentHeight = -1;

						if( totalHeight + textUtil.getRow().Height <= textAreaTopLeft.Y - textAreaBottomRight.Y )
						{
							break;
						}
						else
						{
							totalHeight = 0;
						}
						triggers.Add( new Trigger( "explode", pos + 0.05f ));
						wait = true;

						return;
					}

					// Create a new SphereObject

					SphereObject so;
					// Prefers borrowing a random resting sphere box; otherwise it takes a temp box
					// from the pool, starting at radius 1300 in a random direction, which
					// moveBoxes releases after the explode.
					if( freeObjects.Count > 0 )
					{
						int id = freeObjects[rnd.Next( freeObjects.Count )];
						freeObjects.Remove( id );
						so = sphereObjects[id];
					}
					else
					{
						so = pool.get();
						so.temp = true;

						var rotPoint = new Vector3( rnd.Next( 10 )-5, rnd.Next( 10 )-5, rnd.Next( 10 )-5);
						rotPoint.Normalize();
						so.currentPoint = rotPoint * 1300;
						// Only a box not already tracked is added; a tracked one keeps its entry.
						if( sphereObjects.ContainsKey( so.id ) == false )
						{
							sphereObjects.Add( so.id, so );
						}
					}

					letterObjects.Add( so.id );
					so.speed = 20;
					maxMovers = 1000;

					// The goal is the text point shifted down by the rows already placed, in the z
					// = 0 plane.
					so.goalPoint = new Vector3( point.X , point.Y - totalHeight, 0 );
				}
			}
			else if( textUtil.hasTextLeft() == false && letterObjects.Count > 0 )
			{
				// Text is finished but letters remain, so they are scattered shortly after.
				wait = true;
				triggers.Add( new Trigger( "explode", pos + 0.08f ));
			}
			else if( wait == true && lettersTrigger.hit == true && currentMovers.Count == 0 && letterObjects.Count == 0 )
			{
				// Resumes placement only once the explode has emptied letterObjects and no
				// launched box is still moving.
				wait = false;
			}
		}

		private void explode()
		{
			foreach( var lo in letterObjects )
			{
				// Each letter object gets a random direction at radius 8000 and double speed.
				// Clearing letterObjects lets moveBoxes release temp boxes there, or send borrowed
				// sphere boxes back to their sphere points.
				Vector3 rotPoint = new Vector3( (float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f );
				rotPoint.Normalize();
				SphereObject so = pool.get(lo);
				so.goalPoint = rotPoint * 8000;
				so.speed = 40;
			}
			letterObjects.Clear();
		}

		private void handleTrigger( string name, float pos, double realTime )
		{
			// Trigger names not matched here do nothing.
			if( name == "close1" )
			{
				cameraObject.goalRange = 1500;
			}
			else if( name == "far" )
			{
				cameraObject.goalRange = 4500;
			}
			else if( name == "kirjaimet" )
			{
				// Switches to the text stage: removes the emitter, places the light at x = -2000,
				// fixes the camera looking along +z at the text area and adds edge detection.
				scene.remove( slime );
				scene.add( light );
				light.local.TranslationVector = new Vector3(-2000, 0, 0);
				cameraObject.camera.local = Matrix.LookAtLH(new Vector3(-2000, 0, -4800), new Vector3(-2000, 0, -1000), Vector3.UnitY);

				PostProcessSystem.AddFilter(20, sobelFilter);
			}
			else if( name == "explode" )
			{
				explode();
			}
			else if( name == "flash" )
			{
				flashStart = realTime;
			}
			else if( name == "synkka" )
			{
				midi.NoteStart += midi_NoteStart;
			}
		}

		private void moveCamera( float pos, float frameTime, double realTime )
		{
			if( lettersTrigger.hit )
			{
				// After the letters trigger the camera stays fixed, except during a 0.2 s shake.
				// The shake moves the eye and the target by the same random 120-unit offset, so
				// the view shifts without turning; at the end the fixed view is restored.
				if( shakeStart != -1 )
				{
					float totalTime = 0.2f;
					float elapsed = (float)(realTime - shakeStart);
					
					if( elapsed / totalTime >= 1.0f )
					{
						shakeStart = -1;

						cameraObject.camera.local = Matrix.LookAtLH(new Vector3(-2000, 0, -4800), new Vector3(-2000, 0, -1000), Vector3.UnitY);
					}
					else
					{
						Vector3 quake = new Vector3( rnd.Next( 10 )-5, rnd.Next( 10 )-5, rnd.Next( 10 )-5);
						quake.Normalize();
						quake *= 120;

						cameraObject.camera.local = Matrix.LookAtLH(new Vector3(-2000, 0, -4800) + quake, new Vector3(-2000, 0, -1000) + quake, Vector3.UnitY);
					}
				}

			}
			else
			{
				if( cameraObject.range != cameraObject.goalRange )
				{
					// Range eases toward goalRange at 10000 units per second and is clamped so it
					// never overshoots. For example, going from 4500 to 1500 at frameTime 0.016
					// moves 160 units per frame, taking about 19 frames. The int cast truncates a
					// frame shorter than 0.0001 s to no movement.
					int move = (int)(frameTime * 10000);

					if( cameraObject.range > cameraObject.goalRange )
					{
						cameraObject.range -= move;
						if( cameraObject.range < cameraObject.goalRange )
						{
							cameraObject.range = cameraObject.goalRange;
						}
					}
					else
					{
						cameraObject.range += move;
						if( cameraObject.range > cameraObject.goalRange )
						{
							cameraObject.range = cameraObject.goalRange;
						}
					}
				}
				// Orbit angle grows by 10π over the whole segment, plus the note-driven phase; x
				// and z trace a circle of the current range while y follows sin(1.8x), so the
				// camera rises and falls as it circles.
				double x = pos*Math.PI*10 + extra;
				Vector3 location = new Vector3( (float)Math.Sin(x)*cameraObject.range, (float)Math.Sin(x*1.8)*cameraObject.range, (float)Math.Cos(x)*cameraObject.range );
				cameraObject.camera.local = Matrix.LookAtLH(location, new Vector3(0, 0, 0), Vector3.UnitY);
			}

		}

		private void shootBoxes( float pos, double frameTime )
		{
			// Spawns only between the box trigger and the letters trigger. Until then no box is
			// released, so the pool hands out ids 0, 1, 2 and so on, and spawning stops once there
			// is one object per sphere point, which keeps spherePoints[so.id] in range.
			if( lettersTrigger.hit == false && shootBoxesTrigger.hit && sphereObjects.Count < spherePoints.Count && currentMovers.Count < maxMovers )
			{
				// About 100 boxes per second, but at least one per frame. For example, frameTime
				// 0.016 gives a bound of 1.6, which lets i take 0 and 1, so 2 boxes are spawned.
				for( int i = 0; i < 100 * frameTime && sphereObjects.Count < spherePoints.Count; ++i )
				{
					SphereObject so = pool.get();
					so.temp = false;

					so.currentPoint = slime.local.TranslationVector;
					sphereObjects.Add( so.id, so );

					so.goalPoint = spherePoints[so.id];
					currentMovers.Add( so.id );
				}
			}
		}

		private void moveBoxes( float frameTime )
		{
			List<int> removals = new List<int>();

			foreach( var pair in sphereObjects )
			{
				if( pair.Value.currentPoint != pair.Value.goalPoint )
				{
					var diff = (pair.Value.goalPoint - pair.Value.currentPoint);
					diff.Normalize();
					// Step length is speed × 300 units per second: speed 20 moves 6000 units per
					// second and speed 40 moves 12000. A step that would reach or pass the goal
					// snaps to it instead.
					var moveDiff = diff * pair.Value.speed * frameTime * 300;
					
					if( moveDiff.Length() < (pair.Value.currentPoint - pair.Value.goalPoint).Length() )
					{
						pair.Value.currentPoint += moveDiff;
					}
					else
					{
						pair.Value.currentPoint = pair.Value.goalPoint;
					}
				}
				else
				{
					// On arrival a sphere box that is neither free nor a letter is re-aimed at its
					// sphere point and offered for borrowing; a temp box that is no longer a
					// letter goes back to the pool.
					currentMovers.Remove( pair.Value.id );
					if( pair.Value.temp == false && freeObjects.Contains(pair.Value.id) == false && letterObjects.Contains(pair.Value.id) == false )
					{
						pair.Value.goalPoint = spherePoints[pair.Value.id];
						freeObjects.Add( pair.Value.id );
					}
					else if( pair.Value.temp == true && letterObjects.Contains(pair.Value.id) == false )
					{
						removals.Add( pair.Value.id );
						pool.release(pair.Value);
					}
				}
			}

			// Removal waits until after the foreach because changing a Dictionary while
			// enumerating it throws.
			for( int i = removals.Count-1; i >= 0; --i )
			{
				sphereObjects.Remove( removals[i] );
			}
		}

		private void updateSlime( float pos, double realTime )
		{
			// The emitter follows a three-frequency path within ±2500, ±2900 and ±3500 on x, y and
			// z.
			slime.local.TranslationVector = new Vector3((float)Math.Sin(pos*15*Math.PI) * 2500, (float)Math.Sin(pos*13*Math.PI)*2900, (float)Math.Cos(pos*25*Math.PI)*-3500);

			Emitter emitter = slime.getComponent<Emitter>();

			// A channel-14 note sets spurtStart, giving a burst of 5000 that falls linearly to the
			// floor of 50 over 0.25 s; for example, 0.1 s after the note maxVelocity is 5000 × 0.6
			// = 3000.
			emitter.maxVelocity = Math.Max( 50, 5000 * (float)(1 - Math.Min(1, (realTime - spurtStart)/0.25)));
		}

		private List<Vector3> generateSpherePoints( int iterations, int multiplier )
		{
			List<Face> faces = new List<Face>();
			Vector3[] points = new Vector3[]
			{
				new Vector3(0, 1, 0),
				new Vector3(0, -1, 0),
				new Vector3(1, 0, 1),
				new Vector3(-1, 0, 1),
				new Vector3(-1, 0, -1),
				new Vector3(1, 0, -1)
			};
			// Scaling x and z by 1/√2 brings the four points (±1, 0, ±1) onto the unit sphere,
			// giving a regular octahedron with eight faces.
			float val = (float)(1.0 / (Math.Sqrt(2.0)));
			for(int i = 0; i < points.Length; i++)
			{
				points[i].X *= val;
				points[i].Z *= val;
			}
			faces.Add( new Face { p1 = points[0], p2 = points[3], p3 = points[4] } );
			faces.Add( new Face { p1 = points[0], p2 = points[4], p3 = points[5] } );
			faces.Add( new Face { p1 = points[0], p2 = points[5], p3 = points[2] } );
			faces.Add( new Face { p1 = points[0], p2 = points[2], p3 = points[3] } );
			faces.Add( new Face { p1 = points[1], p2 = points[4], p3 = points[3] } );
			faces.Add( new Face { p1 = points[1], p2 = points[5], p3 = points[4] } );
			faces.Add( new Face { p1 = points[1], p2 = points[2], p3 = points[5] } );
			faces.Add( new Face { p1 = points[1], p2 = points[3], p3 = points[2] } );
			
			int size = 0;
			Vector3 m1 = new Vector3(0, 0, 0);
			Vector3 m2 = new Vector3(0, 0, 0);
			Vector3 m3 = new Vector3(0, 0, 0);
			for(int i = 0; i < iterations; i++)
			{
				// Capturing the count first means faces appended in this pass are not split again
				// until the next pass; each pass quadruples the faces, so 4 passes give 8 × 4⁴ =
				// 2048.
				size = faces.Count;
				for(int z = 0; z < size; z++)
				{
					m1.X = (faces[z].p1.X + faces[z].p2.X) / 2.0f;
					m1.Y = (faces[z].p1.Y + faces[z].p2.Y) / 2.0f;
					m1.Z = (faces[z].p1.Z + faces[z].p2.Z) / 2.0f;
					
					m2.X = (faces[z].p2.X + faces[z].p3.X) / 2.0f;
					m2.Y = (faces[z].p2.Y + faces[z].p3.Y) / 2.0f;
					m2.Z = (faces[z].p2.Z + faces[z].p3.Z) / 2.0f;
					
					m3.X = (faces[z].p3.X + faces[z].p1.X) / 2.0f;
					m3.Y = (faces[z].p3.Y + faces[z].p1.Y) / 2.0f;
					m3.Z = (faces[z].p3.Z + faces[z].p1.Z) / 2.0f;

					// Normalizing pushes the edge midpoints out onto the unit sphere; neighbouring
					// faces compute each shared midpoint with the same float operations, so they
					// produce identical vectors.
					m1.Normalize();
					m2.Normalize();
					m3.Normalize();
					
					// The three corner triangles must be added before the original face is
					// overwritten at the end of this step, because they read its old corners;
					// Vector3 is a struct, so each Face gets its own copy of m1 to m3.
					faces.Add( new Face { p1 = faces[z].p1, p2 = m1, p3 = m3 } );
					faces.Add( new Face { p1 = m1, p2 = faces[z].p2, p3 = m2 } );
					faces.Add( new Face { p1 = m2, p2 = faces[z].p3, p3 = m3 } );
					
					faces[z].p1 = m1;
					faces[z].p2 = m2;
					faces[z].p3 = m3;
				}
			}

			// The HashSet removes the corners shared between faces. The resulting list order
			// decides which box id maps to which sphere point.
			var set = new HashSet<Vector3>( );
			foreach( var face in faces )
			{
				set.Add( face.p1 * multiplier );
				set.Add( face.p2 * multiplier );
				set.Add( face.p3 * multiplier );
			}
			return set.ToList();
		}
    }
}

/*
 * Holds a particle emitter's spawn, velocity, energy and friction settings with its particles and
 * the vertex buffer they are drawn from. The device is bound through the r_device console variable
 * and must be present before particleCount is set, as that setter creates a buffer on it.
 */
using Prirerix.Systems;
using SharpDX;
using SharpDX.Direct3D11;

namespace Prirerix.Engine
{
	/// <summary>
	/// Emits the particles of its scene object
	/// </summary>
	public sealed class Emitter : IComponent
	{
		[ConsoleVariable("r_device")]
		public Device device { get; set; }

		private uint _particleCount;

		public Vector3 constantForce;
		public float minVelocity;
		public float maxVelocity;
		public float minEnergy;
		public float maxEnergy;
		public int minSpawn;
		public int maxSpawn;
		public float friction;
		public float minRangeFactor;
		public Vector3 areaEllipsoid;
		public bool worldSpace;
		public Material material;
		public bool continous;
		public Vector3 velMin = new Vector3(-1, -1, -1);
		public Vector3 velMax = new Vector3(1, 1, 1);
		public bool emit = true;
		public IMesh emitSurface;
		public Particle[] particles;
		public double lastEmit;
		public ParticleMesh mesh;

		public Emitter()
		{
			ConsoleSystem.SetBindings(this);
		}

		/// <summary>
		/// The number of particles; setting it creates the particles and their mesh
		/// </summary>
		public uint particleCount
		{
			get { return _particleCount; }
			set
			{
				_particleCount = value;
				// Each set replaces the particles and the mesh; for example, 100 particles take
				// 100 × ParticleMesh.StripeSize bytes of vertex buffer.
				particles = new Particle[value];
				for (int i = 0; i < value; i++) particles[i] = new Particle();

				// Dynamic with CPU write access, so the particle vertices can be rewritten from
				// the CPU.
				var vertexBuffer = new Buffer(device, new BufferDescription()
				{
					SizeInBytes = (int)value * ParticleMesh.StripeSize,
					Usage = ResourceUsage.Dynamic,
					BindFlags = BindFlags.VertexBuffer,
					CpuAccessFlags = CpuAccessFlags.Write,
					OptionFlags = ResourceOptionFlags.None,
					StructureByteStride = 0
				});
				mesh = new ParticleMesh("particles", (int)value, vertexBuffer, 0, null);
			}
		}
	}
}

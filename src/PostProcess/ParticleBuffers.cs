using SharpDX.Direct3D11;

namespace Prirerix.PostProcess
{
	/// <summary>
	/// A particle effect's views a filter works on
	/// </summary>
	public struct ParticleBuffers
	{
		public UnorderedAccessView depthstencil;
		public UnorderedAccessView diffuse;
		public UnorderedAccessView normal;
	}
}

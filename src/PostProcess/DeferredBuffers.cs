using SharpDX.Direct3D11;

namespace Prirerix.PostProcess
{
	/// <summary>
	/// The G-buffer's views a filter works on
	/// </summary>
	public struct DeferredBuffers
	{
		public UnorderedAccessView depthstencil;
		public UnorderedAccessView diffuse;
		public UnorderedAccessView normal;
		public UnorderedAccessView material;
		public UnorderedAccessView subsurface;
	}
}

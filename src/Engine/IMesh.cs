using SharpDX;
using SharpDX.Direct3D11;

namespace Prirerix.Engine
{
	/// <summary>
	/// A mesh in vertex and index buffers
	/// </summary>
	public interface IMesh
	{
		string name { get; }
		int vertexCount { get; }
		int indexCount { get; }
		Buffer vertexBuffer { get; }
		Buffer indexBuffer { get; }
		VertexBufferBinding vertexBufferBinding { get; }
		Vector3[] vertexPositions { get; }
	}
}

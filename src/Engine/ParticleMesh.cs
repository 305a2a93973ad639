/*
 * Describes a point mesh for Direct3D 11. The constructor stores caller-created vertex and index
 * buffers with their counts and builds a binding whose stride is the per-vertex size. The static
 * Elements layout declares the same position-then-color vertex format for the input assembler. The
 * properties only expose the stored values.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Prirerix.Engine
{
	/// <summary>
	/// A mesh of colored particle points
	/// </summary>
	public sealed class ParticleMesh : IMesh
	{
		#region fields

		private string _name;

		private int _vertexCount;
		private Buffer _vertexBuffer;

		private int _indexCount;
		private Buffer _indexBuffer;

		private VertexBufferBinding _vertexBufferBinding;

		private Vector3[] _vertexPositions;

		#endregion

		#region constructor

		public ParticleMesh(
			string name,
			int vertexCount,
			Buffer vertexBuffer,
			int indexCount,
			Buffer indexBuffer)
		{
			_name = name;
			_vertexCount = vertexCount;
			_vertexBuffer = vertexBuffer;
			_indexCount = indexCount;
			_indexBuffer = indexBuffer;

			// Offset 0 and a stride of StripeSize (12 + 16 = 28 bytes) must match the size of each
			// vertex written into the buffer.
			_vertexBufferBinding = new VertexBufferBinding(vertexBuffer, StripeSize, 0);
		}

		#endregion

		#region static members

		// Basic VertexType Structure
		public static InputElement[] Elements
		{
			get
			{
				// Both elements sit in slot 0 with appended offsets, so position takes bytes 0–11
				// and color bytes 12–27; each call builds a new array.
				return new InputElement[]
				{
					new InputElement("POSITION", 0, Format.R32G32B32_Float, InputElement.AppendAligned, 0),
					new InputElement("COLOR", 0, Format.R32G32B32A32_Float, InputElement.AppendAligned, 0),
				};
			}
		}

		// Strip Size
		public static int StripeSize { get { return Utilities.SizeOf<Vector3>() + Utilities.SizeOf<Color4>(); } }

		#endregion

		#region properties

		public int vertexCount
		{
			get { return _vertexCount; }
		}

		public int indexCount
		{
			get
			{
				return _indexCount;
			}
		}

		public Buffer indexBuffer
		{
			get
			{
				return _indexBuffer;
			}
		}

		public Buffer vertexBuffer
		{
			get
			{
				return _vertexBuffer;
			}
		}

		public VertexBufferBinding vertexBufferBinding
		{
			get
			{
				return _vertexBufferBinding;
			}
		}

		public string name
		{
			get
			{
				return _name;
			}
		}

		public Vector3[] vertexPositions
		{
			get
			{
				return _vertexPositions;
			}
		}

		#endregion
	}
}

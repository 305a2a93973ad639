/*
 * Presents a vertex buffer of coloured, textured screen quads as an IMesh, keeping the buffers and
 * counts it is given. Elements and StripeSize describe one vertex as position, colour and texture
 * coordinate. The binding built in the constructor steps through the buffer by that size.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Prirerix.Engine
{
	/// <summary>
	/// A mesh of coloured, textured screen quads
	/// </summary>
	public sealed class Overlay : IMesh
	{
		private string _name;
		private int _vertexCount;
		private Buffer _vertexBuffer;
		private int _indexCount;
		private Buffer _indexBuffer;
		private VertexBufferBinding _vertexBufferBinding;

		public Overlay(string name, int vertexCount, Buffer vertexBuffer, int indexCount, Buffer indexBuffer)
		{
			_name = name;
			_vertexCount = vertexCount;
			_vertexBuffer = vertexBuffer;
			_indexCount = indexCount;
			_indexBuffer = indexBuffer;
			// Offset 0 and a stride of StripeSize, 36 bytes, so vertex n starts at byte 36n.
			_vertexBufferBinding = new VertexBufferBinding(vertexBuffer, StripeSize, 0);
		}

		public static InputElement[] Elements
		{
			get
			{
				// Offsets are appended in order, giving 0, 12 and 28 bytes, for the 36 bytes of
				// StripeSize.
				return new InputElement[]
				{
					new InputElement("POSITION", 0, Format.R32G32B32_Float, InputElement.AppendAligned, 0),
					new InputElement("COLOR", 0, Format.R32G32B32A32_Float, InputElement.AppendAligned, 0),
					new InputElement("TEXCOORD", 0, Format.R32G32_Float, InputElement.AppendAligned, 0),
				};
			}
		}

		public static int StripeSize { get { return Utilities.SizeOf<Vector3>() + Utilities.SizeOf<Vector4>() + Utilities.SizeOf<Vector2>(); } }

		public int vertexCount { get { return _vertexCount; } }

		public int indexCount { get { return _indexCount; } }

		public Buffer indexBuffer { get { return _indexBuffer; } }

		public Buffer vertexBuffer { get { return _vertexBuffer; } }

		public VertexBufferBinding vertexBufferBinding { get { return _vertexBufferBinding; } }

		public string name { get { return _name; } }

		/// <summary>
		/// No CPU copy of the positions is kept.
		/// </summary>
		public Vector3[] vertexPositions { get { return null; } }
	}
}

/*
 * Wraps an already created GPU vertex and index buffer with their counts, a name and a CPU-side
 * array of positions, and describes the vertex layout those buffers use. Elements, StripeSize and
 * the Vertex struct describe the same four fields in the same order, so the three must be changed
 * together.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Prirerix.Engine
{
    public sealed class StaticMesh : IMesh
    {
        private string _name;
        private int _vertexCount;
        private Buffer _vertexBuffer;
        private int _indexCount;
        private Buffer _indexBuffer;
        private VertexBufferBinding _vertexBufferBinding;

        /// <summary>
        /// Only the array reference is stored, so later changes by the caller show through
        /// vertexPositions.
        /// </summary>
        private Vector3[] _vertexPositions;

        public StaticMesh(string name, int vertexCount, Buffer vertexBuffer, int indexCount, Buffer indexBuffer, Vector3[] vertexPositions)
        {
            this._name = name;
            this._vertexCount = vertexCount;
            this._vertexBuffer = vertexBuffer;
            this._indexCount = indexCount;
            this._indexBuffer = indexBuffer;
            // Binds from offset 0 with the 36-byte stride taken from StripeSize.
            this._vertexBufferBinding = new VertexBufferBinding(vertexBuffer, StaticMesh.StripeSize, 0);
            this._vertexPositions = vertexPositions;
        }

        /// <summary>
        /// Builds a new array on each get, and AppendAligned packs the fields at byte offsets 0,
        /// 12, 16 and 24 in input slot 0.
        /// </summary>
        public static InputElement[] Elements
        {
            get
            {
                return new[] {
                new SharpDX.Direct3D11.InputElement("POSITION", 0, Format.R32G32B32_Float, InputElement.AppendAligned, 0),
                new SharpDX.Direct3D11.InputElement("THICKNESS", 0, Format.R32_Float, InputElement.AppendAligned, 0),
                new SharpDX.Direct3D11.InputElement("TEXCOORD", 0, Format.R32G32_Float, InputElement.AppendAligned, 0),
                new SharpDX.Direct3D11.InputElement("NORMAL", 0, Format.R32G32B32_Float, InputElement.AppendAligned, 0),
            };
            }
        }

        public static int StripeSize
        {
            get
            {
                // 12 + 4 + 8 + 12 = 36 bytes per vertex.
                return
                    SharpDX.Utilities.SizeOf<Vector3>() +
                    SharpDX.Utilities.SizeOf<float>() +
                    SharpDX.Utilities.SizeOf<Vector2>() +
                    SharpDX.Utilities.SizeOf<Vector3>();
            }
        }

        public int vertexCount { get { return this._vertexCount; } }

        public int indexCount { get { return this._indexCount; } }

        public Buffer indexBuffer { get { return this._indexBuffer; } }

        public Buffer vertexBuffer { get { return this._vertexBuffer; } }

        public VertexBufferBinding vertexBufferBinding { get { return this._vertexBufferBinding; } }

        public string name { get { return this._name; } }

        public Vector3[] vertexPositions { get { return this._vertexPositions; } }

        /// <summary>
        /// Its field order matches Elements, so an array of it can fill the vertex buffer directly.
        /// </summary>
        public struct Vertex
        {
            public Vector3 position;
            public float thickness;
            public Vector2 texCoord;
            public Vector3 normal;
        }
    }
}

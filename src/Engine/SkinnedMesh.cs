/*
 * Holds one skinned mesh's Direct3D 11 vertex and index buffers together with its joint indices,
 * bind matrices and vertex positions, and describes the vertex format to the input assembler.
 * Vertex, Elements and StripeSize all describe the same record, and the constructor uses
 * StripeSize as the stride of the single vertex buffer binding. All state is set once in the
 * constructor and only read through the getters afterwards.
 */
using System;
using SharpDX.Direct3D11;
using SharpDX;
using SharpDX.D3DCompiler;
using Prirerix.Render;
using Prirerix.Loader;
using Device = SharpDX.Direct3D11.Device;
using Buffer = SharpDX.Direct3D11.Buffer;
using SharpDX.Direct3D;
using Prirerix.Systems;

namespace Prirerix.Engine {
    public sealed class SkinnedMesh : IMesh {

        /// <summary>
        /// Field order and types must match Elements exactly, because each input element starts
        /// right where the previous one ends and Direct3D reads the buffer by that layout, not by
        /// this struct.
        /// </summary>
        public struct Vertex {
            public Vector3 position;
            public float thickness;
            public Vector2 texCoord;
            public Vector3 normal;
            public Int4 indices;
            public Vector4 weight;
        }

        private readonly string _name;

        private readonly int _vertexCount;
        private readonly Buffer _vertexBuffer;

        private readonly int _indexCount;
        private readonly Buffer _indexBuffer;

        private readonly VertexBufferBinding _vertexBufferBinding;

        private readonly ushort[] _jointIndex;
        private readonly Matrix[] _bindMatrix;

        private readonly Vector3[] _vertexPositions;

        /// <summary>
        /// Builds a new array on each call. All six elements read from input slot 0 with
        /// AppendAligned offsets, so their order defines the byte layout, and BLENDINDICES is read
        /// as four signed 32-bit integers to match Int4.
        /// </summary>
        public static InputElement[] Elements {
            get {
                return new[] {
                    // float3: position
                    new InputElement("POSITION", 0, SharpDX.DXGI.Format.R32G32B32_Float, InputElement.AppendAligned, 0),
                    new InputElement("THICKNESS", 0, SharpDX.DXGI.Format.R32_Float, InputElement.AppendAligned, 0),
                    // float2: texCoord
                    new InputElement("TEXCOORD", 0, SharpDX.DXGI.Format.R32G32_Float, InputElement.AppendAligned, 0),

                    // float3: normal
                    new InputElement("NORMAL", 0, SharpDX.DXGI.Format.R32G32B32_Float, InputElement.AppendAligned, 0),
                    // indices
                    new InputElement("BLENDINDICES", 0, SharpDX.DXGI.Format.R32G32B32A32_SInt, InputElement.AppendAligned, 0),
                    // float4: weight
                    new InputElement("BLENDWEIGHT", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, InputElement.AppendAligned, 0),
                };
            }
        }

        public static int StripeSize {
            get {
                // Adds the six field sizes, 12 + 4 + 8 + 12 + 16 + 16 = 68 bytes per vertex, which
                // must stay equal to the size of Vertex and to the span of Elements.
                return Utilities.SizeOf<Vector3>() + Utilities.SizeOf<float>() + Utilities.SizeOf<Vector2>() + Utilities.SizeOf<Vector3>() + Utilities.SizeOf<Int4>() + Utilities.SizeOf<Vector4>();
            }
        }

        public SkinnedMesh(string name, int vertexCount, Buffer vertexBuffer, int indexCount, Buffer indexBuffer, ushort[] jointIndex, Matrix[] bindMatrix, Vector3[] vertexPositions) {
            this._name = name;
            this._vertexCount = vertexCount;
            this._vertexBuffer = vertexBuffer;
            this._indexCount = indexCount;
            this._indexBuffer = indexBuffer;
            // The binding uses StripeSize as stride and offset 0, so the buffer passed in must
            // hold vertices packed in the Vertex layout from its first byte.
            this._vertexBufferBinding = new VertexBufferBinding(vertexBuffer, StripeSize, 0);
            // The arrays are stored as given, not copied, so the getters hand out the same
            // instances and a change made through any holder is seen by all.
            this._jointIndex = jointIndex;
            this._bindMatrix = bindMatrix;
            this._vertexPositions = vertexPositions;
        }

        public int vertexCount {
            get { return this._vertexCount; }
        }

        public int indexCount {
            get { return this._indexCount; }
        }

        public Buffer indexBuffer {
            get { return this._indexBuffer; }
        }

        public Buffer vertexBuffer {
            get { return this._vertexBuffer; }
        }

        public VertexBufferBinding vertexBufferBinding {
            get { return this._vertexBufferBinding; }
        }

        public string name {
            get { return this._name; }
        }

        public Matrix[] bindMatrix {
            get { return this._bindMatrix; }
        }

        public ushort[] jointIndex {
            get { return this._jointIndex; }
        }

        public Vector3[] vertexPositions {
            get { return this._vertexPositions; }
        }
    }
}

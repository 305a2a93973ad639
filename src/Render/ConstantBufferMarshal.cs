/*
 * Wraps a Direct3D 11 constant buffer sized to the marshaled layout of struct T, alongside a
 * CPU-side stream of the same size. UpdateValue marshals a value into that stream and copies it to
 * the GPU buffer through the immediate context. Dispose releases both.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Prirerix.Render
{
    /// <summary>
    /// ConstantBuffer class using marshaling
    /// </summary>
    /// <typeparam name="T">Constant buffer type</typeparam>
    internal class ConstantBufferMarshal<T> : IDisposable where T : struct
    {
        private readonly Device _device;          
        private readonly Buffer _buffer;
        private readonly DataStream _dataStream;

        /// <summary>
        /// Constructor for ConstantBufferMarshal class.
        /// </summary>
        /// <param name="device"></param>
        public ConstantBufferMarshal(Device device)
        {
            _device = device;
            // This is the unmanaged layout size, which must match the shader's constant buffer,
            // and Direct3D 11 rejects constant buffers whose size is not a multiple of 16 bytes.
            int size = Marshal.SizeOf(typeof(T));
            // Default usage with no CPU access means the contents change only through
            // UpdateSubresource, not Map.
            _buffer = new Buffer(device, new BufferDescription
            {
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ConstantBuffer,
                SizeInBytes = size,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                StructureByteStride = 0
            });
            _dataStream = new DataStream(size, true, true);
        }

        /// <summary>
        /// Buffer property
        /// </summary>
        public Buffer Buffer 
        { 
            get
            {
                return _buffer;
            }
        }

        /// <summary>
        /// Update constant buffer's value
        /// </summary>
        /// <param name="value">Constant buffer value</param>
        public void UpdateValue(T value)
        {
            // Passing false overwrites the previous bytes without releasing anything they
            // referenced.
            Marshal.StructureToPtr(value, _dataStream.DataPointer, false);
            DataBox dataBox = new DataBox(_dataStream.DataPointer);

            _device.ImmediateContext.UpdateSubresource(dataBox, _buffer, 0);
        }

        /// <summary>
        /// IDisposable interface implementation.
        /// </summary>
        public void Dispose()
        {
            if (_dataStream != null)
            {
                _dataStream.Dispose();
            }
            if (_buffer != null)
            {
                _buffer.Dispose();
            }
        }
    }
}

// Stand-in for SharpDX.Direct3D11 (Windows' d3d11.dll is not on these machines): a plain device that keeps what it is given and renders nothing.
using System;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D11
{
    [Flags]
    public enum BindFlags
    {
        None = 0,
        VertexBuffer = 1,
        IndexBuffer = 2,
        ConstantBuffer = 4,
        ShaderResource = 8,
        StreamOutput = 16,
        RenderTarget = 32,
        DepthStencil = 64,
        UnorderedAccess = 128
    }

    [Flags]
    public enum CpuAccessFlags
    {
        None = 0,
        Write = 0x10000,
        Read = 0x20000
    }

    [Flags]
    public enum ResourceOptionFlags
    {
        None = 0,
        TextureCube = 4
    }

    [Flags]
    public enum DepthStencilClearFlags
    {
        Depth = 1,
        Stencil = 2
    }

    [Flags]
    public enum DepthStencilViewFlags
    {
        None = 0
    }

    public enum ResourceUsage
    {
        Default = 0,
        Immutable = 1,
        Dynamic = 2,
        Staging = 3
    }

    public enum MapMode
    {
        Read = 1,
        Write = 2,
        ReadWrite = 3,
        WriteDiscard = 4,
        WriteNoOverwrite = 5
    }

    [Flags]
    public enum MapFlags
    {
        None = 0
    }

    [Flags]
    public enum DeviceCreationFlags
    {
        None = 0
    }

    public enum DepthStencilViewDimension
    {
        Unknown = 0,
        Texture2D = 3,
        Texture2DArray = 4
    }

    public enum RenderTargetViewDimension
    {
        Unknown = 0,
        Texture2D = 4,
        Texture2DArray = 5
    }

    public enum UnorderedAccessViewDimension
    {
        Unknown = 0,
        Texture2D = 4,
        Texture2DArray = 5
    }

    public struct Texture2DDescription
    {
        public int Width;
        public int Height;
        public int MipLevels;
        public int ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
    }

    public struct BufferDescription
    {
        public int SizeInBytes;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
        public int StructureByteStride;
    }

    public struct DepthStencilViewDescription
    {
        public Format Format;
        public DepthStencilViewDimension Dimension;
        public DepthStencilViewFlags Flags;
        public Texture2DResource Texture2D;
        public Texture2DArrayResource Texture2DArray;

        public struct Texture2DResource
        {
            public int MipSlice;
        }

        public struct Texture2DArrayResource
        {
            public int MipSlice;
            public int FirstArraySlice;
            public int ArraySize;
        }
    }

    public struct RenderTargetViewDescription
    {
        public Format Format;
        public RenderTargetViewDimension Dimension;
        public Texture2DResource Texture2D;

        public struct Texture2DResource
        {
            public int MipSlice;
        }
    }

    public struct UnorderedAccessViewDescription
    {
        public Format Format;
        public UnorderedAccessViewDimension Dimension;
        public Texture2DResource Texture2D;

        public struct Texture2DResource
        {
            public int MipSlice;
        }
    }

    public struct ShaderResourceViewDescription
    {
        public Format Format;
        public SharpDX.Direct3D.ShaderResourceViewDimension Dimension;
        public Texture2DResource Texture2D;
        public TextureCubeResource TextureCube;

        public struct Texture2DResource
        {
            public int MostDetailedMip;
            public int MipLevels;
        }

        public struct TextureCubeResource
        {
            public int MostDetailedMip;
            public int MipLevels;
        }
    }

    public struct InputElement
    {
        public string SemanticName;
        public int SemanticIndex;
        public Format Format;
        public int Slot;
        public int AlignedByteOffset;

        public InputElement(string name, int index, Format format, int offset, int slot)
        {
            SemanticName = name;
            SemanticIndex = index;
            Format = format;
            Slot = slot;
            AlignedByteOffset = offset;
        }

        /// <summary>As in SharpDX 4, a static property (D3D11_APPEND_ALIGNED_ELEMENT).</summary>
        public static int AppendAligned
        {
            get { return -1; }
        }
    }

    public struct VertexBufferBinding
    {
        public VertexBufferBinding(Buffer buffer, int stride, int offset)
            : this()
        {
            Buffer = buffer;
            Stride = stride;
            Offset = offset;
        }

        public Buffer Buffer { get; set; }

        public int Stride { get; set; }

        public int Offset { get; set; }
    }

    public abstract class DeviceChild : IDisposable
    {
        internal DeviceChild()
        {
        }

        /// <summary>
        /// Disposing releases nothing unless a subclass overrides the virtual method, as Buffer
        /// does; in SharpDX it releases the native object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class Resource : DeviceChild
    {
        internal Resource()
        {
        }

        /// <summary>Returns the swap chain's back buffer (always the same Texture2D).</summary>
        public static T FromSwapChain<T>(SwapChain swapChain, int index) where T : Resource
        {
            // The index is ignored, unlike SharpDX, which asks the swap chain for the back buffer
            // at that index.
            return (T)(Resource)swapChain.BackBuffer;
        }
    }

    public class Texture2D : Resource
    {
        public Texture2D(Device device, Texture2DDescription description)
        {
            Description = description;
        }

        /// <summary>
        /// The initial data is dropped, unlike Direct3D, which fills the new texture with it; no
        /// texels are kept here at all.
        /// </summary>
        public Texture2D(Device device, Texture2DDescription description, params DataRectangle[] data)
            : this(device, description)
        {
        }

        public Texture2DDescription Description { get; }
    }

    /// <summary>A buffer owning unmanaged memory of its size, freed on Dispose.</summary>
    public class Buffer : Resource
    {
        private IntPtr memory;

        /// <summary>
        /// The device is not used. The allocation is raised to at least one byte, so a zero size
        /// still gives a buffer here, whereas Direct3D rejects a buffer of zero bytes.
        /// </summary>
        public Buffer(Device device, BufferDescription description)
        {
            Description = description;
            memory = Utilities.AllocateMemory(Math.Max(description.SizeInBytes, 1));
            Utilities.ClearMemory(memory, 0, description.SizeInBytes);
        }

        public Buffer(Device device, DataStream data, BufferDescription description)
            : this(device, description)
        {
            // At most the stream's length is copied, so a short stream leaves the rest zeroed;
            // Direct3D reads the full described size from the data pointer.
            Utilities.CopyMemory(memory, data.DataPointer, (int)Math.Min(description.SizeInBytes, data.Length));
        }

        public Buffer(Device device, DataStream data, int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags accessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
            : this(device, data, Describe(sizeInBytes, usage, bindFlags, accessFlags, optionFlags, structureByteStride))
        {
        }

        public Buffer(Device device, int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags accessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
            : this(device, Describe(sizeInBytes, usage, bindFlags, accessFlags, optionFlags, structureByteStride))
        {
        }

        ~Buffer()
        {
            Dispose(false);
        }

        public BufferDescription Description { get; }

        internal IntPtr DataPointer
        {
            get { return memory; }
        }

        protected override void Dispose(bool disposing)
        {
            if (memory != IntPtr.Zero)
            {
                Utilities.FreeMemory(memory);
                memory = IntPtr.Zero;
            }
        }

        private static BufferDescription Describe(int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags accessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
        {
            return new BufferDescription
            {
                SizeInBytes = sizeInBytes,
                Usage = usage,
                BindFlags = bindFlags,
                CpuAccessFlags = accessFlags,
                OptionFlags = optionFlags,
                StructureByteStride = structureByteStride
            };
        }
    }

    /// <summary>
    /// Views only keep their resource. The constructors without a description fill just the format
    /// and dimension, and any resource other than a Texture2D gets an Unknown dimension, unlike
    /// Direct3D, which derives a view of the whole resource, buffers and texture arrays included.
    /// </summary>
    public class ResourceView : DeviceChild
    {
        internal ResourceView(Resource resource)
        {
            Resource = resource;
        }

        public Resource Resource { get; }

        internal Format ResourceFormat
        {
            get
            {
                var texture = Resource as Texture2D;
                return texture != null ? texture.Description.Format : Format.Unknown;
            }
        }

        internal bool IsTexture2D
        {
            get { return Resource is Texture2D; }
        }
    }

    public class ShaderResourceView : ResourceView
    {
        public ShaderResourceView(Device device, Resource resource)
            : base(resource)
        {
            Description = new ShaderResourceViewDescription
            {
                Format = ResourceFormat,
                Dimension = IsTexture2D ? SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D : SharpDX.Direct3D.ShaderResourceViewDimension.Unknown
            };
        }

        public ShaderResourceView(Device device, Resource resource, ShaderResourceViewDescription description)
            : base(resource)
        {
            Description = description;
        }

        public ShaderResourceViewDescription Description { get; }
    }

    public class RenderTargetView : ResourceView
    {
        public RenderTargetView(Device device, Resource resource)
            : base(resource)
        {
            Description = new RenderTargetViewDescription
            {
                Format = ResourceFormat,
                Dimension = IsTexture2D ? RenderTargetViewDimension.Texture2D : RenderTargetViewDimension.Unknown
            };
        }

        public RenderTargetView(Device device, Resource resource, RenderTargetViewDescription description)
            : base(resource)
        {
            Description = description;
        }

        public RenderTargetViewDescription Description { get; }
    }

    public class DepthStencilView : ResourceView
    {
        public DepthStencilView(Device device, Resource resource)
            : base(resource)
        {
            Description = new DepthStencilViewDescription
            {
                Format = ResourceFormat,
                Dimension = IsTexture2D ? DepthStencilViewDimension.Texture2D : DepthStencilViewDimension.Unknown
            };
        }

        public DepthStencilView(Device device, Resource resource, DepthStencilViewDescription description)
            : base(resource)
        {
            Description = description;
        }

        public DepthStencilViewDescription Description { get; }
    }

    public class UnorderedAccessView : ResourceView
    {
        public UnorderedAccessView(Device device, Resource resource)
            : base(resource)
        {
            Description = new UnorderedAccessViewDescription
            {
                Format = ResourceFormat,
                Dimension = IsTexture2D ? UnorderedAccessViewDimension.Texture2D : UnorderedAccessViewDimension.Unknown
            };
        }

        public UnorderedAccessView(Device device, Resource resource, UnorderedAccessViewDescription description)
            : base(resource)
        {
            Description = description;
        }

        public UnorderedAccessViewDescription Description { get; }
    }

    /// <summary>
    /// Shader bytecode is kept unchecked, unlike Direct3D, which fails on bytecode it cannot load;
    /// no shader ever runs.
    /// </summary>
    public class VertexShader : DeviceChild
    {
        public VertexShader(Device device, byte[] shaderBytecode)
        {
            Bytecode = shaderBytecode;
        }

        internal byte[] Bytecode { get; }
    }

    public class PixelShader : DeviceChild
    {
        public PixelShader(Device device, byte[] shaderBytecode)
        {
            Bytecode = shaderBytecode;
        }

        internal byte[] Bytecode { get; }
    }

    public class GeometryShader : DeviceChild
    {
        public GeometryShader(Device device, byte[] shaderBytecode)
        {
            Bytecode = shaderBytecode;
        }

        internal byte[] Bytecode { get; }
    }

    public class ComputeShader : DeviceChild
    {
        public ComputeShader(Device device, byte[] shaderBytecode)
        {
            Bytecode = shaderBytecode;
        }

        internal byte[] Bytecode { get; }
    }

    public class InputLayout : DeviceChild
    {
        /// <summary>
        /// The bytecode is ignored, so the elements are never matched against the shader's input
        /// signature as Direct3D does when it creates a layout.
        /// </summary>
        public InputLayout(Device device, byte[] shaderBytecode, InputElement[] elements)
        {
            Elements = elements;
        }

        internal InputElement[] Elements { get; }
    }

    public class Device : IDisposable
    {
        internal Device()
        {
            ImmediateContext = new DeviceContext();
        }

        public DeviceContext ImmediateContext { get; }

        public static void CreateWithSwapChain(SharpDX.Direct3D.DriverType driverType, DeviceCreationFlags flags, SwapChainDescription swapChainDescription, out Device device, out SwapChain swapChain)
        {
            // The driver type and flags are ignored; no hardware or driver is involved in making
            // the device.
            device = new Device();
            swapChain = new SwapChain(new Factory(), device, swapChainDescription);
        }

        /// <summary>
        /// Does nothing, unlike SharpDX, which releases the native device.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Accepts every call; only MapSubresource does something (hands out the buffer's memory).</summary>
    public class DeviceContext : DeviceChild
    {
        internal DeviceContext()
        {
            ComputeShader = new ComputeShaderStage();
            VertexShader = new VertexShaderStage();
            GeometryShader = new GeometryShaderStage();
            PixelShader = new PixelShaderStage();
            InputAssembler = new InputAssemblerStage();
            OutputMerger = new OutputMergerStage();
            Rasterizer = new RasterizerStage();
        }

        public ComputeShaderStage ComputeShader { get; }

        public VertexShaderStage VertexShader { get; }

        public GeometryShaderStage GeometryShader { get; }

        public PixelShaderStage PixelShader { get; }

        public InputAssemblerStage InputAssembler { get; }

        public OutputMergerStage OutputMerger { get; }

        public RasterizerStage Rasterizer { get; }

        public void ClearRenderTargetView(RenderTargetView renderTargetViewRef, RawColor4 colorRGBA)
        {
        }

        public void ClearDepthStencilView(DepthStencilView depthStencilViewRef, DepthStencilClearFlags clearFlags, float depth, byte stencil)
        {
        }

        /// <summary>
        /// Empty, so the destination keeps its bytes; Direct3D copies the source's whole contents.
        /// </summary>
        public void CopyResource(Resource source, Resource destination)
        {
        }

        /// <summary>
        /// Empty, so a resource updated this way keeps its previous contents, unlike Direct3D;
        /// buffer memory changes here only through the Buffer constructors or the stream from
        /// MapSubresource.
        /// </summary>
        public void UpdateSubresource(DataBox source, Resource resource, int subresource = 0)
        {
        }

        /// <summary>Hands back a readable and writable stream over the buffer's own memory (not freed by the stream).</summary>
        public DataBox MapSubresource(Buffer resource, MapMode mode, MapFlags flags, out DataStream stream)
        {
            // Mode and flags are ignored, and a Default-usage buffer maps too, unlike Direct3D,
            // which maps only Dynamic or Staging resources and, for WriteDiscard, leaves the
            // previous contents undefined.
            var size = resource.Description.SizeInBytes;
            stream = new DataStream(resource.DataPointer, size, true, true);
            return new DataBox(resource.DataPointer, size, size);
        }

        public void UnmapSubresource(Resource resourceRef, int subresource)
        {
        }

        public void Draw(int vertexCount, int startVertexLocation)
        {
        }

        public void DrawIndexed(int indexCount, int startIndexLocation, int baseVertexLocation)
        {
        }

        public void Dispatch(int threadGroupCountX, int threadGroupCountY, int threadGroupCountZ)
        {
        }
    }

    public abstract class CommonShaderStage<T> where T : DeviceChild
    {
        internal CommonShaderStage()
        {
        }

        /// <summary>
        /// Stage calls store nothing, so no shader, resource or constant buffer is ever bound.
        /// </summary>
        public void Set(T shader)
        {
        }

        public void SetShaderResource(int slot, ShaderResourceView resourceView)
        {
        }

        public void SetShaderResources(int startSlot, params ShaderResourceView[] shaderResourceViews)
        {
        }

        public void SetConstantBuffer(int slot, Buffer constantBuffer)
        {
        }

        public void SetConstantBuffers(int slot, params Buffer[] constantBuffers)
        {
        }
    }

    public class ComputeShaderStage : CommonShaderStage<ComputeShader>
    {
        internal ComputeShaderStage()
        {
        }

        public void SetUnorderedAccessView(int startSlot, UnorderedAccessView unorderedAccessView, int uavInitialCount = -1)
        {
        }

        public void SetUnorderedAccessViews(int startSlot, params UnorderedAccessView[] unorderedAccessViews)
        {
        }
    }

    public class VertexShaderStage : CommonShaderStage<VertexShader>
    {
        internal VertexShaderStage()
        {
        }
    }

    public class GeometryShaderStage : CommonShaderStage<GeometryShader>
    {
        internal GeometryShaderStage()
        {
        }
    }

    public class PixelShaderStage : CommonShaderStage<PixelShader>
    {
        internal PixelShaderStage()
        {
        }
    }

    public class InputAssemblerStage
    {
        internal InputAssemblerStage()
        {
        }

        public InputLayout InputLayout { get; set; }

        public SharpDX.Direct3D.PrimitiveTopology PrimitiveTopology { get; set; }

        public void SetVertexBuffers(int slot, VertexBufferBinding vertexBufferBinding)
        {
        }

        public void SetIndexBuffer(Buffer indexBufferRef, Format format, int offset)
        {
        }
    }

    public class OutputMergerStage
    {
        internal OutputMergerStage()
        {
        }

        public void SetTargets(DepthStencilView depthStencilView, params RenderTargetView[] renderTargetViews)
        {
        }

        public void SetTargets(params RenderTargetView[] renderTargetViews)
        {
        }
    }

    public class RasterizerStage
    {
        internal RasterizerStage()
        {
        }

        public void SetViewport(float x, float y, float width, float height, float minZ = 0.0f, float maxZ = 1.0f)
        {
        }
    }
}

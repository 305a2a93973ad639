/*
 * Owns three 1280×720 offscreen textures for particle rendering (depth, diffuse colour and packed
 * normals) and gives unordered-access views of them to a filter that runs over a scene. The
 * constructor creates each texture with typeless storage and then several typed views of the same
 * memory, so drawing, compute writes and shader reads each see the format they need. The depth
 * texture has only the depth-stencil bind flag, so its contents are mirrored into a separate float
 * texture that shaders can read and write. The filter receives the views once in the constructor,
 * and ApplyFilter refreshes the depth mirror before every run.
 */
using SharpDX.Direct3D11;
using SharpDX;
using System;
using Prirerix.Loader;
using Prirerix.PostProcess;
using Prirerix.Render;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Prirerix.Engine {
    class ParticleEffect : IComponent {
        /// <summary>
        /// Immediate context of the constructor's device; ApplyFilter issues its depth copy on it.
        /// </summary>
        private DeviceContext context;

        /// <summary>
        /// Depth buffer for drawing only. Its typeless 32-bit storage is in the same format group
        /// as the R32_Float mirror, which is what lets CopyResource move its contents there.
        /// </summary>
        private Texture2D depthstencilTarget;
        public readonly DepthStencilView depthstencilView;
        /// <summary>
        /// CopyResource requires this mirror to match the depth texture in size, mip count and
        /// sample count, so the two descriptions have to change together.
        /// </summary>
        private Texture2D depthstencilTargetCopy;
        private UnorderedAccessView depthstencilUAV;
        public readonly ShaderResourceView depthstencilRV;

        private Texture2D diffuseTarget;
        public readonly RenderTargetView diffuseView;
        private UnorderedAccessView diffuseUAV;
        public readonly ShaderResourceView diffuseRV;

        private Texture2D normalTarget;
        public readonly RenderTargetView normalView;
        private UnorderedAccessView normalUAV;
        public readonly ShaderResourceView normalRV;

        /// <summary>
        /// Holds the three UAVs; this same instance becomes the filter's input.
        /// </summary>
        private ParticleBuffers buffers;
        private IFilter<ParticleBuffers> filter;

        public ParticleEffect(Device device, IFilter<ParticleBuffers> filter) {
            context = device.ImmediateContext;
            this.filter = filter;

            this.depthstencilTarget = new Texture2D(device, new Texture2DDescription() {
                ArraySize = 1,
                BindFlags = BindFlags.DepthStencil,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = SharpDX.DXGI.Format.R32_Typeless,
                Width = 1280, Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            // The typeless format of the texture is what allows this D32_Float view for depth
            // testing.
            this.depthstencilView = new DepthStencilView(device, this.depthstencilTarget, new DepthStencilViewDescription() {
                Dimension = DepthStencilViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.D32_Float,
                Flags = DepthStencilViewFlags.None,
                Texture2D = new DepthStencilViewDescription.Texture2DResource() {
                    MipSlice = 0
                }
            });

            this.depthstencilTargetCopy = new Texture2D(device, new Texture2DDescription() {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = SharpDX.DXGI.Format.R32_Float,
                Width = 1280, Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            // The filter reaches depth only through this view of the mirror, never through the
            // depth texture itself.
            this.depthstencilUAV = new UnorderedAccessView(device, this.depthstencilTargetCopy, new UnorderedAccessViewDescription() {
                Dimension = UnorderedAccessViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R32_Float,
                Texture2D = new UnorderedAccessViewDescription.Texture2DResource() {
                    MipSlice = 0
                }
            });
            this.depthstencilRV = new ShaderResourceView(device, this.depthstencilTargetCopy, new ShaderResourceViewDescription() {
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R32_Float,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource() {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            });

            // Bound as render target, shader resource and UAV, so one texture can be drawn into,
            // processed by the filter and sampled afterwards.
            this.diffuseTarget = new Texture2D(device, new Texture2DDescription() {
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = SharpDX.DXGI.Format.R8G8B8A8_Typeless,
                Width = 1280, Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            this.diffuseView = new RenderTargetView(device, this.diffuseTarget, new RenderTargetViewDescription() {
                Dimension = RenderTargetViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R8G8B8A8_UNorm,
                Texture2D = new RenderTargetViewDescription.Texture2DResource() {
                    MipSlice = 0
                }
            });
            // Views each RGBA8 pixel as one 32-bit unsigned integer, so a compute shader reads or
            // writes all four channels as a single packed value. Direct3D 11 allows an R32_UInt
            // UAV on R8G8B8A8_Typeless.
            this.diffuseUAV = new UnorderedAccessView(device, this.diffuseTarget, new UnorderedAccessViewDescription() {
                Dimension = UnorderedAccessViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R32_UInt,
                Texture2D = new UnorderedAccessViewDescription.Texture2DResource() {
                    MipSlice = 0
                }
            });
            this.diffuseRV = new ShaderResourceView(device, this.diffuseTarget, new ShaderResourceViewDescription() {
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R8G8B8A8_UNorm,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource() {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            });

            // Two 16-bit channels give 32 bits per pixel, the size that permits the R32_UInt UAV
            // further down.
            this.normalTarget = new Texture2D(device, new Texture2DDescription() {
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = SharpDX.DXGI.Format.R16G16_Typeless,
                Width = 1280, Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            this.normalView = new RenderTargetView(device, this.normalTarget, new RenderTargetViewDescription() {
                Dimension = RenderTargetViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R16G16_Float,
                Texture2D = new RenderTargetViewDescription.Texture2DResource() {
                    MipSlice = 0
                }
            });
            // Same packing as the diffuse UAV: both half-float channels are read or written as one
            // 32-bit unsigned integer.
            this.normalUAV = new UnorderedAccessView(device, this.normalTarget, new UnorderedAccessViewDescription() {
                Dimension = UnorderedAccessViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R32_UInt,
                Texture2D = new UnorderedAccessViewDescription.Texture2DResource() {
                    MipSlice = 0
                }
            });
            this.normalRV = new ShaderResourceView(device, this.normalTarget, new ShaderResourceViewDescription() {
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R16G16_Float,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource() {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            });

            // Only the UAVs go to the filter. The depth view, render target views and
            // shader-resource views stay public fields of this object.
            this.buffers = new ParticleBuffers() {
                depthstencil = this.depthstencilUAV,
                diffuse = this.diffuseUAV,
                normal = this.normalUAV
            };
            // Set once here, so every ApplyFilter call runs the filter on these same three views.
            this.filter.input = buffers;
        }

        public void ApplyFilter(Scene scene) {
            // Brings the mirror up to date with the depth written since the last call. The copy
            // has to come before Apply, or the filter would read depth left over from an earlier
            // call.
            context.CopyResource(this.depthstencilTarget, this.depthstencilTargetCopy);
            filter.Apply(scene);
        }

    }
}

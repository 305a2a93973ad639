/*
 * Allocates a 1280x720 G-buffer of depth, diffuse, normal, material and subsurface textures on one
 * device, and hands compute-writable views of them to a post-process filter. Each texture gets
 * several typed views over one typeless or plain resource. Render-target and shader-resource views
 * are public for the geometry and later passes. The unordered-access views go privately into a
 * DeferredBuffers that is given to the filter once, in the constructor. Depth is the exception:
 * its target is depth-only, so shader and compute access go through a float copy that ApplyFilter
 * refreshes with CopyResource before running the filter.
 */
using System;
using System.ComponentModel;
using SharpDX.DXGI;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX;
using Prirerix.PostProcess;

namespace Prirerix.Engine
{
    /// <summary>
    /// Every texture is fixed at 1280x720 with one mip and no multisampling, so passes that render
    /// into or read these views work at that size.
    /// </summary>
    public class DeferredEffect : IComponent
    {
        DeviceContext context;

        /// <summary>
        /// Typeless 32-bit depth storage bound only as a depth-stencil, so shaders cannot read it;
        /// depthstencilTargetCopy stands in for it in the filter and in shaders.
        /// </summary>
        Texture2D depthstencilTarget;
        /// <summary>
        /// Has the same size and 32-bit single-channel format family as the depth target, which
        /// CopyResource needs. It holds depth as of the last ApplyFilter call, not the live buffer.
        /// </summary>
        Texture2D depthstencilTargetCopy;
        Texture2D diffuseTarget;
        Texture2D normalTarget;
        Texture2D materialTarget;
        Texture2D subsurfaceTarget;

        /// <summary>
        /// These and the shader-resource views below are what other passes bind; only the
        /// depth-stencil view writes the live depth texture.
        /// </summary>
        public readonly DepthStencilView depthstencilView;
        public readonly RenderTargetView diffuseView;
        public readonly RenderTargetView normalView;
        public readonly RenderTargetView materialView;
        public readonly RenderTargetView subsurfaceView;

        /// <summary>
        /// Private compute views collected into buffers for the filter; all but the depth one alias
        /// their texture as R32_UInt.
        /// </summary>
        UnorderedAccessView depthstencilUAV;
        UnorderedAccessView diffuseUAV;
        UnorderedAccessView normalUAV;
        UnorderedAccessView materialUAV;
        UnorderedAccessView subsurfaceUAV;

        /// <summary>
        /// depthstencilRV reads the copy, so it lags the live depth until ApplyFilter runs, while
        /// the other four read the same textures their render-target views write.
        /// </summary>
        public readonly ShaderResourceView depthstencilRV;
        public readonly ShaderResourceView diffuseRV;
        public readonly ShaderResourceView normalRV;
        public readonly ShaderResourceView materialRV;
        public readonly ShaderResourceView subsurfaceRV;

        DeferredBuffers buffers;

        /// <summary>
        /// Must be non-null, because the constructor writes its input and ApplyFilter calls Apply
        /// on it.
        /// </summary>
        IFilter<DeferredBuffers> filter; 

        /// <summary>
        /// For each buffer the texture is created before its views, since a view needs its
        /// resource. The filter receives its buffers before the constructor returns, so it can be
        /// applied right away.
        /// </summary>
        public DeferredEffect(Device device, IFilter<DeferredBuffers> filter)
        {
            context = device.ImmediateContext;

            this.filter = filter;

            // R32_Typeless lets the same memory be viewed as D32_Float for depth writes while
            // staying copy-compatible with the R32_Float copy texture.
            depthstencilTarget = new Texture2D(device, new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.DepthStencil,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.R32_Typeless,
                Width = 1280,
                Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });

            depthstencilView = new DepthStencilView(device, depthstencilTarget, new DepthStencilViewDescription()
            {
                Dimension = DepthStencilViewDimension.Texture2D,
                Format = Format.D32_Float,
                Flags = DepthStencilViewFlags.None,
                Texture2D = new DepthStencilViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                }
            });

            // It has the shader-resource and unordered-access binding that the depth target lacks.
            // It is never rendered into and is filled only by CopyResource.
            depthstencilTargetCopy = new Texture2D(device, new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.R32_Float,
                Width = 1280,
                Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });

            // Lets the filter read and write depth as floats, but those writes land in the copy
            // and are overwritten by the next ApplyFilter.
            depthstencilUAV = new UnorderedAccessView(device, depthstencilTargetCopy, new UnorderedAccessViewDescription()
            {
                Dimension = UnorderedAccessViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R32_Float,
                Texture2D = new UnorderedAccessViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                }
            });
            depthstencilRV = new ShaderResourceView(device, depthstencilTargetCopy, new ShaderResourceViewDescription()
            {
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Format = Format.R32_Float,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource()
                {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            });

            // Typeless 8-bit RGBA storage, so one texture can be viewed as UNorm colour for
            // rendering and sampling and as R32_UInt for compute access.
            diffuseTarget = new Texture2D(device, new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.R8G8B8A8_Typeless,
                Width = 1280,
                Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            diffuseView = new RenderTargetView(device, diffuseTarget, new RenderTargetViewDescription()
            {
                Dimension = RenderTargetViewDimension.Texture2D,
                Format = Format.R8G8B8A8_UNorm,
                Texture2D = new RenderTargetViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                }
            });
            // R32_UInt treats each RGBA8 texel as one packed 32-bit integer, the usual way to get
            // read-write compute access to such a texture in Direct3D 11. A shader using this view
            // must pack and unpack the channels itself, with red in the low 8 bits.
            diffuseUAV = new UnorderedAccessView(device, diffuseTarget, new UnorderedAccessViewDescription()
            {
                Dimension = UnorderedAccessViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R32_UInt,
                Texture2D = new UnorderedAccessViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                }
            });
            diffuseRV = new ShaderResourceView(device, diffuseTarget, new ShaderResourceViewDescription()
            {
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Format = Format.R8G8B8A8_UNorm,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource()
                {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            });

            // Two 16-bit channels, viewed as R16G16_Float for rendering and sampling. At 32 bits
            // per texel it takes the same R32_UInt compute view as the RGBA8 targets, with one
            // half-float in each 16-bit half.
            normalTarget = new Texture2D(device, new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.R16G16_Typeless,
                Width = 1280,
                Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            normalView = new RenderTargetView(device, normalTarget, new RenderTargetViewDescription()
            {
                Dimension = RenderTargetViewDimension.Texture2D,
                Format = Format.R16G16_Float,
                Texture2D = new RenderTargetViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                }
            });
            normalUAV = new UnorderedAccessView(device, normalTarget, new UnorderedAccessViewDescription()
            {
                Dimension = UnorderedAccessViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R32_UInt,
                Texture2D = new UnorderedAccessViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                }
            });
            normalRV = new ShaderResourceView(device, normalTarget, new ShaderResourceViewDescription()
            {
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Format = Format.R16G16_Float,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource()
                {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            });

            // The material and subsurface targets repeat the diffuse layout: RGBA8 typeless
            // storage with UNorm render and shader views and an R32_UInt compute view.
            materialTarget = new Texture2D(device, new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.R8G8B8A8_Typeless,
                Width = 1280,
                Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            materialView = new RenderTargetView(device, materialTarget, new RenderTargetViewDescription()
            {
                Dimension = RenderTargetViewDimension.Texture2D,
                Format = Format.R8G8B8A8_UNorm,
                Texture2D = new RenderTargetViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                }
            });
            materialUAV = new UnorderedAccessView(device, materialTarget, new UnorderedAccessViewDescription()
            {
                Dimension = UnorderedAccessViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R32_UInt,
                Texture2D = new UnorderedAccessViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                }
            });
            materialRV = new ShaderResourceView(device, materialTarget, new ShaderResourceViewDescription()
            {
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Format = Format.R8G8B8A8_UNorm,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource()
                {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            });

            subsurfaceTarget = new Texture2D(device, new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.R8G8B8A8_Typeless,
                Width = 1280,
                Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            subsurfaceView = new RenderTargetView(device, subsurfaceTarget, new RenderTargetViewDescription()
            {
                Dimension = RenderTargetViewDimension.Texture2D,
                Format = Format.R8G8B8A8_UNorm,
                Texture2D = new RenderTargetViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                }
            });
            subsurfaceUAV = new UnorderedAccessView(device, subsurfaceTarget, new UnorderedAccessViewDescription()
            {
                Dimension = UnorderedAccessViewDimension.Texture2D,
                Format = SharpDX.DXGI.Format.R32_UInt,
                Texture2D = new UnorderedAccessViewDescription.Texture2DResource()
                {
                    MipSlice = 0
                }
            });
            subsurfaceRV = new ShaderResourceView(device, subsurfaceTarget, new ShaderResourceViewDescription()
            {
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Format = Format.R8G8B8A8_UNorm,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource()
                {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            });

            // Only compute views go to the filter, and the depth entry is the copy's view, so the
            // filter never touches the live depth-stencil texture.
            buffers = new DeferredBuffers()
            {
                depthstencil = depthstencilUAV,
                diffuse = diffuseUAV,
                normal = normalUAV,
                material = materialUAV,
                subsurface = subsurfaceUAV
            };

            // Done last, so every view the filter receives already exists.
            this.filter.input = buffers;
        }
        /// <summary>
        /// Call this after the geometry pass has written depth and the G-buffer, so the copy and
        /// the filter see this frame's data.
        /// </summary>
        public void ApplyFilter(Scene scene)
        {
            // Must run before Apply. CopyResource needs matching dimensions and copy-compatible
            // formats, which R32_Typeless and R32_Float give, and it replaces the whole copy on
            // each call.
            context.CopyResource(depthstencilTarget, depthstencilTargetCopy);

            // The scene is passed through unchanged, and this method binds no views itself.
            filter.Apply(scene);
        }
    }
}

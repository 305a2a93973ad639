/*
 * Describes a point light by colour and radius and allocates a 512×512 depth cubemap for it: one
 * six-slice texture that is viewed as a depth target across all faces and as a cube for sampling.
 * The device used for these allocations comes from a console-variable binding made at the start of
 * the constructor.
 */
using System;
using SharpDX.Direct3D11;
using SharpDX.Direct3D;
using SharpDX;
using Prirerix.Systems;

namespace Prirerix.Engine
{
    public sealed class PointLight : IComponent
    {
        /// <summary>
        /// Marked for binding to the r_device console variable; the constructor reads it right
        /// after calling SetBindings.
        /// </summary>
        [ConsoleVariable("r_device")]
        public Device device { get; set; }

        Texture2D depthCubemapTarget;
        public DepthStencilView depthCubemapView;
        public ShaderResourceView depthCubemapResourceView;

        public Color3 lightDiffuse;
        public float lightRadius;

        public PointLight(Color3 diffuse, float radius)
        {
            // Has to come first, because the texture and both views below are created with device.
            ConsoleSystem.SetBindings(this);

            this.lightDiffuse = diffuse;
            this.lightRadius = radius;

            // Six array slices with the TextureCube option form the cube's faces. R16_Typeless
            // lets the same memory be viewed as D16_UNorm depth and as R16_UNorm values.
            this.depthCubemapTarget = new Texture2D(device, new Texture2DDescription()
            {
                ArraySize = 6,
                BindFlags = BindFlags.DepthStencil | BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = SharpDX.DXGI.Format.R16_Typeless,
                Width = 512,
                Height = 512,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.TextureCube,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            // Array view over all six slices, so one depth target covers every face of the cube.
            this.depthCubemapView = new DepthStencilView(device, this.depthCubemapTarget, new DepthStencilViewDescription()
            {
                Dimension = DepthStencilViewDimension.Texture2DArray,
                Format = SharpDX.DXGI.Format.D16_UNorm,
                Flags = DepthStencilViewFlags.None,
                Texture2DArray = new DepthStencilViewDescription.Texture2DArrayResource()
                {
                    ArraySize = 6,
                    FirstArraySlice = 0,
                    MipSlice = 0
                }
            });
            // Reads the same depth values as normalized floats in 0..1, looked up by direction.
            this.depthCubemapResourceView = new ShaderResourceView(device, this.depthCubemapTarget, new ShaderResourceViewDescription()
            {
                Dimension = ShaderResourceViewDimension.TextureCube,
                Format = SharpDX.DXGI.Format.R16_UNorm,
                TextureCube = new ShaderResourceViewDescription.TextureCubeResource()
                {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            });
        }
    }
}

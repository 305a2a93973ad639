/*
 * Runs the Sobel compute shader over an RGBA8 input view and writes the result into a 1280×720
 * RGBA8 texture owned by the filter. Set input first, call Apply, then read output. The same
 * output view is returned every time, so each Apply overwrites the previous result.
 */
using Prirerix.Engine;
using Prirerix.Loader;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;

namespace Prirerix.PostProcess
{
    internal class SobelFilter : IFilter<ShaderResourceView, ShaderResourceView>
    {
        private SharpDX.Direct3D11.Device device;
        private SharpDX.Direct3D11.DeviceContext context;
        private Texture2D outputBuffer;
        private ShaderResourceView outputRV;
        private UnorderedAccessView outputUAV;
        private ShaderResourceView inputRV;

        private ComputeShader sobelCS;

        public SobelFilter(Device device, AssetLoader assetLoader)
        {
            this.device = device;
            this.context = device.ImmediateContext;

            // Bound both as a UAV for the shader to write and as an SRV so later passes can read
            // it.
            this.outputBuffer = new Texture2D(device, new Texture2DDescription
            {
                ArraySize = 1,
                BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.R8G8B8A8_UNorm,
                Width = 1280,
                Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
            });
            this.outputRV = new ShaderResourceView(device, this.outputBuffer);
            this.outputUAV = new UnorderedAccessView(device, this.outputBuffer);

            this.sobelCS = new ComputeShader(device, assetLoader.GetAsset<ShaderBytecode>("compiled/Sobel"));
        }

        public ShaderResourceView input
        {
            set
            {
                // Only the format is checked, and an input in any other format throws
                // ArgumentException before the stored view is replaced.
                if (value.Description.Format != Format.R8G8B8A8_UNorm) throw new ArgumentException("Wrong format!");
                this.inputRV = value;
            }
        }

        public ShaderResourceView output { get { return this.outputRV; } }

        public void Apply(Scene scene)
        {
            context.ComputeShader.Set(this.sobelCS);
            context.ComputeShader.SetShaderResource(0, inputRV);
            context.ComputeShader.SetUnorderedAccessView(0, outputUAV);
            // 80 and 45 are 1280/16 and 720/16.
            context.Dispatch(80, 45, 1);
            // Clearing slot 0 for both lets the output texture be bound as a shader resource
            // afterwards without a read/write conflict.
            context.ComputeShader.SetShaderResource(0, null);
            context.ComputeShader.SetUnorderedAccessView(0, null);
        }
    }
}

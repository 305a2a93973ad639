/*
 * Runs the Sepia compute shader from the asset loader over one RGBA8 input and writes the result
 * into its own 1280x720 texture. A caller sets input, calls Apply, then reads output.
 */
using System;
using SharpDX;
using SharpDX.DXGI;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Prirerix.Loader;
using Prirerix.Engine;

namespace Prirerix.PostProcess
{
    class SepiaFilter : IFilter<ShaderResourceView, ShaderResourceView>
    {
        Device device;
        DeviceContext context;

        Texture2D outputBuffer;
        ShaderResourceView outputRV;
        UnorderedAccessView outputUAV;

        ShaderResourceView inputRV;

        ComputeShader sepiaCS;

        public SepiaFilter(Device device, AssetLoader assetLoader)
        {
            this.device = device;
            context = device.ImmediateContext;

            outputBuffer = new Texture2D(device, new Texture2DDescription()
            {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = SharpDX.DXGI.Format.R8G8B8A8_UNorm,
                Width = 1280, Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            outputRV = new ShaderResourceView(device, outputBuffer);
            outputUAV = new UnorderedAccessView(device, outputBuffer);

            sepiaCS = new ComputeShader(device, assetLoader.GetAsset<SharpDX.D3DCompiler.ShaderBytecode>("compiled/Sepia"));
        }

        public ShaderResourceView input
        {
            set
            {
                // Only R8G8B8A8_UNorm views pass, such as DeferredEffect's diffuseRV, which also
                // matches this filter's own output format.
                if (value.Description.Format != Format.R8G8B8A8_UNorm)
                    throw new ArgumentException("Wrong format!");
                inputRV = value;
            }
        }

        public ShaderResourceView output
        {
            get { return outputRV; }
        }

        public void Apply(Scene scene)
        {
            context.ComputeShader.Set(sepiaCS);
            context.ComputeShader.SetShaderResource(0, inputRV);
            context.ComputeShader.SetUnorderedAccessView(0, outputUAV);
            // 80x45 groups cover 1280x720 exactly if the shader uses 16x16 threads per group
            // (80*16=1280, 45*16=720).
            context.Dispatch(80, 45, 1);

            // Unbinding frees the output texture from its write binding so that later passes can
            // bind it as a shader resource.
            context.ComputeShader.SetShaderResource(0, null);
            context.ComputeShader.SetUnorderedAccessView(0, null);
        }
    }
}

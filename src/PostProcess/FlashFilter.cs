/*
 * Runs a flash compute shader over a 1280 by 720 RGBA image. It writes to a texture it owns and
 * exposes that texture's view as output for the next filter. Color and Position are copied into
 * the constant buffer on each Apply, so they can change between frames. input must be set, in
 * R8G8B8A8_UNorm, before Apply.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.DXGI;
using SharpDX.Direct3D11;
using Prirerix.Loader;
using Prirerix.Engine;
using Prirerix.Render;

namespace Prirerix.PostProcess
{
    class FlashFilter : IFilter<ShaderResourceView, ShaderResourceView>
    {
        Device device;
        DeviceContext context;

        Texture2D outputBuffer;
        ShaderResourceView outputRV;
        UnorderedAccessView outputUAV;

        ShaderResourceView inputRV;

        ComputeShader flashCS;

        cbFlash flashStruct;
        ConstantBufferMarshal<cbFlash> flashConstantBuffer;

        /// <summary>
        /// Three floats of colour and one of position fill exactly one 16-byte register.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct cbFlash
        {
            public Vector3 color;
            public float position;
        }

        /// <summary>
        /// The flash's colour
        /// </summary>
        public Vector3 Color { get; set; }

        /// <summary>
        /// The flash's progress, 0 to 1
        /// </summary>
        public float Position { get; set; } = 1;

        public FlashFilter(Device device, AssetLoader assetLoader)
        {
            this.device = device;
            context = device.ImmediateContext;

            // Bound for unordered access, so the shader can write it, and as a shader resource, so
            // the next filter can read it.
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

            flashCS = new ComputeShader(device, assetLoader.GetAsset<SharpDX.D3DCompiler.ShaderBytecode>("compiled/Flash"));
            flashConstantBuffer = new ConstantBufferMarshal<cbFlash>(device);
        }

        public ShaderResourceView input
        {
            set
            {
                // Any other format throws ArgumentException and leaves the previous input in
                // place.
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
            flashStruct.color = Color;
            flashStruct.position = Position;
            flashConstantBuffer.UpdateValue(flashStruct);

            context.ComputeShader.Set(flashCS);
            context.ComputeShader.SetConstantBuffer(0, flashConstantBuffer.Buffer);
            context.ComputeShader.SetShaderResource(0, inputRV);
            context.ComputeShader.SetUnorderedAccessView(0, outputUAV);
            // 80 by 45 groups; 1280 / 80 and 720 / 45 both give 16.
            context.Dispatch(80, 45, 1);

            // Unbinding lets the next filter read the output texture and lets the input be written
            // elsewhere.
            context.ComputeShader.SetShaderResource(0, null);
            context.ComputeShader.SetUnorderedAccessView(0, null);
            context.ComputeShader.SetConstantBuffer(0, null);
        }
    }
}

/*
 * Applies bloom on the GPU in three compute passes. An extract pass reads the input texture and
 * writes an internal texture, a Gaussian blur filter reads that texture, and a combine pass merges
 * the blurred result with the original input into a combined texture exposed as output. Property
 * setters only mark the parameters dirty, and Apply uploads them to a constant buffer before
 * dispatching. The input must be set before Apply. The intermediate textures are fixed at 1280×720
 * RGBA8, and the dispatch sizes are based on that size.
 */
using Prirerix.Engine;
using Prirerix.Loader;
using Prirerix.Render;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Runtime.InteropServices;

namespace Prirerix.PostProcess
{
    internal class BloomFilter : IFilter<ShaderResourceView, ShaderResourceView>
    {
        private SharpDX.Direct3D11.Device device;
        private SharpDX.Direct3D11.DeviceContext context;
        private Texture2D outputBuffer;
        private ShaderResourceView outputRV;
        private UnorderedAccessView outputUAV;
        private Texture2D combinedBuffer;
        private ShaderResourceView combinedRV;
        private UnorderedAccessView combinedUAV;
        private ShaderResourceView inputRV;

        private ComputeShader bloomCS;
        private ComputeShader bloomCombineCS;

        private cbBloom bloomStruct;
        private ConstantBufferMarshal<cbBloom> bloomStructConstantBuffer;

        private GaussianBlurFilter blurFilter;

        /// <summary>
        /// The blur amount is sent straight to the blur filter rather than through cbBloom, so it
        /// does not set paramChanged; the initial 16 in blurAmount reaches the filter only after
        /// this setter runs.
        /// </summary>
        public float BlurAmount { get { return blurAmount; } set { blurAmount = value; blurFilter.BlurAmount = value; } }

        private float bloomThreshold = 0.2f;
        public float BloomThreshold { get { return bloomThreshold; } set { bloomThreshold = value; paramChanged = true; } }
        private float bloomIntensity = 2.0f;
        public float BloomIntensity { get { return bloomIntensity; } set { bloomIntensity = value; paramChanged = true; } }
        private float baseIntensity = 1.0f;
        public float BaseIntensity { get { return baseIntensity; } set { baseIntensity = value; paramChanged = true; } }
        private float bloomSaturation = 1.0f;
        public float BloomSaturation { get { return bloomSaturation; } set { bloomSaturation = value; paramChanged = true; } }
        private float baseSaturation = 1.0f;
        public float BaseSaturation { get { return baseSaturation; } set { baseSaturation = value; paramChanged = true; } }

        private float blurAmount = 16.0f;
        /// <summary>
        /// Starts true so the first Apply uploads the default parameter values.
        /// </summary>
        private bool paramChanged = true;

        public BloomFilter(Device device, AssetLoader assetLoader)
        {
            this.device = device;
            this.context = device.ImmediateContext;

            bloomStruct = new cbBloom();

            bloomStructConstantBuffer = new ConstantBufferMarshal<cbBloom>(device);

            // Holds the extract pass result: the UAV lets the compute shader write it and the SRV
            // lets the blur filter read it.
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


            // Holds the final combined image returned through output.
            this.combinedBuffer = new Texture2D(device, new Texture2DDescription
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
            this.combinedRV = new ShaderResourceView(device, this.combinedBuffer);
            this.combinedUAV = new UnorderedAccessView(device, this.combinedBuffer);

            this.bloomCS = new ComputeShader(device, assetLoader.GetAsset<ShaderBytecode>("compiled/BloomExtract"));
            this.bloomCombineCS = new ComputeShader(device, assetLoader.GetAsset<ShaderBytecode>("compiled/BloomCombine"));

            // The blur reads the extract texture directly through outputRV, so no copy is needed
            // between the passes.
            this.blurFilter = new GaussianBlurFilter(device, assetLoader)
            {
                input = this.outputRV
            };
        }

        public ShaderResourceView input
        {
            set
            {
                // Only R8G8B8A8_UNorm is accepted, matching the internal textures; a null value
                // fails on the Description access before the check.
                if (value.Description.Format != Format.R8G8B8A8_UNorm) throw new ArgumentException("Wrong format!");
                this.inputRV = value;
            }
        }

        /// <summary>
        /// Holds valid data only after Apply has run.
        /// </summary>
        public ShaderResourceView output { get { return this.combinedRV; } }


        /// <summary>
        /// Copies all five parameters into the struct, uploads it and clears the dirty flag.
        /// </summary>
        private void UpdateBuffer()
        {
            bloomStruct.bloomThreshold = BloomThreshold;
            bloomStruct.bloomSaturation = BloomSaturation;
            bloomStruct.bloomIntensity = BloomIntensity;
            bloomStruct.baseIntensity = BaseIntensity;
            bloomStruct.baseSaturation = BaseSaturation;

            bloomStructConstantBuffer.UpdateValue(bloomStruct);

            paramChanged = false;
        }

        public void Apply(Scene scene)
        {
            if (paramChanged)
            {
                UpdateBuffer();
            }

            // The same constant buffer at slot 0 serves both the extract and combine shaders.
            context.ComputeShader.SetConstantBuffers(0, bloomStructConstantBuffer.Buffer);

            context.ComputeShader.Set(this.bloomCS);
            context.ComputeShader.SetShaderResource(0, inputRV);
            context.ComputeShader.SetUnorderedAccessView(0, outputUAV);
            // 80×45 groups equal 1280/16 by 720/16, so with 16×16 thread groups the dispatch
            // exactly covers the 1280×720 texture.
            context.Dispatch(80, 45, 1);
            // The slots are unbound so outputBuffer is no longer attached as a UAV when the blur
            // filter binds it for reading; Direct3D 11 does not allow one resource as both input
            // and output at once.
            context.ComputeShader.SetShaderResource(0, null);
            context.ComputeShader.SetUnorderedAccessView(0, null);

            this.blurFilter.Apply(scene);

            context.ComputeShader.Set(this.bloomCombineCS);
            // Slot 0 gets the blurred bloom and slot 1 the original input for the combine shader.
            context.ComputeShader.SetShaderResources(0, this.blurFilter.output, inputRV); //1280 / 16, 720 / 16
            context.ComputeShader.SetUnorderedAccessView(0, this.combinedUAV);
            context.Dispatch(80, 45, 1);
            context.ComputeShader.SetShaderResource(0, null);
            context.ComputeShader.SetUnorderedAccessView(0, null);

            // Clears constant buffer slots 0 and 1 so later compute work does not inherit them.
            context.ComputeShader.SetConstantBuffers(0, null, null);
        }
        /// <summary>
        /// Size=80 pads the 20 bytes of fields to a multiple of 16, which Direct3D constant buffers
        /// require; the field order sets the offsets the shader reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, Size = 80)]
        struct cbBloom
        {
            public float bloomThreshold;
            public float bloomIntensity;
            public float baseIntensity;
            public float bloomSaturation;
            public float baseSaturation;
        }
    }
}

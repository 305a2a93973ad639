/*
 * Runs one horizontal Gaussian blur pass on the GPU with a compute shader, reading an
 * R8G8B8A8_UNorm input view and writing a fixed 1280×720 texture of the same format. The input
 * setter must be given a view before Apply. Apply rebuilds the sample weights and offsets from
 * BlurAmount on every call, uploads them to constant buffer slot 1, dispatches the shader, and
 * unbinds its resources so the output can be read through the output view.
 */
using Prirerix.Engine;
using Prirerix.Loader;
using Prirerix.Render;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using System;
using System.Runtime.InteropServices;

namespace Prirerix.PostProcess {
    class GaussianBlurFilter : IFilter<ShaderResourceView, ShaderResourceView> {
        private Device device;
        private DeviceContext context;

        private Texture2D outputBuffer;
        private ShaderResourceView outputRV;
        private UnorderedAccessView outputUAV;

        private ShaderResourceView inputRV;

        private ComputeShader blurCS;
        /// <summary>
        /// Used as theta in ComputeGaussian, so larger values flatten the weights and widen the
        /// blur.
        /// </summary>
        private float blurAmount = 16.0f;

        public float BlurAmount {
            get { return blurAmount; }
            set { blurAmount = value; }
        }

        /// <summary>
        /// The three arrays of 15 Vector4 fill 720 bytes; Size pads the marshalled struct to 800
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, Size = 16 * 50)]
        private struct cbBlur {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public Vector4[] sampleWeights;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public Vector4[] sampleOffsetsX;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public Vector4[] sampleOffsetsY;
        }

        private cbBlur blurStruct;
        private ConstantBufferMarshal<cbBlur> blurStructConstantBuffer;

        public GaussianBlurFilter(Device device, AssetLoader assetLoader) {
            this.device = device;
            this.context = device.ImmediateContext;

            this.blurStruct = new cbBlur();
            this.blurStruct.sampleWeights = new Vector4[15];
            this.blurStruct.sampleOffsetsX = new Vector4[15];
            this.blurStruct.sampleOffsetsY = new Vector4[15];
            this.blurStructConstantBuffer = new ConstantBufferMarshal<cbBlur>(device);

            this.outputBuffer = new Texture2D(device, new Texture2DDescription() {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = SharpDX.DXGI.Format.R8G8B8A8_UNorm,
                Width = 1280, Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            this.outputRV = new ShaderResourceView(device, this.outputBuffer);
            this.outputUAV = new UnorderedAccessView(device, this.outputBuffer);

            this.blurCS = new ComputeShader(device, assetLoader.GetAsset<ShaderBytecode>("compiled/GaussianBlurFilterX"));
        }

        public ShaderResourceView input {
            set {
                if (value.Description.Format != SharpDX.DXGI.Format.R8G8B8A8_UNorm) throw new ArgumentException("Wrong format!");
                inputRV = value; }
        }

        public ShaderResourceView output {
            get { return outputRV; }
        }

        public void Apply(Scene scene) {
            // dx is one texel of the 1280-wide texture in texture coordinates and dy is 0, so the
            // pass blurs only along X.
            SetBlurParameters(1.0f / 1280.0f, 0.0f);
            blurStructConstantBuffer.UpdateValue(blurStruct);
            context.ComputeShader.SetConstantBuffer(1, blurStructConstantBuffer.Buffer);

            context.ComputeShader.Set(blurCS);

            context.ComputeShader.SetShaderResource(0, inputRV);
            context.ComputeShader.SetUnorderedAccessView(0, outputUAV);
            context.Dispatch(80, 45, 1);

            // A texture cannot be bound as a shader input and an output at the same time in
            // Direct3D 11, so clearing both slots lets a later stage use the output view without a
            // binding conflict.
            context.ComputeShader.SetShaderResource(0, null);
            context.ComputeShader.SetUnorderedAccessView(0, null);

            context.ComputeShader.SetConstantBuffers(1, new[] { (SharpDX.Direct3D11.Buffer)null, (SharpDX.Direct3D11.Buffer)null });
        }

        private void SetBlurParameters(float dx, float dy) {
            int GAUSSIAN_SAMPLE_COUNT = 15;
            blurStruct.sampleWeights[0].X = ComputeGaussian(0);
            blurStruct.sampleOffsetsX[0].X = 0.0f;
            blurStruct.sampleOffsetsY[0].X = 0.0f;

            float totalWeight = blurStruct.sampleWeights[0].X;

            // 15 / 2 is 7, so the loop fills pairs 1–2 through 13–14 around the centre sample at
            // index 0; each pair shares one weight and gets mirrored offsets of 1.5, 3.5, up to
            // 13.5 texels.
            for (int i = 0; i < GAUSSIAN_SAMPLE_COUNT / 2; i++) {
                float weight = ComputeGaussian(i + 1);
                blurStruct.sampleWeights[(i * 2) + 1].X = weight;
                blurStruct.sampleWeights[(i * 2) + 2].X = weight;

                totalWeight += weight * 2;
                float sampleOffsets = (i * 2) + 1.5f;
                Vector2 delta = new Vector2(dx, dy) * sampleOffsets;

                blurStruct.sampleOffsetsX[(i * 2) + 1] = new Vector4(delta.X, 1.0f, 1.0f, 1.0f);
                blurStruct.sampleOffsetsX[(i * 2) + 2] = new Vector4(-delta.X, 1.0f, 1.0f, 1.0f);

                blurStruct.sampleOffsetsY[(i * 2) + 1] = new Vector4(delta.Y, 1.0f, 1.0f, 1.0f);
                blurStruct.sampleOffsetsY[(i * 2) + 2] = new Vector4(-delta.Y, 1.0f, 1.0f, 1.0f);
            }
            // Dividing by the sum of all 15 weights makes them add up to 1, so a flat region keeps
            // its brightness; only X is set, so the other components stay 0.
            for (int i = 0; i < blurStruct.sampleWeights.Length; i++) {
                blurStruct.sampleWeights[i] /= totalWeight;
            }
        }

        private float ComputeGaussian(float n) {
            float theta = this.blurAmount;
            // The constant factor cancels in the normalisation in SetBlurParameters, so only the
            // exponential shapes the result; with theta 16, n = 1 gives exp(-1/512) ≈ 0.998 and n
            // = 7 gives exp(-49/512) ≈ 0.91, a nearly flat kernel.
            return (float)((1.0 / Math.Sqrt(2 * Math.PI * theta)) * Math.Exp(-(n * n) / (2 * theta * theta)));
        }
    }
}

namespace Prirerix.PostProcess {
    using System;
    using SharpDX.Direct3D11;
    using SharpDX;
    using SharpDX.D3DCompiler;
    using SharpDX.Windows;
    using SharpDX.DXGI;
    using System.Runtime.InteropServices;
    using Prirerix.Loader;
    using Prirerix.Render;
    using Prirerix.Loader.Handler;
    using Prirerix.Loader.Resource;
    using Prirerix.Engine;
    using Prirerix.Systems;

    using Device = SharpDX.Direct3D11.Device;

	/// <summary>
	/// The calculate depth of field filter.
	/// </summary>
    public class DOFFilter : IFilter<ShaderResourceView, ShaderResourceView> {
		/// <summary>
		/// The device.
		/// </summary>
		private Device device;

		/// <summary>
		/// The context.
		/// </summary>
        private DeviceContext context;

		/// <summary>
		/// The output buffer.
		/// </summary>
        private Texture2D outputBuffer;

		/// <summary>
		/// The output rendering view.
		/// </summary>
        private ShaderResourceView outputRV;

		/// <summary>
		/// The output unordered view.
		/// </summary>
        private UnorderedAccessView outputUAV;

		/// <summary>
		/// The input view.
		/// </summary>
        private ShaderResourceView inputRV;

		/// <summary>
		/// The calculate DOF shader.
		/// </summary>
        private ComputeShader dofCS;

		/// <summary>
		/// The projection constant buffer.
		/// </summary>
        private ConstantBufferMarshal<cbProj> constantBuffer;

		/// <summary>
		/// The depth render target.
		/// </summary>
        private ShaderResourceView depth;

		/// <summary>
		/// The actual contents of the projection struct.
		/// </summary>
        private cbProj projStruct;

		/// <summary>
		/// Initializes a new instance of the DOF filter class.
		/// </summary>
		/// <param name="device">The Direct3D device.</param>
		/// <param name="assetLoader">The asset loader.</param>
		public DOFFilter(Device device, AssetLoader assetLoader) {
            this.device = device;
            this.context = device.ImmediateContext;
            this.projStruct = new cbProj();
            this.constantBuffer = new ConstantBufferMarshal<cbProj>(device);

            // The output is always 1280x720, whatever the size of the input or the window.
            this.outputBuffer = new Texture2D(device, new Texture2DDescription {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.R8G8B8A8_UNorm,
                Width = 1280,
                Height = 720,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            });
            // Both views share one buffer: the shader writes through the UAV and the next stage
            // reads through the SRV.
            this.outputRV = new ShaderResourceView(device, this.outputBuffer);
            this.outputUAV = new UnorderedAccessView(device, this.outputBuffer);

            this.dofCS = new ComputeShader(device, assetLoader.GetAsset<ShaderBytecode>("compiled/DOF"));
        }

		/// <summary>
		/// The projection constant buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct cbProj {
			/// <summary>
			/// The matrix.
			/// </summary>
            public Matrix proj;

			/// <summary>
			/// The depth-of-field factors.
			/// </summary>
            public Vector4 dof;
        }

		/// <summary>
		/// Sets a resource view of the input.
		/// </summary>
		/// <exception cref="System.ArgumentException">Wrong format!</exception>
        public ShaderResourceView input {
            set {
                // The input must have the same format as the output buffer.
                if (value.Description.Format != Format.R8G8B8A8_UNorm) {
                    throw new ArgumentException("Wrong format!");
                }

                this.inputRV = value;
            }
        }

		/// <summary>
		/// Gets a resource view of the output.
		/// </summary>
        public ShaderResourceView output {
            get {
                return this.outputRV;
            }
        }

		/// <summary>
		/// Applies the filter.
		/// </summary>
		/// <param name="scene">The scene containing the camera.</param>
		public void Apply(Scene scene) {
            this.depth = PostProcessSystem.Depth;

            // SharpDX matrices are row-major while HLSL constant buffers default to column-major
            // packing, hence the transpose.
            this.projStruct.proj= Matrix.Transpose(scene.currentCamera.getComponent<Camera>().projection);
            this.projStruct.dof = scene.currentCamera.getComponent<Camera>().DepthOfField;
            // The struct is 80 bytes (64 for the matrix, 16 for the vector), which is a multiple
            // of 16 as constant buffers require.
            this.constantBuffer.UpdateValue(this.projStruct);

            this.context.ComputeShader.Set(this.dofCS);
            this.context.ComputeShader.SetConstantBuffer(0, this.constantBuffer.Buffer);
            // Slot 0 holds the colour input and slot 1 the depth, which is re-read from
            // PostProcessSystem.Depth on every call. The input must be set before Apply.
            this.context.ComputeShader.SetShaderResources(0, this.inputRV, this.depth);
            this.context.ComputeShader.SetUnorderedAccessViews(0, this.outputUAV);
            // This dispatches 80 by 45 groups, which covers the 1280x720 output only if each group
            // spans 16 by 16 pixels.
            this.context.Dispatch(80, 720 / 16, 1);

            // cleanup
            this.context.ComputeShader.SetShaderResources(0, new ShaderResourceView[2]);
            // Clearing the resource slots above and the UAV slots here stops the input, depth and
            // output from staying bound to the compute stage. Direct3D 11 does not allow one
            // resource to be bound for reading and writing at once.
            this.context.ComputeShader.SetUnorderedAccessViews(0, new UnorderedAccessView[3]);
            this.context.ComputeShader.SetConstantBuffer(0, null);
        }
    }
}

using System;
using System.IO;
using Prirerix.Engine;
using Prirerix.Loader.Handler;
using Prirerix.Systems;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Prirerix.Render
{
    /// <summary>
    /// Draws the loading progress into the back buffer
    /// </summary>
    public sealed class ProgressBar
    {
        [ConsoleVariable("r_device")]
        public Device device { get; set; }

        [ConsoleVariable("r_swapChain")]
        public SwapChain swapChain { get; set; }

        /// <summary>
        /// The progress, 0 to 1
        /// </summary>
        public float percentage;

        private Quad quad;
        private RenderTargetView backBufferView;
        private VertexShader overlayVS;
        private PixelShader overlayPS;
        private InputLayout layout;
        private ConstantBufferMarshal<Matrix> transformConstantBuffer;

        public ProgressBar()
        {
            // device and swapChain come from the console and must be set before the shaders are
            // created.
            ConsoleSystem.SetBindings(this);

            /* the shaders are read before the asset loader has loaded anything */
            var shaders = new ShaderAssetHandler();
            // Reads data/compiled straight from disk, because the asset loader has loaded nothing
            // yet.
            var compiled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "compiled");
            var vertexShader = (ShaderBytecode)shaders.Handle(Path.Combine(compiled, "OverlayVS.fxo"));
            this.overlayVS = new VertexShader(device, vertexShader);
            this.overlayPS = new PixelShader(device, (ShaderBytecode)shaders.Handle(Path.Combine(compiled, "OverlayPS.fxo")));
            // The input layout is checked against the vertex shader's bytecode, so it takes the
            // same blob.
            this.layout = new InputLayout(device, vertexShader, Overlay.Elements);

            this.quad = new Quad(device, "progressbar", 140, 340, 1000, 40);
            // Only the view is kept; the texture reference from the swap chain is released right
            // away.
            using (var backBuffer = Texture2D.FromSwapChain<Texture2D>(swapChain, 0))
                this.backBufferView = new RenderTargetView(device, backBuffer);
            this.transformConstantBuffer = new ConstantBufferMarshal<Matrix>(device);
        }

        /// <summary>
        /// Draws the bar over percentage of its width and presents it
        /// </summary>
        public void Render()
        {
            var context = device.ImmediateContext;
            context.ClearRenderTargetView(backBufferView, new Color4(0, 0, 0, 1));
            context.OutputMerger.SetTargets(backBufferView);
            context.Rasterizer.SetViewport(0, 0, 1280, 720);

            // Scales X about 140, the bar's left edge, so 0.5 puts the right edge at 140 + 500 =
            // 640. It is transposed for the shader's matrix layout.
            transformConstantBuffer.UpdateValue(Matrix.Transpose(
                Matrix.Translation(-140, 0, 0) * Matrix.Scaling(percentage, 1, 1) * Matrix.Translation(140, 0, 0) *
                Matrix.OrthoOffCenterLH(0, 1280, -720, 0, 0, 1)));

            context.InputAssembler.InputLayout = layout;
            context.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            context.InputAssembler.SetVertexBuffers(0, quad.ov.vertexBufferBinding);
            context.InputAssembler.SetIndexBuffer(quad.ov.indexBuffer, Format.R32_UInt, 0);
            context.VertexShader.SetConstantBuffer(0, transformConstantBuffer.Buffer);
            context.VertexShader.Set(overlayVS);
            context.PixelShader.Set(overlayPS);
            context.DrawIndexed(quad.ov.indexCount, 0, 0);

            // A sync interval of 0 presents without waiting for vertical blank.
            swapChain.Present(0, PresentFlags.None);
        }

        /// <summary>
        /// Releases what the bar made
        /// </summary>
        public void Destroy()
        {
            // Releases only what the constructor made. The device and swap chain are shared and
            // stay alive.
            quad.ov.vertexBuffer.Dispose();
            quad.ov.indexBuffer.Dispose();
            backBufferView.Dispose();
            layout.Dispose();
            overlayVS.Dispose();
            overlayPS.Dispose();
            transformConstantBuffer.Dispose();
        }
    }
}

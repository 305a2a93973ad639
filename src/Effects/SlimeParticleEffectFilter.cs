/*
 * Runs two compute passes over the views in ParticleBuffers, the X shader and then the Y shader,
 * writing in place through unordered access views. The input setter must be called before Apply,
 * which uploads the camera projection, binds the views, dispatches both shaders and unbinds.
 */
using Prirerix.Engine;
using Prirerix.Loader;
using Prirerix.PostProcess;
using Prirerix.Render;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using System;
using System.Runtime.InteropServices;

namespace Prirerix.Effects
{
    internal class SlimeParticleEffectFilter : IFilter<ParticleBuffers>
    {
        private SharpDX.Direct3D11.DeviceContext context;

        private ComputeShader shaderX;
        private ComputeShader shaderY;

        ParticleBuffers buffers;

        cbProjection projectionStruct;
        ConstantBufferMarshal<cbProjection> projectionConstantBuffer;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct cbProjection
        {
            public Matrix proj;
        }

        public SlimeParticleEffectFilter(Device device, AssetLoader assetLoader)
        {
            this.context = device.ImmediateContext;
            this.shaderX = new ComputeShader(device, assetLoader.GetAsset<ShaderBytecode>("compiled/SlimeEffectX"));
            this.shaderY = new ComputeShader(device, assetLoader.GetAsset<ShaderBytecode>("compiled/SlimeEffectY"));

            projectionStruct = new cbProjection();
            projectionConstantBuffer = new ConstantBufferMarshal<cbProjection>(device);
        }

        public ParticleBuffers input
        {
            set
            {
                this.buffers = value;
            }
        }

        public void Apply(Scene scene)
        {
            // Transposed because HLSL constant buffers default to column-major packing while
            // SharpDX matrices are row-major.
            this.projectionStruct.proj = Matrix.Transpose(scene.currentCamera.getComponent<Camera>().projection);
            projectionConstantBuffer.UpdateValue(projectionStruct);

            context.ComputeShader.SetUnorderedAccessViews(0, buffers.depthstencil, buffers.diffuse, buffers.normal);
            context.ComputeShader.SetConstantBuffer(0, projectionConstantBuffer.Buffer);

            context.ComputeShader.Set(this.shaderX);
            context.Dispatch(10, 720, 1);
            context.ComputeShader.Set(this.shaderY);
            // 720/128 = 5.625, rounded up to 6 groups so the last partial block of rows is still
            // covered.
            context.Dispatch(1280, (int)Math.Ceiling(720f / 128), 1);

            // Unbinds the views so the same textures can be bound as inputs by later passes.
            context.ComputeShader.SetUnorderedAccessViews(0, null, null, null);
        }
    }
}

/*
 * Lights the G-buffer with compute dispatches over its five views, bound for unordered access.
 * Apply binds the shader, the constant buffer and those views once. It then dispatches once per
 * particle effect with merge set to 1 and the effect's depth, diffuse and normal views as inputs,
 * then once per point light with merge set to 0 and the light's depth cube map. input must be set
 * before Apply, and every dispatch of one call shares the camera's view and projection.
 */
using Prirerix.Engine;
using Prirerix.Loader;
using Prirerix.PostProcess;
using Prirerix.Render;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using System.Runtime.InteropServices;

namespace Prirerix.Effects
{
    /// <summary>
    /// Merges each particle effect into the G-buffer and lights it in place with each point light of the scene
    /// </summary>
    internal class DeferredLightingFilter : IFilter<DeferredBuffers>
    {
        private SharpDX.Direct3D11.DeviceContext context;

        private ComputeShader shader;

        DeferredBuffers buffers;

        cbLight lightStruct;
        ConstantBufferMarshal<cbLight> lightConstantBuffer;

        /// <summary>
        /// With sequential layout and 4-byte packing the struct is 64 + 64 + 16 + 16 = 160 bytes:
        /// position and radius fill one 16-byte register, and diffuse and merge fill the next.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct cbLight
        {
            public Matrix view;
            public Matrix proj;
            public Vector3 position;
            public float radius;
            public Color3 diffuse;
            /// <summary>1: merge a particle effect's views, 0: add a light</summary>
            public int merge;
        }

        public DeferredLightingFilter(Device device, AssetLoader assetLoader)
        {
            this.context = device.ImmediateContext;
            this.shader = new ComputeShader(device, assetLoader.GetAsset<ShaderBytecode>("compiled/DeferredLighting"));

            lightStruct = new cbLight();
            lightConstantBuffer = new ConstantBufferMarshal<cbLight>(device);
        }

        public DeferredBuffers input
        {
            set
            {
                this.buffers = value;
            }
        }

        public void Apply(Scene scene)
        {
            // Transposed, like every matrix this code uploads, to match the shader's column-major
            // packing.
            this.lightStruct.view = Matrix.Transpose(scene.currentCamera.world);
            this.lightStruct.proj = Matrix.Transpose(scene.currentCamera.getComponent<Camera>().projection);

            context.ComputeShader.Set(this.shader);
            context.ComputeShader.SetConstantBuffer(0, lightConstantBuffer.Buffer);
            context.ComputeShader.SetUnorderedAccessViews(0, buffers.depthstencil, buffers.diffuse, buffers.normal, buffers.material, buffers.subsurface);

            lightStruct.merge = 1;
            foreach (var sceneObject in scene.getAll<ParticleEffect>())
            {
                var effect = sceneObject.getComponent<ParticleEffect>();
                lightConstantBuffer.UpdateValue(lightStruct);
                context.ComputeShader.SetShaderResources(0, effect.depthstencilRV, effect.diffuseRV, effect.normalRV);
                // 80 by 45 groups; 1280 / 80 and 720 / 45 both give 16.
                context.Dispatch(80, 45, 1);
            }

            // Every effect is merged before the first light dispatch.
            lightStruct.merge = 0;
            foreach (var sceneObject in scene.getAll<PointLight>())
            {
                var light = sceneObject.getComponent<PointLight>();
                lightStruct.position = sceneObject.world.TranslationVector;
                lightStruct.radius = light.lightRadius;
                lightStruct.diffuse = light.lightDiffuse;
                lightConstantBuffer.UpdateValue(lightStruct);
                // Slot 3 follows the effect views in slots 0 to 2.
                context.ComputeShader.SetShaderResource(3, light.depthCubemapResourceView);
                context.Dispatch(80, 45, 1);
            }

            // Unbinding slots 0 to 3 and the five UAVs lets these resources be bound elsewhere,
            // since Direct3D 11 won't keep a resource bound as input and output at once.
            context.ComputeShader.SetShaderResources(0, null, null, null, null);
            context.ComputeShader.SetUnorderedAccessViews(0, null, null, null, null, null);
            context.ComputeShader.SetConstantBuffer(0, null);
        }
    }
}

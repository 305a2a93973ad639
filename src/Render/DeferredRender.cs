/*
 * Draws a scene in four passes that share one object constant buffer. Each point light gets a
 * depth-only pass into its cube map, and the current camera's view fills the five G-buffer
 * targets. Each emitter with a ParticleEffect is drawn into that effect's own targets and its
 * filter run, and finally the G-buffer's filter lights it. draw sets the world matrix and material
 * values but uses the view and projection Render last stored in objectStruct, so it must be called
 * only after those are set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Prirerix.Effects;
using Prirerix.Engine;
using Prirerix.Loader;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Prirerix.Render
{
    /// <summary>
    /// Renders a scene: the lights' depth maps, the G-buffer, the particles with their effects, and the lighting
    /// </summary>
    public sealed class DeferredRender : IDisposable
    {
        private DeviceContext context;

        /// <summary>
        /// Holds the G-buffer views used below; its filter is the DeferredLightingFilter made in
        /// the constructor.
        /// </summary>
        private DeferredEffect gBuffer;

        private VertexShader shadowVS;
        private GeometryShader shadowGS;
        private VertexShader gBufferVS;
        private PixelShader gBufferPS;
        private VertexShader particleVS;
        private GeometryShader particleGS;
        private PixelShader particlePS;

        /// <summary>
        /// An input layout per mesh type
        /// </summary>
        private Dictionary<Type, InputLayout> layouts;

        /// <summary>
        /// Scratch copy of the constant buffer: Render writes view and proj, and draw writes the
        /// rest before each upload.
        /// </summary>
        private cbObject objectStruct;
        private ConstantBufferMarshal<cbObject> objectConstantBuffer;

        /// <summary>
        /// Three 64-byte matrices, four floats in one register, then specularPower and
        /// subsurfaceColor in the next, give 224 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct cbObject
        {
            public Matrix world;
            public Matrix view;
            public Matrix proj;
            public float lightAmbient;
            public float lightDistortion;
            public float lightPower;
            public float lightScale;
            public float specularPower;
            public Color3 subsurfaceColor;
        }

        public DeferredRender(Device device, AssetLoader assetLoader)
        {
            this.context = device.ImmediateContext;
            this.gBuffer = new DeferredEffect(device, new DeferredLightingFilter(device, assetLoader));

            Func<string, ShaderBytecode> shader = name => assetLoader.GetAsset<ShaderBytecode>("compiled/" + name);
            this.shadowVS = new VertexShader(device, shader("ShadowVS"));
            this.shadowGS = new GeometryShader(device, shader("ShadowGS"));
            this.gBufferVS = new VertexShader(device, shader("GBufferVS"));
            this.gBufferPS = new PixelShader(device, shader("GBufferPS"));
            this.particleVS = new VertexShader(device, shader("ParticleVS"));
            this.particleGS = new GeometryShader(device, shader("ParticleGS"));
            this.particlePS = new PixelShader(device, shader("ParticlePS"));

            // Keyed by concrete mesh type, as draw looks the layout up with GetType; a mesh of any
            // other type, such as Overlay, throws KeyNotFoundException there. Each layout is
            // checked against the vertex shader whose bytecode it is built from.
            this.layouts = new Dictionary<Type, InputLayout>
            {
                { typeof(StaticMesh), new InputLayout(device, shader("GBufferVS"), StaticMesh.Elements) },
                { typeof(SkinnedMesh), new InputLayout(device, shader("GBufferVS"), SkinnedMesh.Elements) },
                { typeof(ParticleMesh), new InputLayout(device, shader("ParticleVS"), ParticleMesh.Elements) }
            };

            this.objectConstantBuffer = new ConstantBufferMarshal<cbObject>(device);
        }

        /// <summary>
        /// The lit G-buffer's diffuse view
        /// </summary>
        public ShaderResourceView output { get { return this.gBuffer.diffuseRV; } }

        /// <summary>
        /// The G-buffer's depth view
        /// </summary>
        public ShaderResourceView DepthView { get { return this.gBuffer.depthstencilRV; } }

        public void Render(Scene scene)
        {
            var renderables = scene.getAll<Renderable>();

            // One buffer is bound to all three stages once, and every draw rewrites its contents.
            context.VertexShader.SetConstantBuffer(0, objectConstantBuffer.Buffer);
            context.GeometryShader.SetConstantBuffer(0, objectConstantBuffer.Buffer);
            context.PixelShader.SetConstantBuffer(0, objectConstantBuffer.Buffer);

            /* the lights' depth cube maps */
            context.VertexShader.Set(shadowVS);
            context.GeometryShader.Set(shadowGS);
            // No pixel shader: the shadow pass writes depth only.
            context.PixelShader.Set(null);
            // The shadow pass uses a 512 by 512 viewport, and the G-buffer pass below uses 1280 by
            // 720.
            context.Rasterizer.SetViewport(0, 0, 512, 512);
            foreach (var lightObject in scene.getAll<PointLight>())
            {
                var light = lightObject.getComponent<PointLight>();
                // Depth is cleared to 1, the far plane, before each light's pass.
                context.ClearDepthStencilView(light.depthCubemapView, DepthStencilClearFlags.Depth, 1.0f, 0);
                context.OutputMerger.SetTargets(light.depthCubemapView);

                // Only the light's position goes into the view; a light at (0, 150, -250) gives a
                // translation by (0, -150, 250).
                objectStruct.view = Matrix.Transpose(Matrix.Translation(-lightObject.world.TranslationVector));
                // A 90 degree field at aspect 1 spans one cube face, from 1 unit out to the
                // light's radius.
                objectStruct.proj = Matrix.Transpose(Matrix.PerspectiveFovLH((float)Math.PI / 2, 1, 1, light.lightRadius));
                foreach (var sceneObject in renderables)
                {
                    var renderable = sceneObject.getComponent<Renderable>();
                    draw(renderable.mesh, sceneObject.world, renderable.material);
                }
            }

            /* the G-buffer, seen from the current camera */
            objectStruct.view = Matrix.Transpose(scene.currentCamera.world);
            objectStruct.proj = Matrix.Transpose(scene.currentCamera.getComponent<Camera>().projection);
            context.ClearDepthStencilView(gBuffer.depthstencilView, DepthStencilClearFlags.Depth, 1.0f, 0);
            foreach (var target in new[] { gBuffer.diffuseView, gBuffer.normalView, gBuffer.materialView, gBuffer.subsurfaceView })
            {
                // All four colour targets start at zero each frame.
                context.ClearRenderTargetView(target, new Color4(0));
            }
            context.OutputMerger.SetTargets(gBuffer.depthstencilView, gBuffer.diffuseView, gBuffer.normalView, gBuffer.materialView, gBuffer.subsurfaceView);
            context.Rasterizer.SetViewport(0, 0, 1280, 720);
            context.VertexShader.Set(gBufferVS);
            // The G-buffer pass has no geometry shader, unlike the shadow and particle passes.
            context.GeometryShader.Set(null);
            context.PixelShader.Set(gBufferPS);
            foreach (var sceneObject in renderables)
            {
                var renderable = sceneObject.getComponent<Renderable>();
                // Slots 0 and 1 take the material's height map and texture.
                context.PixelShader.SetShaderResources(0, renderable.material.height, renderable.material.texture);
                draw(renderable.mesh, sceneObject.world, renderable.material);
            }

            /* the particles, each emitter into its effect's targets */
            context.VertexShader.Set(particleVS);
            context.GeometryShader.Set(particleGS);
            context.PixelShader.Set(particlePS);
            foreach (var sceneObject in scene.getAll<Emitter>())
            {
                // Emitters without a ParticleEffect have no targets and are skipped.
                if (!sceneObject.hasComponent<ParticleEffect>()) continue;

                var emitter = sceneObject.getComponent<Emitter>();
                var effect = sceneObject.getComponent<ParticleEffect>();
                context.ClearDepthStencilView(effect.depthstencilView, DepthStencilClearFlags.Depth, 1.0f, 0);
                context.ClearRenderTargetView(effect.diffuseView, new Color4(0));
                context.ClearRenderTargetView(effect.normalView, new Color4(0));
                context.OutputMerger.SetTargets(effect.depthstencilView, effect.diffuseView, effect.normalView);
                context.PixelShader.SetShaderResources(0, emitter.material.height, emitter.material.texture);
                // World-space emitters are drawn with the identity matrix, so their vertices are
                // used as they are; others take their scene object's world.
                draw(emitter.mesh, emitter.worldSpace ? Matrix.Identity : sceneObject.world, emitter.material);

                // The effect's targets are unbound before its filter runs, so its compute pass can
                // use those resources.
                context.OutputMerger.SetTargets((RenderTargetView)null);
                effect.ApplyFilter(scene);
            }

            /* the lighting */
            context.OutputMerger.SetTargets((RenderTargetView)null);
            // Clears the material textures from slots 0 and 1 before lighting.
            context.PixelShader.SetShaderResources(0, null, null);
            // Runs the lighting filter, which merges every effect and then adds every point light.
            gBuffer.ApplyFilter(scene);
        }

        /// <summary>
        /// Draws a mesh with the view and projection already in objectStruct
        /// </summary>
        private void draw(IMesh mesh, Matrix world, Material material)
        {
            objectStruct.world = Matrix.Transpose(world);
            objectStruct.lightAmbient = material.lightAmbient;
            objectStruct.lightDistortion = material.lightDistortion;
            objectStruct.lightPower = material.lightPower;
            objectStruct.lightScale = material.lightScale;
            objectStruct.specularPower = material.specularPower;
            objectStruct.subsurfaceColor = material.subsurfaceColor;
            objectConstantBuffer.UpdateValue(objectStruct);

            // Looked up by the mesh's concrete type; see layouts.
            context.InputAssembler.InputLayout = layouts[mesh.GetType()];
            context.InputAssembler.SetVertexBuffers(0, mesh.vertexBufferBinding);
            // A mesh without an index buffer is drawn as one point per vertex; others are drawn as
            // indexed triangles with 32-bit indices.
            if (mesh.indexBuffer == null)
            {
                context.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                context.Draw(mesh.vertexCount, 0);
            }
            else
            {
                context.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                context.InputAssembler.SetIndexBuffer(mesh.indexBuffer, Format.R32_UInt, 0);
                context.DrawIndexed(mesh.indexCount, 0, 0);
            }
        }

        public void Dispose()
        {
            foreach (var layout in layouts.Values)
            {
                layout.Dispose();
            }
            shadowVS.Dispose();
            shadowGS.Dispose();
            gBufferVS.Dispose();
            gBufferPS.Dispose();
            particleVS.Dispose();
            particleGS.Dispose();
            particlePS.Dispose();
            objectConstantBuffer.Dispose();
        }
    }
}

/*
 * Exercises PostProcessSystem's static filter chain with filters that draw nothing, then the real
 * filters on 1280x720 views, using the shared demo's device and assets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prirerix.Engine;
using Prirerix.PostProcess;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Xunit;

namespace Prirerix.Tests
{
    public class PostProcessTests
    {
        static ShaderResourceView View(Format format)
        {
            // A single-mip 1280x720 texture bound only as a shader resource; its format decides
            // whether a filter accepts it.
            return new ShaderResourceView(Shared.Device, new Texture2D(Shared.Device, new Texture2DDescription
            {
                ArraySize = 1, MipLevels = 1, Width = 1280, Height = 720, Format = format,
                BindFlags = BindFlags.ShaderResource, SampleDescription = new SampleDescription(1, 0)
            }));
        }

        /// <summary>
        /// Keeps the view it was given and offers its own fixed output view, so the chain's wiring
        /// can be read back.
        /// </summary>
        class Step : IFilter<ShaderResourceView, ShaderResourceView>
        {
            public ShaderResourceView given;
            public ShaderResourceView output { get; } = View(Format.R8G8B8A8_UNorm);
            public ShaderResourceView input { set { given = value; } }
            public void Apply(Scene scene) { }
        }

        [Fact]
        public void AppliesFiltersInAscendingOrderEachOnThePreviousOutput()
        {
            var input = View(Format.R8G8B8A8_UNorm);
            var depth = View(Format.R32_Float);
            Step late = new Step(), early = new Step();
            // Added with the higher key first, so an ascending order can only come from the key,
            // not from insertion order.
            PostProcessSystem.AddFilter(20, late);
            PostProcessSystem.AddFilter(3, early);
            try
            {
                // Apply returns the last filter's output: key 3 runs first on the input, and key
                // 20 runs on its output.
                Assert.Same(late.output, PostProcessSystem.Apply(input, depth, new Scene()));
                Assert.Same(input, early.given);
                Assert.Same(early.output, late.given);
                Assert.Same(depth, PostProcessSystem.Depth);

                PostProcessSystem.Remove(late);
                // Removing a filter that was never added is expected to do nothing.
                PostProcessSystem.Remove(new Step());
                Assert.Same(early.output, PostProcessSystem.Apply(input, depth, new Scene()));
            }
            finally
            {
                // The filter list is static and shared by the run, so both filters are removed
                // even on failure; removing late a second time falls under the same rule.
                PostProcessSystem.Remove(late);
                PostProcessSystem.Remove(early);
            }
            // With no filters left, the input passes through unchanged.
            Assert.Same(input, PostProcessSystem.Apply(input, depth, new Scene()));
        }

        [Fact]
        public void BlurUploadsGaussianWeightsThatAddUpToOne()
        {
            var blur = new GaussianBlurFilter(Shared.Device, Shared.Assets);
            blur.input = View(Format.R8G8B8A8_UNorm);
            blur.Apply(new Scene());

            // Reads the constant buffer's private data stream to get what Apply uploaded: 15
            // Vector4s whose X holds a weight. The centre weight is expected first, then equal
            // weights for each pair of offsets falling outward, summing to 1 within four decimals.
            var uploaded = Shared.Get<DataStream>(Shared.Get<object>(blur, "blurStructConstantBuffer"), "_dataStream");
            var weights = uploaded.ReadRange<Vector4>(15).Select(weight => weight.X).ToArray();
            Assert.Equal(1, weights.Sum(), 4);
            Assert.True(weights[0] > weights[1] && weights[1] == weights[2] && weights[2] > weights[3]);
        }

        [Theory]
        [InlineData(typeof(BloomFilter))]
        [InlineData(typeof(GaussianBlurFilter))]
        [InlineData(typeof(FlashFilter))]
        [InlineData(typeof(SobelFilter))]
        [InlineData(typeof(DOFFilter))]
        [InlineData(typeof(SepiaFilter))]
        public void FilterTakesAnUNormViewGivesItsOutputAndRefusesOtherFormats(Type type)
        {
            // Each filter type is built through its (device, assets) constructor, and the scene is
            // given a current camera holding a Camera component before Apply.
            var filter = (IFilter<ShaderResourceView, ShaderResourceView>)Activator.CreateInstance(type, Shared.Device, Shared.Assets);
            var scene = new Scene { currentCamera = new SceneObject("camera") };
            scene.currentCamera.addComponent(new Camera());

            filter.input = View(Format.R8G8B8A8_UNorm);
            filter.Apply(scene);
            Assert.Equal(Format.R8G8B8A8_UNorm, filter.output.Description.Format);
            // A single-channel float view must be refused by the input setter with an
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => filter.input = View(Format.R32_Float));
        }
    }
}

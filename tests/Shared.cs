using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Prirerix.Engine;
using Prirerix.Loader;
using Prirerix.Player;
using Prirerix.PostProcess;
using Prirerix.Render;
using Prirerix.Systems;
using Prirerix.Systems.Convert;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Prirerix.Tests
{
    /// <summary>
    /// The program's start, once a test run: Program's converters and config.cfg, then one Demo
    /// with its engine and parts built and its music started, as Demo.Run does before its first frame.
    /// </summary>
    static class Shared
    {
        static Demo demo;

        public static Demo Demo
        {
            get
            {
                if (demo == null)
                {
                    Converters();
                    foreach (var line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.cfg")))
                    {
                        ConsoleSystem.Execute(line);
                    }
                    demo = new Demo();
                    Call(demo, "InitializeEngine");
                    var parts = ((IEnumerable<object>)Call(demo, "InitializeParts")).GetEnumerator();
                    while (parts.MoveNext()) { }
                    Call(demo, "StartDemo");
                }
                return demo;
            }
        }

        static bool converters;

        public static void Converters()
        {
            if (!converters) TypeConverter.InitializeConverters();
            converters = true;
        }

        public static Device Device { get { return Get<Device>(Demo, "device"); } }

        public static AssetLoader Assets { get { return Get<AssetLoader>(Demo, "assetLoader"); } }

        public static T Get<T>(object obj, string field)
        {
            return (T)obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(obj);
        }

        public static object Call(object obj, string method, params object[] args)
        {
            return obj.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(obj, args);
        }

        /// <summary>
        /// One frame of Demo.Run at the given runtime
        /// </summary>
        public static ShaderResourceView Frame(double time, float frameTime)
        {
            var scene = Get<Scene>(Demo, "mainScene");
            var renderer = Get<DeferredRender>(Demo, "renderer");
            Get<MidiPlayer>(Demo, "midiPlayer").Update(time);
            Get<TimelineSystem>(Demo, "timelineSystem").Update(time);
            scene.CalculateWorldMatrices();
            Get<ParticleSystem>(Demo, "particleSystem").Update(scene, frameTime, time);
            renderer.Render(scene);
            var last = PostProcessSystem.Apply(renderer.output, renderer.DepthView, scene);
            Device.ImmediateContext.CopyResource(last.Resource, Get<Texture2D>(Demo, "backBuffer"));
            Get<SwapChain>(Demo, "swapChain").Present(0, PresentFlags.None);
            return last;
        }

        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "prirerix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

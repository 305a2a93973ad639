/*
 * Holds the single demo run that all device-dependent tests read, plus reflection helpers for
 * private fields and methods and a maker of temporary folders. The assembly attribute runs tests
 * one at a time, since they share this static state and one window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Prirerix.Loader;
using Prirerix.Systems;
using Prirerix.Systems.Convert;
using SharpDX.Direct3D11;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Prirerix.Tests
{
    /// <summary>
    /// The program's start, once a test run: Program's converters and config.cfg, with an s_volume other than the
    /// player's own 100, then one Demo played through its own Run four times faster than its clock; a timer in
    /// Run's loop hands each pass's demo time, read from the window's title, to PartsTests.Played, and quits after 172 s.
    /// </summary>
    static class Shared
    {
        static Demo demo;

        public static Demo Demo
        {
            get
            {
                // The first reader starts and plays the demo. Run only returns after Quit, so this
                // getter blocks for the whole run, and later readers get the finished instance.
                if (demo == null)
                {
                    Converters();
                    // Each config.cfg line runs as a console command in file order, before
                    // s_volume 70 overrides whatever volume it set.
                    foreach (var line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.cfg")))
                    {
                        ConsoleSystem.Execute(line);
                    }
                    ConsoleSystem.Execute("s_volume 70");
                    demo = new Demo();
                    var frequency = typeof(Demo).GetField("frequency", BindingFlags.Instance | BindingFlags.NonPublic);
                    // Quartering the counter frequency makes a 172.5 s demo take about 43 s of
                    // real time, well inside the three-minute guard.
                    frequency.SetValue(demo, (long)frequency.GetValue(demo) / 4);
                    var watch = Stopwatch.StartNew();
                    var timer = new Timer { Interval = 1 };
                    timer.Tick += (sender, e) =>
                    {
                        var title = Get<Form>(demo, "window").Text;
                        double time;
                        // The time is the title's last space-separated word. When it does not
                        // parse, TryParse leaves time at 0, so Note is skipped and the demo-time
                        // stop cannot fire on that tick.
                        if (double.TryParse(title.Substring(title.LastIndexOf(' ') + 1), out time)) PartsTests.Played.Note(demo, time);
                        // Stops past 172.5 s of demo time, or after three real minutes if the
                        // title never yields it.
                        if (time > 172.5 || watch.Elapsed.TotalMinutes > 3)
                        {
                            timer.Stop();
                            // Quit is a non-public instance method invoked by reflection, letting
                            // demo.Run below return.
                            Call(demo, "Quit");
                        }
                    };
                    timer.Start();
                    demo.Run();
                }
                return demo;
            }
        }

        static bool converters;

        public static void Converters()
        {
            // Converters are initialized at most once per test run, through a static flag.
            if (!converters) TypeConverter.InitializeConverters();
            converters = true;
        }

        /// <summary>
        /// Reading Device or Assets plays the full demo if that has not happened yet.
        /// </summary>
        public static Device Device { get { return Get<Device>(Demo, "device"); } }

        public static AssetLoader Assets { get { return Get<AssetLoader>(Demo, "assetLoader"); } }

        public static T Get<T>(object obj, string field)
        {
            // Looks up instance fields, public or not, on the object's runtime type. A private
            // field declared on a base class is not found, and a missing field leaves GetField
            // null, so GetValue throws.
            return (T)obj.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(obj);
        }

        public static object Call(object obj, string method, params object[] args)
        {
            // Finds only non-public instance methods.
            return obj.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(obj, args);
        }

        public static string TempFolder()
        {
            // A GUID in N format gives a new folder name on every call; the folder is left in
            // place.
            var folder = Path.Combine(Path.GetTempPath(), "prirerix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

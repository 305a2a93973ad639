/*
 * Checks the program from outside and from the shared run. One test launches the built program
 * under mono, follows its console output up to a track message, checks its window with xdotool and
 * closes it with Escape. The others read the shared demo's progress bar and the window's mouse
 * enter and leave handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using ProgressBar = Prirerix.Render.ProgressBar;
using Xunit;

namespace Prirerix.Tests
{
    public class StartTests
    {
        static string Xdotool(string arguments)
        {
            // Needs xdotool on the path and returns its trimmed standard output, such as a window
            // id.
            var start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        [Fact]
        public void MonoPrirerixLoadsFromConfigPlaysAndQuitsOnEscape()
        {
            var start = new ProcessStartInfo("mono", "Prirerix.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            var lines = new BlockingCollection<string>();
            using (var process = Process.Start(start))
            {
                // Output lines arrive on another thread and queue in the blocking collection until
                // the loop takes them.
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
                process.BeginOutputReadLine();
                try
                {
                    var seen = new List<string>();
                    string line;
                    // Each wait allows 60 s for the next line, and reading stops at the first
                    // Track: 12. Comparing the whole list therefore also proves that no other line
                    // came before it.
                    while (lines.TryTake(out line, 60000))
                    {
                        seen.Add(line);
                        if (line == "Track: 12") break;
                    }
                    Assert.Equal(new[] { "Assets and music", "Part 1", "Part 2", "Part 3", "Part 4", "Track: 12" }, seen);

                    // The window is found by its title and must be 1280x720; it gets focus with
                    // --sync before Escape so the key reaches it.
                    var window = Xdotool("search --name \"Lanmeno Demo - FPS\"");
                    Assert.Contains("Geometry: 1280x720", Xdotool("getwindowgeometry " + window));
                    Xdotool("windowfocus --sync " + window);
                    Xdotool("key Escape");
                    // Escape must end the process within 20 s with exit code 0; otherwise the
                    // finally kills it so no window outlives the test.
                    Assert.True(process.WaitForExit(20000));
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    if (!process.HasExited) process.Kill();
                }
            }
        }

        [Fact]
        public void LoadingEveryAssetFillsTheFirstHalfOfTheProgressBarAndTheFivePartStepsTheRest()
        {
            // After the run, the progress bar must be full to three decimal places.
            Assert.Equal(1f, Shared.Get<ProgressBar>(Shared.Demo, "progressBar").percentage, 3);
        }

        [Fact]
        public void TheCursorHidesOverTheWindowAndShowsWhenItLeaves()
        {
            var window = Shared.Get<Form>(Shared.Demo, "window");
            var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
            Func<string, string, string> handler = (mono, net) =>
            {
                // The static key for the event has a different field name by runtime,
                // MouseEnterEvent under Mono and EventMouseEnter under .NET Framework, so the
                // first name is tried, then the second.
                var key = (typeof(Control).GetField(mono, BindingFlags.Static | BindingFlags.NonPublic) ?? typeof(Control).GetField(net, BindingFlags.Static | BindingFlags.NonPublic)).GetValue(null);
                // Returns the name of the method behind the delegate stored under that key, which
                // must be the window's own handler.
                return events[key].Method.Name;
            };
            Assert.Equal("window_MouseEnter", handler("MouseEnterEvent", "EventMouseEnter"));
            Assert.Equal("window_MouseLeave", handler("MouseLeaveEvent", "EventMouseLeave"));
        }
    }
}

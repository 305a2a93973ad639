namespace Prirerix {
    using System;
    using System.IO;

    using Prirerix.Systems;
    using Prirerix.Systems.Convert;

    /// <summary>
    /// The start of the demo.
    /// </summary>
    internal static class Program {
        /// <summary>
        /// Reads the settings from config.cfg and runs the demo.
        /// </summary>
        [STAThread]
        private static void Main() {
            TypeConverter.InitializeConverters();
            foreach (var line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.cfg"))) {
                ConsoleSystem.Execute(line);
            }

            using (var demo = new Demo()) {
                demo.Run();
            }
        }
    }
}

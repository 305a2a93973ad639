/*
 * Checks that settings lines and typed values reach properties marked with ConsoleVariable, both
 * when they are set before SetBindings and when they are set after it. It also checks the error
 * TypeConverter gives for a type it has no converter for.
 */
using System;
using System.Drawing;
using Prirerix.Systems;
using Prirerix.Systems.Convert;
using Xunit;

namespace Prirerix.Tests
{
    public class ConsoleTests
    {
        class Settings
        {
            [ConsoleVariable("t_size")]
            public Size size { get; set; }

            [ConsoleVariable("t_flag")]
            public bool flag { get; set; }

            [ConsoleVariable("t_rate")]
            public static int rate { get; set; }

            [ConsoleVariable("t_random")]
            public Random random { get; set; }
        }

        [Fact]
        public void SettingsLinesReachBoundPropertiesInTheirTypesBeforeAndAfterBinding()
        {
            Shared.Converters();
            ConsoleSystem.Execute("t_size 640x480");
            // Execute splits only at the first run of spaces or tabs and trims the rest, so the
            // extra spaces still give "true".
            ConsoleSystem.Execute("t_flag   true");
            var random = new Random();
            // A value that is not a string is set as it is, without conversion, so the same
            // instance arrives.
            ConsoleSystem.AddVariable<Random>("t_random", random);

            var settings = new Settings();
            ConsoleSystem.SetBindings(settings);
            Assert.Equal(new Size(640, 480), settings.size);
            Assert.True(settings.flag);
            Assert.Same(random, settings.random);

            // The static property is bound with a null object, and AddVariable updates existing
            // bindings, so a line executed after binding still reaches it.
            ConsoleSystem.Execute("t_rate 75");
            ConsoleSystem.Execute("t_size wide");
            Assert.Equal(75, Settings.rate);
            // A size that cannot be parsed is expected to leave the default Size rather than
            // throw.
            Assert.Equal(default(Size), settings.size);
        }

        [Fact]
        public void TypeConverterRefusesATypeWithoutConverter()
        {
            Shared.Converters();
            var error = Assert.Throws<Exception>(() => TypeConverter.ConvertToObject<double>("1.5"));
            Assert.Equal("Cannot convert from System.String to System.Double", error.Message);
        }
    }
}

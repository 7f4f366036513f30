/*
 * Checks ConfigHelper's reads from the test program's own configuration: typed app settings with
 * defaults, conversion failures, culture-independent number parsing and connection string lookup.
 * The tests rely on the app settings Count, Name and Ratio and the connection string Main being
 * present, and on Missing being absent.
 */
using System;
using System.Globalization;
using System.Threading;
using AppBlocks;
using Xunit;

namespace AppBlock.Tests
{
    public class ConfigHelperTests
    {
        [Fact]
        public void GetAppSetting_ReadsTypedValuesAndDefaults()
        {
            Assert.Equal(42, ConfigHelper.GetAppSetting<int>("Count"));
            // Without an explicit default, a missing key yields default(T), here 0.
            Assert.Equal(0, ConfigHelper.GetAppSetting<int>("Missing"));
            Assert.Equal(7, ConfigHelper.GetAppSetting("Missing", 7));
            Assert.Equal("AppBlock", ConfigHelper.GetAppSetting("Name", "fallback"));
            Assert.Equal("fallback", ConfigHelper.GetAppSetting("Missing", "fallback"));
        }

        [Fact]
        public void GetAppSetting_ValueThatCannotBeConvertedThrows()
        {
            // Name holds text that is not a number, so conversion to int throws FormatException
            // even when a default is supplied.
            Assert.Throws<FormatException>(() => ConfigHelper.GetAppSetting<int>("Name"));
            Assert.Throws<FormatException>(() => ConfigHelper.GetAppSetting("Name", 7));
        }

        [Fact]
        public void GetAppSetting_ParsesInTheInvariantCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // With the thread culture switched, the expected 1.5 only comes back if parsing
                // ignores the current culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-ES");
                Assert.Equal(1.5, ConfigHelper.GetAppSetting<double>("Ratio"));
                Assert.Equal(1.5, ConfigHelper.GetAppSetting("Ratio", 0.0));
            }
            finally
            {
                // Restoring in finally keeps the switched culture from leaking into later tests on
                // this thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GetConnString_ReadsTheNamedConnectionString()
        {
            Assert.Equal("Data Source=main.db", ConfigHelper.GetConnString("Main").ConnectionString);
            Assert.Null(ConfigHelper.GetConnString("Missing"));
        }
    }
}

/*
 * Exercises ConfigManager's section lookup, which falls back to the running program's
 * configuration, and its loading, encrypting and decrypting of config files placed under
 * Config/<environment> beneath the base directory. LoadedConfig is read through the type, so a
 * load in one test changes what the next one sees.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using AppBlock.Config;
using Xunit;

namespace AppBlock.Tests
{
    public class ConfigManagerTests
    {
        private class UndeclaredSection : ConfigurationSection
        {
        }

        /// <summary>
        /// Creates the environment folder if needed and overwrites any existing file, returning its
        /// full path so tests can read it back.
        /// </summary>
        private static string WriteConfigFile(string environment, string name, string text)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", environment);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void GetSection_FallsBackToTheProgramsOwnConfiguration()
        {
            var appSettings = (NameValueCollection)ConfigManager.GetSection("appSettings");
            Assert.Equal("42", appSettings["Count"]);

            var connectionStrings = ConfigManager.GetSection<ConnectionStringsSection>();
            Assert.Equal("Data Source=main.db", connectionStrings.ConnectionStrings["Main"].ConnectionString);

            // No section of this type is declared in the configuration, so the passed-in instance
            // is expected back unchanged.
            var fallback = new UndeclaredSection();
            Assert.Same(fallback, ConfigManager.GetSection(fallback));
        }

        [Fact]
        public void LoadConfigurations_EnvironmentWithoutFolderMergesNothing()
        {
            // Even with no folder for the environment, LoadedConfig is still set to its name.
            var values = ConfigManager.LoadConfigurations(1, "NoSuchEnvironment");

            Assert.Empty(values);
            Assert.Equal("NoSuchEnvironment", ConfigManager.LoadedConfig);
        }

        [Fact]
        public void LoadConfigurations_MalformedFileThrowsAndKeepsTheLoadedConfig()
        {
            WriteConfigFile("Broken", "Broken.Config", "<configuration><appSettings>");
            // Loading Before first sets a known LoadedConfig, so the failed load below can be
            // shown to leave it unchanged.
            ConfigManager.LoadConfigurations(0, "Before");

            // The file is unclosed XML; the failure surfaces as a plain Exception wrapping one
            // whose message is prefixed by AppBlock.Config.
            var ex = Assert.Throws<Exception>(() => ConfigManager.LoadConfigurations(0, "Broken"));

            Assert.StartsWith("error accessing path '", ex.Message);
            Assert.StartsWith("AppBlock.Config Exception: ", ex.InnerException.Message);
            Assert.Equal("Before", ConfigManager.LoadedConfig);
        }

        [Fact]
        public void EncryptAndDecrypt_LeaveFilesWithoutTheSectionAsTheyAre()
        {
            const string text = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n    <add key=\"Plain\" value=\"text\" />\n  </appSettings>\n</configuration>\n";
            var path = WriteConfigFile("Plain", "Plain.Config", text);

            ConfigManager.EncryptSectionFiles("undeclaredSection", 0, "Plain");
            ConfigManager.DecryptSectionFiles("appSettings", 0, "Plain");

            // Comparing the whole text shows neither call rewrote the file: the first names a
            // section the file lacks, and the second targets a plaintext section.
            Assert.Equal(text, File.ReadAllText(path));
        }
    }
}

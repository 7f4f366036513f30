using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AppBlock.Config
{
    /// <summary>
    /// Inspired by the Enterprise Library ConfigurationManager, but with the only purpose to
    /// centralize configuration files on the adaptive blocks framework, so you don' have to deal
    /// with non strongly typed app settings and configuration elements. Also, you can encrypt sections
    /// using Rivest-Shamir-Adleman (RSA) encryption, by setting a configuration.
    /// </summary>
    public static class ConfigManager
    {
        private const string Configfilename = "*.Config";
        private const string Provider = "RsaProtectedConfigurationProvider";
        private const string Configext = ".config";

        public static string LoadedConfig { get; set; }
        /// <summary>
        /// By default, MS configuration manager only allow to retrieve de default app.config values. Here, we
        /// can remove that limitation.
        /// </summary>
        public static Dictionary<string, ConfigurationSection> CustomSections;

        /// <summary>
        /// Loads the configuration sections from any *.config file that you setup on the projects, overwriting the app or web config.
        /// The values will be stored on a static global dictionary variable.And can be encrypted.
        /// </summary>
        /// <param name="parentLevel">parent directories amount, to retrieve the configuration files</param>
        /// <param name="environment">Defaults to machine name</param>
        /// <returns>dictionary with appsettings set by files</returns>
        public static Dictionary<string, string> LoadConfigurations(int parentLevel = 0, string environment = null)
        {
            // Every call rebuilds CustomSections from nothing, so sections from an earlier load
            // are gone, but app settings and connection strings merged earlier stay in
            // ConfigurationManager.
            CustomSections = new Dictionary<string, ConfigurationSection>();
            if (environment == null) environment = Environment.MachineName;
            var appSettingsCol = new Dictionary<string, string>();
            // Each pass goes one folder further up, so parentLevel 2 reads ..\ and then ..\..\;
            // the first missing folder stops the walk.
            if (parentLevel > 0)
            {
                var parents = string.Empty;
                while (parentLevel > 0)
                {
                    parents += @"..\";
                    var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, parents);
                    if (!Directory.Exists(path))
                        break;
                    // Parent folders are merged without preference, so they only fill in keys that
                    // are not set yet.
                    ProcessConfigFiles(appSettingsCol, path, false);
                    parentLevel--;
                }
            }

            var actualDir = "";
            try
            {
                // Files in Config\<environment> are merged last, with preference, so their values
                // override app settings and connection strings already set.
                actualDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\", environment);
                if (Directory.Exists(actualDir))
                    ProcessConfigFiles(appSettingsCol, actualDir);
            }
            catch(Exception ex)
            {
                throw new Exception(string.Format("error accessing path '{0}'. See inner exception for more details.", actualDir), ex);
            }
            // Recorded only after a load completes without error.
            LoadedConfig = environment;

            return appSettingsCol;
        }

        /// <summary>
        /// Sections loaded from the extra files are checked before the application's own
        /// configuration.
        /// </summary>
        public static object GetSection(string sectionName)
        {
            if (CustomSections != null && CustomSections.ContainsKey(sectionName))
                return CustomSections[sectionName];
            return ConfigurationManager.GetSection(sectionName);
        }

        public static T GetSection<T>(T defaultValue = null) where T:ConfigurationSection
        {
            var sectionType = typeof(T);
            if (CustomSections != null)
            {
                // Sections are matched by exact runtime type, so a derived section type does not
                // match T.
                if (CustomSections.Any(p => p.Value.GetType() == sectionType))
                    return (T)CustomSections.FirstOrDefault(p => p.Value.GetType() == typeof (T)).Value;
            }
            // When no loaded section matches, the application's own config file is opened again
            // from disk on each call.
            var filemap = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
            if (config.Sections.Cast<ConfigurationSection>().Any(cs => cs.GetType() == sectionType))
                    return (T)config.Sections.Cast<ConfigurationSection>().FirstOrDefault(cs => cs.GetType() == sectionType);

            return defaultValue;
        }

        private static void ProcessConfigFiles(Dictionary<string,string> values, string path, bool hasPreference = true)
        {
            foreach (var file in Directory.GetFiles(path, Configfilename))
                SetConfigurationFile(file, values, hasPreference);
        }

        private static void SetConfigurationFile(string file, Dictionary<string,string> values, bool hasPreference = true)
        {
            var filemap = new ExeConfigurationFileMap { ExeConfigFilename = file };
            try
            {
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);

                // The machine-level section names are read once and cached in a static list for
                // the life of the process.
                if (defaultSections == null)
                {
                    //gets all machine-level configured sections
                    Configuration c = ConfigurationManager.OpenMachineConfiguration();
                    defaultSections = new List<string>();
                    foreach (var sectionKey in c.Sections.Keys)
                        defaultSections.Add((string)sectionKey);
                }
           
                foreach (ConfigurationSection section in config.Sections)
                {
                    // The first file that declares a section name keeps it, since later files are
                    // skipped on duplicates, and sections typed IgnoreSection are left out.
                    if (!CustomSections.ContainsKey(section.SectionInformation.Name) && !section.SectionInformation.Type.Contains("System.Configuration.IgnoreSection"))
                        CustomSections.Add(section.SectionInformation.Name, section);
                }
                
                foreach (KeyValueConfigurationElement s in config.AppSettings.Settings)
                {
                    // Keys not yet present are always added; an existing key is replaced only when
                    // the file has preference, so parent folders never override the app config
                    // while the environment folder does.
                    if (!ConfigurationManager.AppSettings.AllKeys.Contains(s.Key))
                        ConfigurationManager.AppSettings.Set(s.Key, s.Value);
                    else
                    {
                        if (!hasPreference)
                            continue;
                        ConfigurationManager.AppSettings[s.Key] = s.Value;
                    }
                    // Each key the file adds or overrides is handed back to the caller.
                    values[s.Key] = s.Value;
                }
                // Both connection string collections are frozen once loaded, so new entries can
                // only be added after the private bReadOnly flag on the collection is cleared
                // through reflection; renaming that private field makes GetField return null and
                // SetValue throw.
                var collectionReadOnly = typeof(ConfigurationElementCollection).GetField("bReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (ConnectionStringSettings connStr in config.ConnectionStrings.ConnectionStrings)
                {
                    if (ConfigurationManager.ConnectionStrings[connStr.Name] == null)
                    {
                        collectionReadOnly.SetValue(ConfigurationManager.ConnectionStrings, false);
                        ConfigurationManager.ConnectionStrings.Add(connStr);
                    }
                    else
                    {
                        if (hasPreference)
                        {
                            var actualConn = ConfigurationManager.ConnectionStrings[connStr.Name];
                            // Each existing ConnectionStringSettings has its own read-only flag,
                            // separate from the collection's, so it must be cleared before its
                            // provider and string can be overwritten.
                            var elementReadOnly = typeof(ConfigurationElement).GetField("_bReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
                            elementReadOnly.SetValue(actualConn, false);
                            actualConn.ProviderName = connStr.ProviderName;
                            actualConn.ConnectionString = connStr.ConnectionString;
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Any failure while reading or merging a file is wrapped, keeping the original
                // exception as the inner exception.
                throw new Exception("AppBlock.Config Exception: " + e.Message, e);
            }

        }

        /// <summary>
        /// overwriting some configuration and set an encryption around the <c>section name</c>. This can be called for any
        /// .config file, incluiding the executable config file.
        /// </summary>
        /// <param name="sectionName">name of the configuration section that will be encrypted</param>
        /// <param name="parentLevel">parent directories amount, to retrieve the configuration files</param>
        /// <param name="environment">machine name as a default, it can be any other configuration file stringized ID.</param>
        public static void EncryptSectionFiles(string sectionName, int parentLevel = 0, string environment = null)
        {
            EncryptDecryptInFiles(sectionName, true, parentLevel, environment);
        }

        /// <summary>
        /// overwriting some configuration and set a decryption of the section selected
        /// </summary>
        /// <param name="sectionName">name of the configuration section that will be decrypted</param>
        /// <param name="parentLevel">parent directories amount, to retrieve the configuration files</param>
        /// <param name="environment">machine name as a default, it can be any other configuration file stringized ID.</param>
        public static void DecryptSectionFiles(string sectionName, int parentLevel = 0, string environment = null)
        {
            EncryptDecryptInFiles(sectionName, false, parentLevel, environment);
        }

        /// <summary>
        /// Walks the same folders as LoadConfigurations, plus the executable's own config file, so
        /// a section gets the same protection wherever it is found.
        /// </summary>
        private static void EncryptDecryptInFiles(string sectionName, bool encrypt, int parentLevel, string environment)
        {
            if (environment == null) environment = Environment.MachineName;
            if (parentLevel > 0)
            {
                var parents = string.Empty;
                while (parentLevel > 0)
                {
                    parents += @"..\";
                    var parentDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, parents);
                    if (!Directory.Exists(parentDir))
                        break;
                    foreach (var path in Directory.GetFiles(parentDir, Configfilename))
                    {
                        if (encrypt)
                            EncryptSection(sectionName, path);
                        else
                            DecryptSection(sectionName, path);
                    }

                    parentLevel--;
                }
            }
            
            // The executable config name is built from the domain's FriendlyName plus ".config";
            // if no file has that name, this step is skipped.
            var executableConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + Configext);
            if (File.Exists(executableConfig))
            {
                if (encrypt)
                    EncryptSection(sectionName, executableConfig);
                else
                    DecryptSection(sectionName, executableConfig);
            }

            // An empty or whitespace environment skips the Config folder, while null already fell
            // back to the machine name.
            if (string.IsNullOrWhiteSpace(environment)) return;//if no environment was pointed, does not do anything else

            var actualDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\", environment);
            if (Directory.Exists(actualDir))
            {
                foreach (var path in Directory.GetFiles(actualDir, Configfilename))
                {
                    if (encrypt)
                        EncryptSection(sectionName, path);
                    else
                        DecryptSection(sectionName, path);
                }
            }

        }

        /// <summary>
        /// Inspired by MSDN post: https://msdn.microsoft.com/en-us/library/53tyfkaw.aspx.
        /// And saves the section in unencrypted format.
        /// </summary>
        /// <param name="sectionName">the section name to unprotect</param>
        /// <param name="path">the absolute path for the file that holds the section wanted</param>
        private static void DecryptSection(string sectionName, string path)
        {
            var filemap = new ExeConfigurationFileMap { ExeConfigFilename = path };
            Configuration configFile = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);

            var section = configFile.GetSection(sectionName);
            // Only protected sections are rewritten; a plain or missing section leaves the file as
            // it is.
            if (section != null && section.SectionInformation.IsProtected)
            {
                section.SectionInformation.UnprotectSection();
                // ForceSave makes Save write the section even when no other value in it changed.
                section.SectionInformation.ForceSave = true;
                configFile.Save();
            }
        }

        /// <summary>
        /// centers the configuration mechanism with a rsa protected init. This uses the implementation present in the
        /// .net framework whose name is: *RsaProtectedConfigurationProvider*
        /// </summary>
        /// <param name="sectionName">the section name to protect</param>
        /// <param name="path">the absolute path for the file that holds the section wanted</param>
        private static void EncryptSection(string sectionName, string path)
        {
            try
            {
                var filemap = new ExeConfigurationFileMap { ExeConfigFilename = path };
                Configuration configFile = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);

                var section = configFile.GetSection(sectionName);
                // Encrypting a section that is already protected, or one that is missing, leaves
                // the file as it is, so repeated runs can be done safely.
                if (section != null && !section.SectionInformation.IsProtected)
                {
                    section.SectionInformation.ProtectSection(Provider);
                    section.SectionInformation.ForceSave = true;
                    configFile.Save();
                }
            }
            catch (ConfigurationErrorsException)
            {
                // The original exception is dropped, so the real cause of the
                // ConfigurationErrorsException does not reach the caller.
                throw new Exception("Can't encrypt. Review if you have administrator privileges to do this.");
            }
        }

        private static List<string> defaultSections;
    }
}

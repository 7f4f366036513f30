using System;
using System.Configuration;
using System.Globalization;

namespace AppBlocks
{
    public static class ConfigHelper
    {
        /// <summary>
        /// Gets the Value of the appsettings specified
        /// </summary>
        /// <typeparam name="T">Type of the setting to return</typeparam>
        /// <param name="name">name of the setting</param>
        public static T GetAppSetting<T>(string name)
        {
            // A missing key yields default(T), so with this overload an absent setting and a
            // setting equal to default look the same to the caller (0 for int, false for bool).
            if (ConfigurationManager.AppSettings[name] == null)
            {
                return default(T);
            }
            else
            {                
                // Convert.ChangeType parses in the invariant culture, so "1.5" reads the same
                // whatever the current culture; a value it cannot convert throws here rather than
                // returning default(T).
                var resultObj = Convert.ChangeType(ConfigurationManager.AppSettings[name], typeof (T), CultureInfo.InvariantCulture);
                // The type check only matters for nullable or other types ChangeType maps to a
                // different runtime type; for those it falls back to default.
                if (resultObj.GetType() == typeof (T))
                {
                    return (T) resultObj;
                }
                return default(T);
            }

        }

        /// <summary>
        /// Passes the string default through the generic overload; when the key exists the raw text
        /// is returned as is.
        /// </summary>
        public static string GetAppSetting(string name, string defaultValue)
        {    
            return GetAppSetting<string>(name, defaultValue);
        }

        /// <summary>
        /// Gets a connection string.
        /// </summary>
        public static ConnectionStringSettings GetConnString(string name)
        {
            return ConfigurationManager.ConnectionStrings[name];
        }

        /// <summary>
        /// Gets the Value of the appsettings specified
        /// </summary>
        /// <typeparam name="T">Type of the setting to return</typeparam>
        /// <param name="name">name of the setting</param>
        public static T GetAppSetting<T>(string name, T defaultValue)
        {

            // Only a missing key returns defaultValue; an empty string is still handed to
            // ChangeType, which throws for numeric types.
            if (ConfigurationManager.AppSettings[name] == null)
            {
                return defaultValue;
            }
            else
            {
                var resultObj = Convert.ChangeType(ConfigurationManager.AppSettings[name], typeof(T), CultureInfo.InvariantCulture);
                if (resultObj.GetType() == typeof(T))
                {
                    return (T)resultObj;
                }
                return defaultValue;
            }
        }
    }
}

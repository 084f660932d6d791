using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;

namespace TrackIt.Utility.Common
{
    /// <summary>
    /// Checks and comparisons of plain values.
    /// </summary>
    public static class ValueUtility
    {
        /// <summary>
        /// Throws an ArgumentException naming the argument when the value is null or empty.
        /// </summary>
        public static void AssertNotEmptyOrNullString(string argumentName, string value)
        {
            if (IsEmptyOrNullString(value))
            {
                throw new ArgumentException(String.Format("{0} must not be null or empty.", argumentName), argumentName);
            }
        }

        public static bool IsEmptyOrNullString(string value)
        {
            return String.IsNullOrEmpty(value);
        }

        public static bool AreValuesEqual(object first, object second)
        {
            return Equals(first, second);
        }
    }

    /// <summary>
    /// A list of strings.
    /// </summary>
    [Serializable]
    public class StringList : List<string>
    {
        public StringList()
        {
        }

        public StringList(IEnumerable<string> values) : base(values)
        {
        }
    }

    public static class SystemUtility
    {
        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }

    public static class ObjectExtensions
    {
        /// <summary>
        /// The value as text, or whenEmpty for null, DBNull and empty text.
        /// </summary>
        public static string GetStringValue(this object value, string whenEmpty)
        {
            var text = (value == null || value is DBNull) ? null : Convert.ToString(value);
            return String.IsNullOrEmpty(text) ? whenEmpty : text;
        }
    }

    /// <summary>
    /// Reads the host's settings (appSettings of Web.config, or of the test assembly's config).
    /// </summary>
    public static class SettingsUtility
    {
        // Read once: under Mono, a test domain's appSettings can read as empty after the first use.
        private static readonly Lazy<System.Collections.Specialized.NameValueCollection> Settings =
            new Lazy<System.Collections.Specialized.NameValueCollection>(() => new System.Collections.Specialized.NameValueCollection(ConfigurationManager.AppSettings));

        public static string GetSetting(string name)
        {
            var value = Settings.Value[name];
            return String.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// A path setting as a full path: "~/" and relative paths start at the application root.
        /// </summary>
        public static string GetPath(string name)
        {
            var path = GetSetting(name);
            if (path == null)
            {
                return null;
            }
            // The application root of a web host, the output folder of a test.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            return Path.GetFullPath(Path.Combine(root, path.StartsWith("~") ? path.TrimStart('~', '/') : path));
        }
    }
}

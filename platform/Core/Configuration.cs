/*
 * Reads XML configuration files named by a locator key from the configured directory.
 * ConfigurationReader loads a file into a ConfigurationSection that wraps an XElement. Sections
 * move to subsections by their name attribute and read the value attributes of parameters,
 * treating a missing subsection as an empty one. The reader also keeps a process-wide, thread-safe
 * map of client cache checksums per key, created lazily as random GUID strings and replaced on
 * reset. ConfigurationDataHandler reads its component's root section once, when it is constructed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TrackIt.Utility.Common;

namespace TrackIt.Core.Configuration
{
    /// <summary>
    /// Names one component's configuration: the XML file KEY.xml in the configuration directory
    /// (setting TrackIt.ConfigurationDirectory).
    /// </summary>
    public class ConfigurationLocator
    {
        internal ConfigurationLocator(string key)
        {
            ValueUtility.AssertNotEmptyOrNullString("key", key);
            Key = key;
        }

        public string Key { get; private set; }

        internal string FilePath
        {
            // Resolved from the setting on every read; for example, key Admin gives DIR/Admin.xml,
            // where DIR is the configured directory.
            get { return Path.Combine(SettingsUtility.GetPath("TrackIt.ConfigurationDirectory"), Key + ".xml"); }
        }
    }

    public static class ConfigurationLocatorFactory
    {
        /// <summary>
        /// Both factory methods build locators the same way, so a ramp key and an add-in key of the
        /// same name point to the same file.
        /// </summary>
        public static ConfigurationLocator GetRampConfigurationLocator(string key)
        {
            return new ConfigurationLocator(key);
        }

        public static ConfigurationLocator GetAddInConfigurationLocator(string key)
        {
            return new ConfigurationLocator(key);
        }
    }

    public static class ConfigurationFactory
    {
        public static ConfigurationReader GetInstance()
        {
            return new ConfigurationReader();
        }
    }

    /// <summary>
    /// Reads configuration files, and keeps the client cache checksum of each component, which
    /// browsers use to tell generated files apart.
    /// </summary>
    public class ConfigurationReader : IDisposable
    {
        /// <summary>
        /// Static, so every reader in the process shares the checksums, which last until the
        /// process ends; ConcurrentDictionary allows calls from several threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> Checksums = new ConcurrentDictionary<string, string>();

        public ConfigurationSection GetRootSection(ConfigurationLocator locator)
        {
            // Loads the file on each call with no caching; a missing file or malformed XML makes
            // XDocument.Load throw.
            return new ConfigurationSection(XDocument.Load(locator.FilePath).Root);
        }

        public void ResetClientCacheChecksum(ConfigurationLocator locator)
        {
            // A new GUID in 32-digit form replaces the old value, so clients see a different
            // checksum after a reset.
            Checksums[locator.Key] = Guid.NewGuid().ToString("N");
        }

        public string GetClientCacheChecksum(ConfigurationLocator locator)
        {
            // GetOrAdd creates a value on the first request for a key and returns that same value
            // until the next reset.
            return Checksums.GetOrAdd(locator.Key, key => Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A &lt;section name="..."&gt; element holding &lt;parameter name="..." value="..."/&gt;
    /// elements and subsections. A missing subsection reads as an empty one.
    /// </summary>
    public class ConfigurationSection
    {
        private readonly XElement _element;

        internal ConfigurationSection(XElement element)
        {
            // A null element becomes an empty section element, which is how a missing subsection
            // reads as empty.
            _element = element ?? new XElement("section");
        }

        public string Name
        {
            get { return (string)_element.Attribute("name"); }
        }

        public ConfigurationSection GetSubsection(string name)
        {
            // Takes the first child section with the name; none gives null, which the constructor
            // turns into an empty section.
            return new ConfigurationSection(_element.Elements("section").FirstOrDefault(e => (string)e.Attribute("name") == name));
        }

        public string GetStringParameterValue(string name)
        {
            return GetStringParameterValue(name, false);
        }

        /// <summary>
        /// The parameter's value attribute; null when missing, unless it is mandatory, which throws.
        /// </summary>
        public string GetStringParameterValue(string name, bool isMandatory)
        {
            // The first parameter with the name wins; its key is the name attribute, which is null
            // for a parameter without one.
            var parameter = GetParameters().Where(p => p.Key == name).Select(p => p.Value).FirstOrDefault();
            // A parameter without a value attribute counts as missing too.
            var value = parameter == null ? null : parameter.GetAttributeValue("value");
            if (value == null && isMandatory)
            {
                throw new InvalidOperationException(String.Format("Configuration parameter {0} of section {1} is missing.", name, Name));
            }
            return value;
        }

        public IEnumerable<KeyValuePair<string, ConfigurationParameter>> GetParameters()
        {
            // Built lazily on each enumeration from the element's direct parameter children, so
            // nested sections' parameters are not included.
            return _element.Elements("parameter").Select(e => new KeyValuePair<string, ConfigurationParameter>((string)e.Attribute("name"), new ConfigurationParameter(e)));
        }
    }

    public class ConfigurationParameter
    {
        private readonly XElement _element;

        internal ConfigurationParameter(XElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Returns false and leaves value untouched when the attribute is absent; an empty
        /// attribute returns true with an empty string.
        /// </summary>
        public bool TryGetAttributeValue(string name, ref string value)
        {
            var attribute = _element.Attribute(name);
            if (attribute == null)
            {
                return false;
            }
            value = attribute.Value;
            return true;
        }

        public string GetAttributeValue(string name)
        {
            return (string)_element.Attribute(name);
        }
    }

    /// <summary>
    /// Base of a component's configuration handler; it reads the component's root section.
    /// </summary>
    public abstract class ConfigurationDataHandler
    {
        protected ConfigurationDataHandler(string locatorKey)
        {
            // The reader is disposed at once and only the loaded section is kept, so later changes
            // to the file are not seen by this handler.
            using (var reader = ConfigurationFactory.GetInstance())
            {
                ComponentRootSection = reader.GetRootSection(ConfigurationLocatorFactory.GetRampConfigurationLocator(locatorKey));
            }
        }

        protected ConfigurationSection ComponentRootSection { get; private set; }

        public abstract ConfigurationDataHandler GetDefaultValues();

        protected abstract void SaveChangesCore(ConfigurationSection latestComponentRootSection);
    }
}

/*
 * Reads the web component's configuration once, in the constructor, and answers grid-view and
 * culture queries from the values it stored. The global grid options (paging mode, page size, show
 * count) are parsed first, falling back to built-in constants when missing or unparsable. Each
 * parameter of the grid views section then becomes a per-view configuration, and any attribute it
 * omits takes those global defaults. The two culture names are kept as raw strings and interpreted
 * on every call to GetSystemCulture or GetUserCulture. Each culture getter falls back to the
 * installed UI culture. The administration methods for defaults and saving throw
 * NotSupportedException.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using TrackIt.Application.Web.Base.Models;
using TrackIt.Application.Web.Base.Models.Grid;
using TrackIt.Core.ClientSession;
using TrackIt.Core.Configuration;
using TrackIt.Core.Localization;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;

#endregion

namespace TrackIt.Application.Web.Base.Configuration
{
    /// <summary>
    /// Point of access to the Web configuration on disk
    /// </summary>
    public class WebConfiguration : ConfigurationDataHandler
    {
        /// <summary>
        /// The locator key in the configuration schema file
        /// </summary>
        internal const string ConfigurationLocatorKey = "TrackIt.Application.Web";

        // The names and values of the configuration setting
        private const string GridViewsSectionName = "GridViews";

        /// <summary>
        /// Names of the grid options subsection and its three parameters, which hold the defaults
        /// for any grid view that does not set its own values.
        /// </summary>
        private const string GridViewsOptionsSectionName = "Options";
        private const string DefaultGridViewPagingModeParameterName = "defaultPagingMode";
        private const string DefaultGridViewPageSizeParameterName = "defaultPageSize";
        private const string DefaultGridViewShowCountParameterName = "defaultShowCount";
        /// <summary>
        /// Names of the globalization subsection and of the two culture settings that the culture
        /// getters interpret.
        /// </summary>
        private const string GlobalizationSectionName = "Globalization";
        private const string SystemCultureParameterName = "systemCulture";
        private const string UserCultureParameterName = "userCulture";

        /// <summary>
        /// Fallbacks used when the global options parameters are missing or unparsable; for
        /// example, defaultPageSize="abc" yields a page size of 50.
        /// </summary>
        private const WebGridViewPagingMode DefaultPagingMode = WebGridViewPagingMode.Normal;
        private const int DefaultPageSize = 50;
        private const bool DefaultShowCount = false;
        /// <summary>
        /// "webserver" selects the installed UI culture in both getters; "system" is a user culture
        /// keyword that delegates to the system culture result.
        /// </summary>
        private const string DefaultSystemCulture = "webserver";
        private const string DefaultUserCulture = "system";

        /// <summary>
        /// Effective global defaults, set in the constructor before the per-view loop because that
        /// loop and GetWebGridViewConfiguration use them as fallbacks.
        /// </summary>
        private WebGridViewPagingMode _defaultPagingMode;
        private int _defaultPageSize;
        private bool _defaultShowCount;
        /// <summary>
        /// Raw culture settings, possibly null or empty; nothing is validated here, so a bad name
        /// only surfaces when a getter is called.
        /// </summary>
        private string _systemCultureName;
        private string _userCultureName;

        /**
         * Methods required for supporting the Administration > Configuration screen (on the server side)
         */
        public override ConfigurationDataHandler GetDefaultValues()
        {
            // Default values are not available from this handler; callers get
            // NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Changes cannot be persisted through this handler; any save attempt throws
        /// NotSupportedException.
        /// </summary>
        protected override void SaveChangesCore(ConfigurationSection latestComponentRootSection)
        {
            throw new NotSupportedException();
        }

        /**
         * Additional accessors used in the Web component itself
         */

        public WebConfiguration() : base(ConfigurationLocatorKey)
        {
            // Grid Views
            _gridViewConfiguration = new Dictionary<string, WebGridViewConfiguration>();
            // The options subsection sits inside the grid views section, whose own parameters are
            // enumerated below as individual grid views.
            ConfigurationSection gridViewSection = ComponentRootSection.GetSubsection(GridViewsSectionName);
            ConfigurationSection gridViewOptionsSection = gridViewSection.GetSubsection(GridViewsOptionsSectionName);

            // Enum.Parse ignores case, so "normal" matches Normal; the bare catch covers any
            // failure, including a missing (null) value or an unknown name, and falls back to
            // Normal.
            try
            {
                _defaultPagingMode =
                    (WebGridViewPagingMode)
                    Enum.Parse(typeof (WebGridViewPagingMode),
                               gridViewOptionsSection.GetStringParameterValue(DefaultGridViewPagingModeParameterName),
                               true);
            }
            catch
            {
                _defaultPagingMode = DefaultPagingMode;
            }

            // TryParse sets the out field to 0 on failure, so the explicit reset is needed;
            // without it a missing setting would give a page size of 0 instead of 50.
            if (!int.TryParse(gridViewOptionsSection.GetStringParameterValue(DefaultGridViewPageSizeParameterName),
                              out _defaultPageSize))
            {
                _defaultPageSize = DefaultPageSize;
            }

            // bool.TryParse accepts "true" or "false" in any casing; anything else leaves false in
            // the field and the default is reassigned.
            if (
                !bool.TryParse(gridViewOptionsSection.GetStringParameterValue(DefaultGridViewShowCountParameterName),
                               out _defaultShowCount))
            {
                _defaultShowCount = DefaultShowCount;
            }

            // Each parameter key is a grid view name, and its attributes override the global
            // defaults computed above.
            foreach (var parameter in gridViewSection.GetParameters())
            {
                string gridViewName = parameter.Key;

                string pagingModeString = null;
                WebGridViewPagingMode pagingMode;
                // pagingMode is parsed case-insensitively when the attribute exists; when it is
                // absent the global default paging mode is used.
                if (parameter.Value.TryGetAttributeValue("pagingMode", ref pagingModeString))
                {
                    pagingMode =
                        (WebGridViewPagingMode) Enum.Parse(typeof (WebGridViewPagingMode), pagingModeString, true);
                }
                else
                {
                    pagingMode = _defaultPagingMode;
                }

                int pageSize;
                // A missing or non-integer pageSize falls back to the global default; for example,
                // pageSize="25" gives 25 and pageSize="" gives the global value.
                if (!int.TryParse(parameter.Value.GetAttributeValue("pageSize"),
                                  out pageSize))
                {
                    pageSize = _defaultPageSize;
                }

                bool showCount;
                // Same fallback pattern for showCount: anything bool.TryParse rejects takes the
                // global default.
                if (!bool.TryParse(parameter.Value.GetAttributeValue("showCount"),
                                   out showCount))
                {
                    showCount = _defaultShowCount;
                }

                // customFields is a comma-separated list whose entries are trimmed, so " a, b "
                // becomes ["a", "b"]; a null or whitespace-only attribute leaves the list null
                // rather than empty.
                var customFieldsString = parameter.Value.GetAttributeValue("customFields");
                List<string> customFields = null;
                if (!string.IsNullOrWhiteSpace(customFieldsString))
                {
                    var customFieldsArray = customFieldsString.Split(',');
                    customFields = customFieldsArray.Select(f => f.Trim()).ToList();
                }

                // Stored under the parameter key so GetWebGridViewConfiguration can find it by
                // grid view name.
                _gridViewConfiguration.Add(gridViewName,
                                           new WebGridViewConfiguration(gridViewName,
                                                                        new WebGridViewOptionsConfiguration(
                                                                            pageSize,
                                                                            pagingMode,
                                                                            showCount,
                                                                            customFields)));
            }

            // Culture names are stored as read; empty or unknown values are handled when the
            // getters run.
            ConfigurationSection globalizationSection = ComponentRootSection.GetSubsection(GlobalizationSectionName);
            _systemCultureName = globalizationSection.GetStringParameterValue(SystemCultureParameterName);
            _userCultureName = globalizationSection.GetStringParameterValue(UserCultureParameterName);
        }

        /**
         * Grid View configurations.
         * If a given gridViewName is not defined on the configuration/configuration/*.xml file, the default page size is used
         * 
         */
        private readonly Dictionary<string, WebGridViewConfiguration> _gridViewConfiguration;

        /// <summary>
        /// Returns the stored configuration when the name was configured; otherwise it builds a
        /// fresh one from the global defaults with no custom fields, a new instance on every call.
        /// </summary>
        public WebGridViewConfiguration GetWebGridViewConfiguration(string gridViewName)
        {
            ValueUtility.AssertNotEmptyOrNullString("gridViewName", gridViewName);
            return _gridViewConfiguration.ContainsKey(gridViewName)
                                     ? _gridViewConfiguration[gridViewName]
                                     : new WebGridViewConfiguration(gridViewName,
                                                                    new WebGridViewOptionsConfiguration(
                                                                        _defaultPageSize,
                                                                        _defaultPagingMode,
                                                                        _defaultShowCount,
                                                                        null));
        }

        /// <summary>
        /// The system culture is used for the labels in the Web interface
        /// </summary>
        /// <param name="clientSession">The client session contains default and user culture values</param>
        /// <returns>The culture info, using defaults if the system culture setting is not available</returns>
        public CultureInfo GetSystemCulture(IClientSession clientSession)
        {
            // Cases in order: empty name uses the installed UI culture and logs an error;
            // "webserver" uses the installed UI culture; "trackit" uses the session's default
            // culture, or the installed UI culture without a session; any other value is taken as
            // a culture name, for example "fr-CA".
            CultureInfo systemCulture;

            try
            {
                if (ValueUtility.IsEmptyOrNullString(_systemCultureName))
                {
                    systemCulture = CultureInfo.InstalledUICulture;
                    Log.Error("System culture not defined. Using default: '{0}'", systemCulture.Name);
                }
                else if (_systemCultureName.Equals(DefaultSystemCulture, StringComparison.InvariantCultureIgnoreCase))
                {
                    systemCulture = CultureInfo.InstalledUICulture;
                }
                else if (_systemCultureName.Equals("trackit", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (clientSession != null)
                    {
                        // CreateSpecificCulture maps a neutral name to a specific culture, for
                        // example "fr" to "fr-FR"; an invalid session value throws and is handled
                        // by the catch below.
                        systemCulture = CultureInfo.CreateSpecificCulture(clientSession.DefaultCultureName);
                    }
                    else
                    {
                        systemCulture = CultureInfo.InstalledUICulture;
                    }
                }
                else
                {
                    systemCulture = CultureInfo.CreateSpecificCulture(_systemCultureName);
                }
            }
            catch (Exception e)
            {
                // Any failure while resolving the culture falls back to the installed UI culture
                // and logs the configured name alongside the substitute.
                systemCulture = CultureInfo.InstalledUICulture;
                Log.Error(e, "Invalid system culture: '{0}'. Using default: '{1}'", _systemCultureName,
                          systemCulture.Name);
            }

            return systemCulture;
        }

        /// <summary>
        /// The user culture is used for displaying formatted values in the Web interface, that depend on the ath. user
        /// (such as date values)
        /// </summary>
        /// <param name="clientSession">The client session contains default and user culture values</param>
        /// <returns>The culture info, using defaults if the system culture setting is not available</returns>
        public CultureInfo GetUserCulture(IClientSession clientSession)
        {
            // The same chain as GetSystemCulture, with one additional keyword, "system", checked
            // before "webserver" and "trackit".
            CultureInfo userCulture;

            try
            {
                if (ValueUtility.IsEmptyOrNullString(_userCultureName))
                {
                    userCulture = CultureInfo.InstalledUICulture;
                    Log.Error("User culture not defined. Using default: '{0}'", userCulture.Name);
                }
                else if (_userCultureName.Equals(DefaultUserCulture, StringComparison.InvariantCultureIgnoreCase))
                {
                    // "system" reuses the whole system culture chain, including its own fallbacks
                    // and logging, so both getters agree in that case.
                    userCulture = GetSystemCulture(clientSession);
                }
                else if (_userCultureName.Equals(DefaultSystemCulture, StringComparison.InvariantCultureIgnoreCase))
                {
                    userCulture = CultureInfo.InstalledUICulture;
                }
                else if (_userCultureName.Equals("trackit", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (clientSession != null)
                    {
                        // Uses the session's user culture rather than its default culture, which
                        // is what separates this result from the system culture under "trackit".
                        userCulture = CultureInfo.CreateSpecificCulture(clientSession.UserCultureName);
                    }
                    else
                    {
                        userCulture = CultureInfo.InstalledUICulture;
                    }
                }
                else
                {
                    userCulture = CultureInfo.CreateSpecificCulture(_userCultureName);
                }
            }
            catch (Exception e)
            {
                // Any failure, including an invalid configured or session culture name, falls back
                // to the installed UI culture and is logged.
                userCulture = CultureInfo.InstalledUICulture;
                Log.Error(e, "Invalid user culture: '{0}'. Using default: '{1}'", _userCultureName, userCulture.Name);
            }

            return userCulture;
        }
    }
}

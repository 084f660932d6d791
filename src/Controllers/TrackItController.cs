/*
 * Shared controller logic for derived MVC controllers: per-request culture setup, error reporting,
 * and helpers for URLs, field labels, dates, changed-field tables and streams. Before each action
 * it sets the thread culture and the localization default culture. After each action it turns an
 * exception raised during an Ajax or session-expired request into a JSON error result. Exceptions
 * become an ErrorInfo through ConvertExceptionToErrorInfo, which then feeds the JSON and HTML
 * error builders. PostErrorInformationToSupportWebsite sends error details to a configured support
 * site and falls back to a query-string link. Product version, client version, serial number and
 * support URL are cached in static fields that every instance shares, and each is loaded on first
 * use.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.UI;
using TrackIt.Application.Web.Base.Configuration;
using TrackIt.Application.Web.Base.Models.Common;
using TrackIt.Application.Web.Base.Resources;
using TrackIt.Application.Web.Framework.Common;
using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Core.BOM;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.Configuration;
using TrackIt.Core.Licensing;
using TrackIt.Core.Localization;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common.Logging;
using Message = TrackIt.Core.BOM.Notification.Message;

namespace TrackIt.Application.Web.Base.Controllers
{
    /// <summary>
    /// Its constructor builds the session helper and attachment service. Its virtual members
    /// CreateSessionHelper and SimpleErrorHandling let derived controllers change session handling
    /// and how much error detail is returned.
    /// </summary>
    public class TrackItController : TrackItBaseController
    {
        #region Fields
        /// <summary>
        /// OnActionExecuted compares the end of the request path with this value to spot the
        /// session-expired route, whose exceptions are always returned as JSON.
        /// </summary>
        private const string SessionExpiredPathEnding = "SessionExpired";

        /// <summary>
        /// FormatMultiLineString uses this for a lone line feed left after Windows line breaks have
        /// been replaced.
        /// </summary>
        private const string NewLineChar = "\n";
        private const string HtmlLineBreak = "<br/>";

        /// <summary>
        /// Root add-in configuration section read by GetOnlineHelpUrl and GetSupportUrl; both then
        /// open its Administration subsection.
        /// </summary>
        private const string AddInConfigurationRootSectionName =
            "TrackIt.Application.TechnicianClient.AddIn";

        private const string AdministrationAddInConfigurationSectionName =
            "Administration";

        private const string UriPathDelimiter = "/";

        /// <summary>
        /// Protected so derived controllers can mark an id as not yet set.
        /// </summary>
        protected const int UndefinedId = 0;
        /// <summary>
        /// Protected so derived controllers can mark an enum value as not chosen; -1 is outside the
        /// usual zero-based enum range.
        /// </summary>
        protected const int UndefinedEnumValue = -1;

        /// <summary>
        /// A major number of 0 acts as the "not loaded" marker, so the ProductVersion getter
        /// replaces this placeholder on first read.
        /// </summary>
        private static ProductVersion _productVersion = new ProductVersion(0, 0, 0, 0);
        /// <summary>
        /// Holds the same zero-major placeholder as the product version until ClientVersion reads
        /// the assembly version.
        /// </summary>
        private static Version _clientVersion = new Version(0, 0, 0, 0);

        /// <summary>
        /// Stays null until licensing returns a serial number; after a failure it stays null, so
        /// the next read tries licensing again.
        /// </summary>
        private static string _serialNumber;
        /// <summary>
        /// Filled once by GetSupportUrl and then shared by every instance.
        /// </summary>
        private static string _supportUrl;

        #endregion

        #region Constructors
        public TrackItController()
        {
            // CreateSessionHelper is virtual, so an override in a derived controller runs here,
            // before that derived class's constructor body.
            SessionHelper = CreateSessionHelper();
            AttachmentService = new AttachmentControllerService(this);
        }
        #endregion
        
        #region Properties
        /// <summary>
        /// Set only in the constructor; GetUserPreferredCulture and GetOnlineHelpUrl read its User
        /// to tell end users apart.
        /// </summary>
        protected SessionHelperBase SessionHelper { get; private set; }

        protected static ProductVersion ProductVersion
        {
            get
            {
                // If the loaded instance itself reports major 0, the check stays true and the
                // instance is fetched again on each read.
                if (_productVersion.MajorNumber == 0)
                {
                    _productVersion = ProductVersion.Instance;
                }
                return _productVersion;
            }
        }

        protected static Version ClientVersion
        {
            get
            {
                if (_clientVersion.Major == 0)
                {
                    // GetExecutingAssembly returns the assembly that holds this controller code,
                    // so this is that assembly's version, not the version of the calling site.
                    _clientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                }
                return _clientVersion;
            }
        }

        private string SerialNumber
        {
            get
            {
                if (_serialNumber == null)
                {
                    try
                    {
                        // GetInstance is called with a null argument, the same way GetLicenseInfo
                        // calls it; the licensing object is disposed once the serial is read.
                        using (var licensing = LicensingFactory.GetInstance(null))
                        {
                            var license = licensing.GetLicense();
                            _serialNumber = license.SerialNumber;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is only logged, so callers get null; ErrorInfo building and
                        // URL building then go on with an empty serial.
                        Log.Error(ex, "Unabled to retrieve serial number.");
                    }
                }
                return _serialNumber;
            }
        }

        private static string SupportUrl
        {
            get
            {
                // This check has no lock, so two first requests at once may both call
                // GetSupportUrl; each gets the same configured value or the default.
                if(_supportUrl==null)
                {
                    _supportUrl = GetSupportUrl();
                }
                return _supportUrl;
            }
        }

        protected string ApplicationName
        {
            get
            {
                // The cast assumes the running HttpApplication is a TrackItMvcApplication; any
                // other application type throws InvalidCastException here.
                return ((TrackItMvcApplication)HttpContext.ApplicationInstance).ApplicationName;
            }
        }

        protected virtual bool SimpleErrorHandling
        {
            get
            {
                // False means full error details go to every client; a derived controller
                // returning true limits remote clients to the summary, while local requests still
                // get everything.
                return false;
            }
        }

        protected AttachmentControllerService AttachmentService { get; private set; }
        #endregion

        #region Methods

        /// <summary>
        /// Builds a LicenseInfo that always carries the online-demo flag. The subscription expiry
        /// is set only for subscription licenses whose end date is defined and not the
        /// never-expires value; in every other case it stays unset.
        /// </summary>
        protected static LicenseInfo GetLicenseInfo()
        {
            using (var licensing = LicensingFactory.GetInstance(null))
            {
                var license = licensing.GetLicense();

                var licenseInfo = new LicenseInfo
                {
                    IsOnlineDemo = license.IsItemLicensed(LicenseItemName.TrackItOnlineDemo)
                };
                if (license.LicenseType == LicenseType.Subscription &&
                    license.ValidToDateDefined &&
                    license.ValidToDate != LicenseConstants.DoesNotExpire)
                {
                    licenseInfo.SubscriptionExpirationDate = license.ValidToDate;
                }
                return licenseInfo;
            }
        }

        /// <summary>
        /// Posts error details as a form-encoded body to the support URL and expects the response
        /// body to be the URL to show the user. On any failure it logs the problem and returns a
        /// fallback link instead: the support URL with a query string that omits the stack trace.
        /// </summary>
        protected string PostErrorInformationToSupportWebsite(string errorId, string exceptionType, string message, string stackTrace)
        {
            string supportURL = null;
            try
            {
                var request = WebRequest.Create(SupportUrl);
                request.Method = "POST";
                var postData = ErrorInfo.BuildSupportURLQueryString(
                    errorId, SerialNumber, ClientVersion.ToString(), exceptionType, message, stackTrace );
                var byteArray = Encoding.UTF8.GetBytes(postData);
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must be set before GetRequestStream is called, and it counts the
                // UTF-8 bytes, not the characters.
                request.ContentLength = byteArray.Length;
                using (var dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse already throws WebException for error statuses, so this check
                    // only catches other non-OK replies. The ApplicationException it throws is
                    // handled by the general catch below, which leads to the fallback link.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new ApplicationException(
                            String.Format(Localizer[8869], SupportUrl, (int)response.StatusCode, response.StatusCode.ToString(), response.StatusDescription)
                        );
                    }
                    using (var responseStream = response.GetResponseStream())
                    {
                        using (var streamReader = new StreamReader(responseStream))
                        {
                            supportURL = streamReader.ReadToEnd();
                        }
                    }
                    // A body that is not an absolute URL throws UriFormatException, which the
                    // general catch turns into the fallback link.
                    new Uri(supportURL);//should throw exception if URL is badly formatted
                }
            }
            catch (WebException webException)
            {
                supportURL = null;
                try
                {
                    // Only a protocol error carries an HTTP response, so only that branch reads a
                    // status code and description from webException.Response.
                    if (webException.Status == WebExceptionStatus.ProtocolError)
                    {
                        var errorResponse = (HttpWebResponse)webException.Response;
                        Log.Error(webException, "Unable to post error information to support website. The server returned a protocol error {0} - {1}, {2}",
                            (int)errorResponse.StatusCode, errorResponse.StatusCode.ToString(), errorResponse.StatusDescription
                        );
                    }
                    else
                    {
                        Log.Error(webException, "Unable to post error information to support website. The server returned a WebException with Status of {0} - {1}",
                            (int)webException.Status, webException.Status.ToString()
                        );
                    }
                }
                catch{}
            }
            catch (Exception ex)
            {
                supportURL = null;
                try
                {
                    Log.Error(ex, "Unable to post error information to support website. \nError Message: {0}", ex.Message);
                }
                catch{}
            }
            // Reached only through one of the catch blocks, since a successful post always leaves
            // the URL from the response body here.
            if (supportURL == null)
            {
                //Log fall-back to browser mechanism
                supportURL = SupportUrl + "?" +
                             ErrorInfo.BuildSupportURLQueryString(errorId, SerialNumber,
                                                                  ClientVersion.ToString(), exceptionType, message,
                                                                  null);
            }
            return supportURL;
        }

        /// <summary>
        /// Picks the culture name for Localization.DefaultCultureName. An open client session
        /// supplies its user culture; with no session the system culture is used. If that name is
        /// null, the session helper's user decides: no user gives the system culture, and a user
        /// gives the supported language whose TranslatId matches their preference, or the system
        /// culture if none matches.
        /// </summary>
        private string GetUserPreferredCulture()
        {
            string defaultCultureName = (ClientSession != null) ? ClientSession.UserCultureName : 
                                                                   Localization.SystemCultureName;
            if (defaultCultureName == null)
            {
                var user = SessionHelper.User;
                if (user == null)
                {
                    defaultCultureName = Localization.SystemCultureName;
                }
                else
                {
                    // SingleOrDefault returns null when no language matches, but it throws if two
                    // supported languages share one TranslatId.
                    var language = Localization.ConfigurationManager.SystemLanguageConfiguration.SupportedLanguages
                                               .SingleOrDefault(l => l.TranslatId == (int)user.LanguagePreference);
                    if (language == null)
                    {
                        defaultCultureName = Localization.SystemCultureName;
                        try
                        {
                            // Logging is wrapped so an error while logging still leaves the system
                            // culture as the result.
                            Log.Error("Language (translatId: {0}, user: {1}) not supported. Using default: {2}", 
                                user.LanguagePreference, user.FullName, defaultCultureName);
                        }
                        catch {}
                    }
                    else
                    {
                        defaultCultureName = language.CultureName;
                    }
                }
            }
            
            return defaultCultureName;
        }
        
        //isMobile default false
        protected string GetOnlineHelpUrl(bool isMobile = false)
        {
            string onlineHelpUrl= null ;
            using (var configuration = ConfigurationFactory.GetInstance())
            {                
                ConfigurationLocator locator = ConfigurationLocatorFactory.GetAddInConfigurationLocator(
                    AddInConfigurationRootSectionName);
                ConfigurationSection addInRoot = configuration.GetRootSection(locator);
                ConfigurationSection adminAddIn = addInRoot.GetSubsection(
                    AdministrationAddInConfigurationSectionName);

                bool userIsVisionEndUser = (SessionHelper.User != null);
                string onlineUrlConfig = adminAddIn.GetStringParameterValue("OnlineHelpURL", true);
                // Example: a configured value of "help" becomes "help/", while "help/" is kept as
                // it is.
                onlineUrlConfig = onlineUrlConfig.EndsWith(UriPathDelimiter) ? onlineUrlConfig : (onlineUrlConfig + UriPathDelimiter); 
                string helpStartPage = userIsVisionEndUser ? "/End User/Flashhelp.htm" : isMobile ?
                                                             "/MOBILEWEB/Advanced/Default.htm" : 
                                                             adminAddIn.GetStringParameterValue(
                                                                 "HelpStartPage", true);
                string helpSystemRootDirectory = adminAddIn.GetStringParameterValue(
                    "HelpSystemRootDirectory", true);
                int languageId;
                try
                {
                    var systemLanguageConfiguration = Localization.ConfigurationManager.SystemLanguageConfiguration;
                    
                    // End users take their own language preference. Technicians take their
                    // personal language configuration, or the system language when there is no
                    // client session.
                    if (userIsVisionEndUser)
                    {
                        languageId = (int)SessionHelper.User.LanguagePreference;
                    }
                    else
                    {
                        var techLanguageConfiguration = (ClientSession == null) ? 
                                                        systemLanguageConfiguration.SystemLanguage : 
                                                        Localization.ConfigurationManager.GetTechnicianLanguageConfiguration(
                                                            ClientSession.PrincipalName).LanguagePreference;
                        languageId = techLanguageConfiguration.TranslatId;
                    }

                    // Custom languages fall back to the system language and then, if that is
                    // custom too, to English. As a result the language code lookup below only ever
                    // sees a non-custom language.
                    if (LanguagePreferenceHelper.IsCustom(languageId))
                    {
                        languageId = systemLanguageConfiguration.SystemLanguage.TranslatId;
                        if (LanguagePreferenceHelper.IsCustom(languageId))
                        {
                            languageId = (int)LanguagePreference.English;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the lookup, such as no technician configuration, falls back
                    // to English rather than leaving the help link without a language.
                    Log.Error(ex, "Cannot determine user language to build the onlineHelpUrl. Using default: {0}.", "en-US");
                    languageId = (int)LanguagePreference.English;
                }
                var languageCode = LanguagePreferenceHelper.GetLanguageCode((LanguagePreference)languageId);
                var helpStartPagePath = GenerateHelpStartPagePath(helpSystemRootDirectory, helpStartPage, languageCode);
                // Values go in as they are, without URL encoding. helpPath carries the root,
                // language code and start page joined by GenerateHelpStartPagePath.
                onlineHelpUrl = string.Format(
                        "{0}?Build={1}&SerialNumber={2}&LanguageID={3}&UserType={4}&helpPath={5}",
                        onlineUrlConfig,
                        ClientVersion,
                        SerialNumber,
                        languageId.ToString(),
                        userIsVisionEndUser?"enduser":"Web",
                        helpStartPagePath
                        ); 
            }
            return onlineHelpUrl;
        }

        /// <summary>
        /// Joins root, language code and start page with exactly one "/" at each join. Example:
        /// root "Help", code L and page "/End User/Flashhelp.htm" give "Help/L/End
        /// User/Flashhelp.htm"; the same result comes from root "Help/" and page "End
        /// User/Flashhelp.htm".
        /// </summary>
        private string GenerateHelpStartPagePath(string HelpSystemRootDirectory, string HelpStartPage, string LanguageCode)
        {
            var pathBuilder = new StringBuilder();
            pathBuilder.Append(HelpSystemRootDirectory);
            if (!HelpSystemRootDirectory.EndsWith(UriPathDelimiter))
                pathBuilder.Append(UriPathDelimiter);
            pathBuilder.Append(LanguageCode);
            if(!HelpStartPage.StartsWith(UriPathDelimiter))
                pathBuilder.Append(UriPathDelimiter);
            pathBuilder.Append(HelpStartPage);
            return pathBuilder.ToString();
        }

        /// <summary>
        /// Reads the support URL from the Administration add-in configuration. If that read throws,
        /// or the value is null or empty, ErrorInfo.DefaultSupportURL is returned instead. Because
        /// the method is static, its result feeds the shared SupportUrl cache.
        /// </summary>
        private static string GetSupportUrl()
        {
            //Default
            string supportURL = ErrorInfo.DefaultSupportURL;
            //Get Support Url from configuration.
            try
            {
                ConfigurationLocator locator = ConfigurationLocatorFactory.GetAddInConfigurationLocator(
                    AddInConfigurationRootSectionName);
                using (var configuration = ConfigurationFactory.GetInstance())
                {
                    ConfigurationSection addInRoot = configuration.GetRootSection(locator);
                    ConfigurationSection adminAddIn = addInRoot.GetSubsection(
                        AdministrationAddInConfigurationSectionName);
                    // A value read here still passes through the null-or-empty check below, so a
                    // blank setting also ends up as the default.
                    supportURL = adminAddIn.GetStringParameterValue(ErrorInfo.SupportURLString);
                }
            }catch(Exception ex)
            {
                Log.Error(ex, "Unable to retrieve Support URL [{0}] from AdministrationAddIn configuration",
                    ErrorInfo.SupportURLString);
            }
            //Default
            if(String.IsNullOrEmpty(supportURL))
            {
                supportURL = ErrorInfo.DefaultSupportURL;
            }
            return supportURL;
        }

        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // The base class runs first, so this class's culture setup comes after it.
            base.OnActionExecuting(filterContext);
            // Set the culture such that all text fields are parsed to the correct internal values for that culture,
            // independent of the user's regional settings
            Thread.CurrentThread.CurrentCulture = GetWebConfiguration(false).GetUserCulture(ClientSession);
            // The preferred culture is worked out after the thread culture is set, and both are
            // reset on every action.
            Localization.DefaultCultureName = GetUserPreferredCulture();
        }

        /// <summary>
        /// Localized format string with one placeholder for the label text; every FormatFieldLabel
        /// and FormatDateFieldLabel call goes through it.
        /// </summary>
        private string LabelFormat
        {
            get
            {
                // Cached per controller instance, so the localizer is asked only once per
                // request's controller.
                if(_labelFormat == null)
                {
                    _labelFormat = Localizer[5168];
                }
                return _labelFormat;
            }
        }
        private string _labelFormat;

        /// <summary>
        /// Only exceptions from session-expired or Ajax requests are turned into a JSON error and
        /// marked as handled. Other exceptions stay unhandled and go on to the rest of the MVC
        /// error pipeline.
        /// </summary>
        protected override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            bool sessionExpired = filterContext.HttpContext.Request.Path.EndsWith(SessionExpiredPathEnding);
            if (filterContext.Exception != null)
            {
                if (sessionExpired || filterContext.HttpContext.Request.IsAjaxRequest())
                {
                    filterContext.Result = JsonErrorResult(filterContext.Exception);
                    filterContext.ExceptionHandled = true;
                }
            }
        }

        /// <summary>
        /// Builds the JSON error body and logs the full report. Local requests, and controllers
        /// that do not use simple error handling, get the detailed form; the others get only the
        /// id, summary and a containsHtml flag. In both forms success is false.
        /// </summary>
        protected JsonResult JsonErrorResult(ErrorInfo errorInfo)
        {
            try 
            { 
                bool sendDetails = Request.IsLocal || !SimpleErrorHandling;           
                var jsonResult = sendDetails ? Json(new {
                                                            success = false,
                                                            innerType = new {
                                                                errorId = errorInfo.ErrorId,
                                                                summary = errorInfo.Summary,
                                                                innerMostMessage = errorInfo.InnerMostExceptionMessage,
                                                                report = errorInfo.Report,
                                                                exception = errorInfo.BaseException == null ? null :
                                                                            errorInfo.BaseException.InnerMostException.GetType().ToString(),
                                                                message = errorInfo.BaseException == null ? null :
                                                                            errorInfo.BaseException.InnerMostException.Message,
                                                                stackTrace = errorInfo.BaseException == null ? null :
                                                                             ErrorUtility.GetExceptionInnerStackTracesForTechSupport(errorInfo.BaseException),
                                                                isRemote = true
                                                            }
                                                          }) :
                                               Json(new {
                                                            success = false,
                                                            innerType = new  {
                                                                isRemote = true,
                                                                errorId = errorInfo.ErrorId,
                                                                summary = errorInfo.Summary,
                                                                containsHtml = true
                                                            }
                                                          }); 
                // With DenyGet, MVC refuses to write this result in reply to a GET request, so it
                // only reaches clients through POST.
                jsonResult.JsonRequestBehavior = JsonRequestBehavior.DenyGet;
                return jsonResult;
            }
            finally 
            {
                // Running in finally means the report is logged even when building the JSON fails,
                // and the inner catch stops a logging error from hiding that failure.
                try 
                { 
                    Log.Error(errorInfo.Report); 
                    
                } catch {}
            }
        }
        
        protected JsonResult JsonErrorResult(Exception ex)
        {
            return JsonErrorResult(ConvertExceptionToErrorInfo(ex));            
        }

        /// <summary>
        /// Any exception that is not a BaseException is wrapped in a JsonActionException with
        /// ErrorCode.UnknownError, which lets the BaseException cast below go through. The user
        /// name is passed only when both a client session and credentials exist; otherwise it is
        /// null.
        /// </summary>
        private ErrorInfo ConvertExceptionToErrorInfo(Exception ex)
        {
            if (!(ex is BaseException))
            {
                ex = new JsonActionException(ex, ErrorCode.UnknownError);
            }
            //BuildErrorReport does not have credential information.
            //so we pass it here.
            string userName = (ClientSession != null) ?
                                (ClientCredentials != null ? ClientCredentials.FullName : null) : null;
            return new ErrorInfo(ApplicationName, userName, SerialNumber,
                                 SupportUrl, ClientVersion.ToString(), (BaseException)ex);
        }

        /// <summary>
        /// Returns either the full report or only the summary, chosen by the same local or
        /// simple-handling rule as JsonErrorResult. The text is HTML-encoded, and each line break
        /// becomes a literal &lt;br/&gt;.
        /// </summary>
        protected string BuildErrorHtmlReport(Exception ex)
        {
            //Transforms the report errorinto an HTML compatible output (didactic BR for endline chars)
            var errorInfo = ConvertExceptionToErrorInfo(ex);

            // Same decision as sendDetails in JsonErrorResult, so HTML and JSON errors show the
            // same level of detail.
            var exceptionReportText = (Request.IsLocal || !SimpleErrorHandling) ?
                                            errorInfo.Report : errorInfo.Summary;
            
            Log.Error(ex);

            return HttpUtility.HtmlEncode(exceptionReportText).Replace(Environment.NewLine, HtmlLineBreak);
        }

        /// <summary>
        /// Wraps the exception in a JsonActionException with the given code and format parameters,
        /// unless it already is one, in which case code and parameters are ignored. It then places
        /// the JSON error body in an attribute of a paragraph whose text is the exception message.
        /// </summary>
        protected string BuildErrorHtmlReport(Exception wrappedException, ErrorCode code, params object[] parameters)
        {
            var jsonActionException = (wrappedException is JsonActionException) ? (JsonActionException)wrappedException : 
                                        new JsonActionException(wrappedException, code, parameters);
            var errorMessageJsonObject = JsonErrorResult(jsonActionException);
            // The JSON is placed in a single-quoted attribute, and jsonActionException.Message is
            // HTML encoded.
            return @"<p id='error' errorInfo='" + System.Web.Helpers.Json.Encode(errorMessageJsonObject.Data) + "'>" +
                                      HttpUtility.HtmlEncode(jsonActionException.Message) + "</p>";
        }

        protected void CloseClientSession()
        {
            // Sessions that are missing or already invalid are skipped, so calling this twice is
            // harmless.
            if (ClientSession != null && ClientSession.IsValid())
            {
                try
                {
                    ClientSession.Close();
                }
                catch (Exception ex)
                {
                    //Session cannot be closed, this would not affect TrackIt.
                    //TrackIt has no session control, the only thing that matters is clientSession authentication.
                    try{Log.Error(ex, "Error closing ClientSession.");}
                    catch{}
                }
            }
        }

        /// <summary>
        /// NonAction keeps MVC from routing requests to this public method.
        /// </summary>
        [System.Web.Mvc.NonAction]
        public CultureInfo GetSystemCulture()
        {
            return GetWebConfiguration(false).GetSystemCulture(ClientSession);
        }

        [System.Web.Mvc.NonAction]
        public CultureInfo GetUserCulture()
        {
            // This is the culture OnActionExecuting set from the web configuration, so it matches
            // the system culture only when the configuration says so.
            return Thread.CurrentThread.CurrentCulture;
        }

        /// <summary>
        /// Builds a mailto link to the message's recipients and returns true if the body had to be
        /// cut to fit the length limit. The subject is cut to 100 characters plus "...", so 103 at
        /// most. A link that is still too long once the body is empty is returned as it is.
        /// </summary>
        protected bool BuildMailToLink(string bodyTruncatedNote, Message message, out string url)
        {
            const int MAX_MAILTO_URI_LENGTH = 2010;

            //long strings crash old browsers that are IE7 or lower make sure its trimmed if greated than 100
            var truncatedSubject = message.Subject;
            var tBody = message.Body;
            if (!String.IsNullOrEmpty(truncatedSubject) && truncatedSubject.Length > 100)
            {
                truncatedSubject = truncatedSubject.Substring(0, 100) + "...";
            }

            var queryParams = new NameValueCollection();

            if (!string.IsNullOrEmpty(truncatedSubject)) 
                queryParams["subject"] = truncatedSubject;
            // The body is added even when empty, so the link always carries a body parameter.
            queryParams["body"] = tBody;

            var addresses = String.Join(";", message.ToAddresses.Select(a => a.Address).ToArray());
            url = BuildMailToUrl(addresses, queryParams);

            bool truncatedBody = false;
            while(url.Length > MAX_MAILTO_URI_LENGTH && tBody.Length > 0)
            {
                truncatedBody = true;
                // Removes at least 10 chars per pass, or about a ninth of the overflow, rounded
                // up. A body char can encode to several URL chars, so a ninth is a guess that may
                // take more than one pass. Example: a URL of 2100 chars is 90 over, so 10 chars
                // go; at 2300 it is 290 over, so 33 go. A body shorter than the amount removed
                // goes whole, and the cutting stops once the body is empty.
                tBody = tBody.Remove(Math.Max(0, tBody.Length-(int)Math.Max(10, Math.Ceiling((url.Length - MAX_MAILTO_URI_LENGTH)/9f))));
                // The truncation note is appended after every cut, but the loop shortens only the
                // body itself, so the note is never cut away.
                queryParams["body"] = tBody + bodyTruncatedNote;
                url = BuildMailToUrl(message.ToAddressValue, queryParams);
            }
            return truncatedBody;
        }

        [System.Web.Mvc.NonAction]
        public string BuildUrl(string actionPath, NameValueCollection queryParams)
        {
            string rawLink = Request.Url.GetLeftPart(UriPartial.Authority) +
                             Request.ApplicationPath + UriPathDelimiter + actionPath;
            // The pattern matches "//" only after a character other than ":", so the double slash
            // after the scheme is kept.
            rawLink = Regex.Replace(rawLink, "([^:])//", "$1/");
            // Values are escaped as in a mail link, so "&", "=" and "+" in a value stay part of it.
            return rawLink + '?' + ConvertQueryParamsToQueryString(queryParams);
        }

        /// <summary>
        /// The address part is not encoded, and a "?" always follows, even when the query string is
        /// empty.
        /// </summary>
        protected static string BuildMailToUrl(string toAddress, NameValueCollection queryParams)
        {
            return String.Format("mailto:{0}?", toAddress) + ConvertQueryParamsToQueryString(queryParams);
        }

        /// <summary>
        /// Joins key=value pairs with "&amp;", returning an empty string for a null collection. For
        /// a key with several values, the indexer returns them joined by commas.
        /// </summary>
        protected static string ConvertQueryParamsToQueryString(NameValueCollection queryParams)
        {
            if (queryParams != null)
            {
                return string.Join("&", Array.ConvertAll(queryParams.AllKeys,
                                                         key =>
                                                         string.Format("{0}={1}", HttpUtility.UrlPathEncode(key),
                                                                       HttpUtility.UrlPathEncode(
                                                                           queryParams[key].Replace("%", "%25")
                                                                                                  .Replace("+", "%2B")
                                                                                                  .Replace(@"\", "%5C")
                                                                                                  .Replace("^", "%5E")
                                                                                                  .Replace("{", "%7B")
                                                                                                  .Replace("}", "%7D")
                                                                                                  .Replace("#", "%23")
                                                                                                  .Replace("\"", "%22")
                                                                                                  .Replace("?", "%3F")
                                                                                                  .Replace("&", "%26")
                                                                                                  .Replace("=", "%3D"))))
                    );
            }
            return string.Empty;
        }

        [System.Web.Mvc.NonAction]
        public string FormatFieldLabel(int metadataId)
        {
            // The metadata id is looked up in the localizer, and its text fills the placeholder in
            // LabelFormat.
            return string.Format(LabelFormat, Localizer[metadataId]);
        }

        [System.Web.Mvc.NonAction]
        public string FormatDateFieldLabel(int metadataId, bool showAsterisk = true)
        {
            return FormatDateFieldLabel(Localizer[metadataId], showAsterisk);
        }

        private string FormatFieldLabel(string label) 
        {
            return string.Format(LabelFormat, label);
        }

        private string FormatDateFieldLabel(string label, bool showAsterisk = true)
        {
            // The asterisk goes inside the placeholder, so the format's own text stays after it;
            // the asterisk is added when showAsterisk is left at its default of true.
            return string.Format(LabelFormat, label + (showAsterisk ? "*" : ""));
        }

        [System.Web.Mvc.NonAction]
        public string FormatDate(DateTime? date)
        {
            return FormatDate(date, "g"); // use default format. Subclasses can override this if needed.
        }

        [System.Web.Mvc.NonAction]
        public string FormatDate(DateTime? date, String formatSpecifier)
        {
            // A null date yields an empty string rather than throwing.
            if (!date.HasValue) 
                return string.Empty;
            // ToString uses the current thread culture, which OnActionExecuting set for this
            // request.
            return date.Value.ToString(formatSpecifier);
        }

        protected Hashtable GetJsonUpdatedFields(IModifiedValuesProvider modifiedValuesProvider, string[] excludedFieldNames)
        {
            var modifiedValues = modifiedValuesProvider.GetModifiedValues();
            return GetJsonUpdatedFields(modifiedValues, excludedFieldNames);
        }

        /// <summary>
        /// Copies every entry whose key is not in excludedFieldNames and replaces any
        /// IHasStringValue with its StringValue, so the table can be serialized as plain strings.
        /// Keys are read as strings, and excluded names must match exactly, including case.
        /// </summary>
        protected Hashtable GetJsonUpdatedFields(Hashtable modifiedValues, string[] excludedFieldNames)
        {
            var updatedModifiedFields = new Hashtable();
            foreach(string key in modifiedValues.Keys)
            {
                if (!excludedFieldNames.Contains(key)) 
                {
                    var modifiedValue = modifiedValues[key];
                    object convertedValue;
                    if(modifiedValue is IHasStringValue)
                    {
                        convertedValue = ((IHasStringValue)modifiedValue).StringValue;
                    }else
                    {
                        convertedValue = modifiedValue;
                    }
                    
                    updatedModifiedFields.Add(key, convertedValue);
                }
            }
            return updatedModifiedFields;
        }

        protected static string FormatMultiLineString(string multiLineString)
        {
            // newlines are hard breaks (<br/>) w/ no spacing between lines compared to <p/>
            var formatted = multiLineString;
            // A null or empty string is returned unchanged.
            if (!string.IsNullOrEmpty(multiLineString))
            {
                // The text is encoded first so the added <br/> and &nbsp; stay literal markup.
                // CRLF is replaced before a lone "\n", so each break becomes one <br/>. Each pair
                // of spaces becomes " &nbsp;" so the browser does not collapse runs; for example,
                // four spaces become " &nbsp; &nbsp;".
                formatted = HttpUtility.HtmlEncode(multiLineString)
                                                .Replace(Environment.NewLine, HtmlLineBreak)
                                                .Replace(NewLineChar, HtmlLineBreak)
                                                .Replace("  ", " &nbsp;"); // maintains multiple spaces
            }
            return formatted;
        }

        /// <summary>
        /// Reads from the stream's current position to its end and returns the bytes; the stream is
        /// neither rewound nor closed. An empty or already-drained stream yields an empty array.
        /// </summary>
        protected static byte[] ReadFromStream(Stream stream)
        {
            // reads all data from stream and returns it in a byte array
            // note: to improve performance and memory optimization it's best to read from streams in segment sizes at a time to reduce byte[] length.
            byte[] buffer = new byte[32768]; // creating a optimal size array
            int read;
            byte[] rawBytes;
            using (MemoryStream ms = new MemoryStream())
            {
                // looping up the stream in segment of the optimal data size
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                } 
                // ToArray copies only the bytes written, so the array is exactly as long as the
                // data read.
                rawBytes = ms.ToArray(); 
            }
            return rawBytes;
        }

        /// <summary>
        /// Called from the constructor; derived controllers override it to supply their own session
        /// helper.
        /// </summary>
        protected virtual SessionHelperBase CreateSessionHelper()
        {
            return new SessionHelperBase(this);
        }

        /// <summary>
        /// A new WebConfiguration is made on every call. With force set, the client cache checksum
        /// for the web application's configuration locator is reset before it is built;
        /// OnActionExecuting and GetSystemCulture both pass false.
        /// </summary>
        protected WebConfiguration GetWebConfiguration(bool force)
        {
            if (force)
            {
                using (var configuration = ConfigurationFactory.GetInstance())
                {
                    configuration.ResetClientCacheChecksum(ConfigurationLocatorFactory.GetRampConfigurationLocator("TrackIt.Application.Web"));
                }
            }

            return new WebConfiguration();
        }
        
        protected string GetCopyrightMessageInternal()
        {
            return Resources.Resources.Copyright;
        }
        #endregion
    }
}

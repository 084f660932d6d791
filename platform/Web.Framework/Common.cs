using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using TrackIt.Core.Configuration;
using TrackIt.Core.Localization;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Application.Web.Framework.Common
{
    /// <summary>
    /// An action's failure: the error code's message, formatted with the arguments, is its message.
    /// </summary>
    [Serializable]
    public class JsonActionException : BaseException
    {
        public JsonActionException(Exception innerException, ErrorCode errorCode, params object[] arguments)
            : base(innerException, errorCode, arguments)
        {
        }

        public JsonActionException(ErrorCode errorCode, params object[] arguments)
            : base(null, errorCode, arguments)
        {
        }
    }

    /// <summary>
    /// What is reported of an error: an id to quote, a summary and a full report.
    /// </summary>
    public class ErrorInfo
    {
        public const string DefaultSupportURL = "http://localhost/Support";
        public const string SupportURLString = "SupportURL";

        public ErrorInfo(string applicationName, string userName, string serialNumber, string supportUrl,
            string clientVersion, BaseException baseException)
        {
            ErrorId = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            BaseException = baseException;
            Summary = baseException.Message;
            InnerMostExceptionMessage = baseException.InnerMostException.Message;
            var report = new StringBuilder();
            report.AppendLine("Error ID: " + ErrorId);
            report.AppendLine("Date: " + DateTime.Now.ToString("u"));
            report.AppendLine("Application: " + applicationName);
            report.AppendLine("Version: " + clientVersion);
            report.AppendLine("Serial number: " + serialNumber);
            report.AppendLine("User: " + userName);
            report.AppendLine("Support: " + supportUrl);
            report.AppendLine("Error code: " + baseException.ErrorCode);
            report.AppendLine("Summary: " + Summary);
            report.AppendLine("Cause: " + InnerMostExceptionMessage);
            report.Append(ErrorUtility.GetExceptionInnerStackTracesForTechSupport(baseException));
            Report = report.ToString();
        }

        public string ErrorId { get; private set; }
        public string Summary { get; private set; }
        public string InnerMostExceptionMessage { get; private set; }
        public string Report { get; private set; }
        public BaseException BaseException { get; private set; }

        /// <summary>
        /// The error's fields as a URL-encoded query; a null stack trace is left out.
        /// </summary>
        public static string BuildSupportURLQueryString(string errorId, string serialNumber, string version,
            string exceptionType, string message, string stackTrace)
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("ErrorId", errorId),
                new KeyValuePair<string, string>("SerialNumber", serialNumber),
                new KeyValuePair<string, string>("Version", version),
                new KeyValuePair<string, string>("ExceptionType", exceptionType),
                new KeyValuePair<string, string>("Message", message)
            };
            if (stackTrace != null)
            {
                fields.Add(new KeyValuePair<string, string>("StackTrace", stackTrace));
            }
            return String.Join("&", fields.Select(f => f.Key + "=" + HttpUtility.UrlEncode(f.Value ?? String.Empty)));
        }
    }

    public static class ErrorUtility
    {
        /// <summary>
        /// Type, message and stack trace of each exception in the chain, outermost first.
        /// </summary>
        public static string GetExceptionInnerStackTracesForTechSupport(Exception exception)
        {
            var text = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                text.AppendLine(current.GetType() + ": " + current.Message);
                text.AppendLine(current.StackTrace);
            }
            return text.ToString();
        }
    }

    public static class UrlHelperExtensions
    {
        public static string GetContentFolderVirtualPath()
        {
            return "~/Content/";
        }
    }

    /// <summary>
    /// Writes the labels that the client scripts use as JavaScript.
    /// </summary>
    public static class MetadataManager
    {
        /// <summary>
        /// Writes SCRIPTBASE-CULTURE.js into the folder: the labels of the ids that the id list
        /// file of that folder names (one a line) in the culture, as UIMetadata.labels. The
        /// version is the localization's client cache checksum.
        /// </summary>
        public static string GenerateJavaScript(string cultureName, string path, string scriptBaseFileName, string idListFileName)
        {
            var localizer = new Localizer(cultureName);
            var labels = File.ReadAllLines(Path.Combine(path, idListFileName))
                             .Select(l => l.Trim()).Where(l => l.Length > 0)
                             .ToDictionary(l => l, l => localizer[int.Parse(l)]);
            string version;
            using (var reader = ConfigurationFactory.GetInstance())
            {
                version = reader.GetClientCacheChecksum(ConfigurationLocatorFactory.GetRampConfigurationLocator("TrackIt.Core.Localization"));
            }
            File.WriteAllText(Path.Combine(path, scriptBaseFileName + "-" + cultureName + ".js"),
                String.Format("var UIMetadata = {{ version: '{0}', culture: '{1}', labels: {2} }};\n", version, cultureName,
                    new JavaScriptSerializer().Serialize(labels)));
            return version;
        }
    }

    /// <summary>
    /// Forms authentication as the account controllers use it.
    /// </summary>
    public interface IFormsAuthentication
    {
    }

    public class FormsAuthenticationService : IFormsAuthentication
    {
    }
}

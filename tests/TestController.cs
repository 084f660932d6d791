/*
 * Exposes the base controller's protected helpers as public members so tests can call them; most
 * forward with fixed arguments. The controller must first get a context from TestHost.Attach or
 * Run, because the helpers read the request, the session and the database. Culture answers the
 * current thread's culture name as a JSON success result.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web.Mvc;
using TrackIt.Application.Web.Base.Controllers;
using TrackIt.Core.BOM.Notification;

namespace TrackIt.Tests
{
    /// <summary>
    /// A derived controller, as the application's own controllers are, that calls the base
    /// controller's helpers.
    /// </summary>
    public class TestController : TrackItController
    {
        public JsonResult Culture()
        {
            return JsonSuccessResult(Thread.CurrentThread.CurrentCulture.Name);
        }

        public string PostError(string errorId)
        {
            // The fixed message and stack trace are the values that the support test looks for,
            // url-encoded, in the posted form.
            return PostErrorInformationToSupportWebsite(errorId, "System.Exception", "Disk full", "at Main()");
        }

        public string HelpUrl(bool isMobile)
        {
            return GetOnlineHelpUrl(isMobile);
        }

        public string ErrorHtml(string fileName)
        {
            // The exception and the error code are fixed, so only the file name varies between
            // calls.
            return BuildErrorHtmlReport(new IOException("Not found."), AttachmentWebErrorCode.Open, fileName);
        }

        public bool MailTo(string note, Message message, out string url)
        {
            return BuildMailToLink(note, message, out url);
        }

        public static string QueryString(NameValueCollection values)
        {
            return ConvertQueryParamsToQueryString(values);
        }

        public static string MultiLine(string text)
        {
            return FormatMultiLineString(text);
        }

        public string Copyright()
        {
            return GetCopyrightMessageInternal();
        }

        public object License()
        {
            return GetLicenseInfo();
        }

        public void Close()
        {
            CloseClientSession();
        }
    }
}

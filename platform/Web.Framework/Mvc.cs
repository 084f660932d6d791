/*
 * Provides the base controller and its service, conversion of request parameters, route
 * registration, and two action filters. The client session and credentials are read from the HTTP
 * session on each access and are null when there is no context or session.
 * RequiresDBSessionAttribute opens a DBSession from those credentials before the action runs and
 * closes it after the result has run, and the controller exposes it as DatabaseSession.
 * CompressAttribute wraps the response filter so that the output is encoded with gzip or deflate.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using TrackIt.Core.ClientSession;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Localization;

namespace TrackIt.Application.Web.Framework.Mvc
{
    /// <summary>
    /// Base of the web controllers: the signed-in client's session and credentials (kept in the
    /// HTTP session), the database session of the action, labels, and JSON answers.
    /// </summary>
    public class TrackItBaseController : Controller
    {
        public const string ClientSessionKey = "TrackIt.ClientSession";
        public const string ClientCredentialsKey = "TrackIt.ClientCredentials";

        /// <summary>
        /// Created on the first use of Service, through the overridable CreateService, and then
        /// reused.
        /// </summary>
        private TrackItControllerService _service;

        public IClientSession ClientSession
        {
            get { return GetSessionValue(ClientSessionKey) as IClientSession; }
        }

        public Credentials ClientCredentials
        {
            get { return GetSessionValue(ClientCredentialsKey) as Credentials; }
        }

        /// <summary>
        /// Set for actions marked RequiresDBSession.
        /// </summary>
        public DBSession DatabaseSession { get; internal set; }

        public Localizer Localizer
        {
            get { return Localization.GetDefaultLocalizer(); }
        }

        protected TrackItControllerService Service
        {
            get { return _service ?? (_service = CreateService()); }
        }

        /// <summary>
        /// Derived controllers override this to return their own service. Service calls it once and
        /// keeps the result.
        /// </summary>
        protected virtual TrackItControllerService CreateService()
        {
            return new TrackItControllerService(this);
        }

        protected JsonResult JsonSuccessResult(object data)
        {
            // AllowGet lets GET requests receive JSON. The client gets an object with success set
            // to true and the data.
            return Json(new { success = true, data }, JsonRequestBehavior.AllowGet);
        }

        protected JsonResult JsonSuccessResult()
        {
            return Json(new { success = true }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The request parameter converted to T; the default when it is missing or empty.
        /// </summary>
        public static T GetRequestParam<T>(HttpRequestBase request, string name, T defaultValue)
        {
            // A static form of the extension below.
            return request.GetRequestParam(name, defaultValue);
        }

        private object GetSessionValue(string key)
        {
            // Outside a request, or when sessions are disabled, ClientSession and
            // ClientCredentials read as null instead of throwing.
            return HttpContext == null || HttpContext.Session == null ? null : HttpContext.Session[key];
        }
    }

    public static class HttpRequestExtensions
    {
        public static T GetRequestParam<T>(this HttpRequestBase request, string name, T defaultValue)
        {
            // The request indexer looks the name up in the query string, the form, the cookies and
            // the server variables.
            var value = request[name];
            if (String.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            // When object is asked for, the raw string is returned without any conversion.
            if (typeof(T) == typeof(object))
            {
                return (T)(object)value;
            }
            // Converts with the invariant culture, so "1.5" parses as 1.5 for a double whatever
            // the server's culture is. Text that the converter rejects throws.
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, value);
        }
    }

    /// <summary>
    /// Base of a controller's services.
    /// </summary>
    public class TrackItControllerService
    {
        public TrackItControllerService(TrackItBaseController controller)
        {
            Controller = controller;
        }

        public TrackItBaseController Controller { get; private set; }

        public Credentials ClientCredentials
        {
            get { return Controller.ClientCredentials; }
        }

        public IClientSession ClientSession
        {
            get { return Controller.ClientSession; }
        }
    }

    /// <summary>
    /// The web application: it registers the route {controller}/{action}/{id}.
    /// </summary>
    public class TrackItMvcApplication : HttpApplication
    {
        public virtual string ApplicationName
        {
            get { return "TrackIt.Application.Web"; }
        }

        protected virtual void Application_Start()
        {
            // A derived application that overrides this gets no routes unless it calls the base or
            // RegisterRoutes.
            RegisterRoutes(RouteTable.Routes);
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            // Keeps requests for .axd handlers out of MVC routing.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // For example, /Ticket/Edit/5 goes to TicketController.Edit with id 5, and an empty
            // path goes to Home/Index with no id.
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}

namespace TrackIt.Application.Web.Framework.Mvc.Attribute
{
    using System.IO.Compression;

    /// <summary>
    /// Gives the action a database session for the signed-in client's credentials, closed when
    /// the result has run.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public sealed class RequiresDBSessionAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // The cast throws when this filter is put on a controller that does not derive from
            // TrackItBaseController.
            var controller = (TrackItBaseController)filterContext.Controller;
            // This check runs before any session is opened, so an action with no signed-in client
            // fails instead of running without credentials.
            if (controller.ClientCredentials == null)
            {
                throw new InvalidOperationException("No client session is open: sign in first.");
            }
            controller.DatabaseSession = new DBSession(controller.ClientCredentials);
        }

        public override void OnResultExecuted(ResultExecutedContext filterContext)
        {
            var controller = (TrackItBaseController)filterContext.Controller;
            if (controller.DatabaseSession != null)
            {
                // The session is closed after the result rather than after the action, so it stays
                // open while a view or a deferred result still reads data.
                controller.DatabaseSession.Close();
            }
        }
    }

    /// <summary>
    /// Compresses the response with gzip or deflate when the request accepts one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public sealed class CompressAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var request = filterContext.HttpContext.Request;
            var response = filterContext.HttpContext.Response;
            // The header is lowercased, so the match ignores case. When both encodings are listed,
            // gzip is chosen.
            var accepted = (request.Headers["Accept-Encoding"] ?? String.Empty).ToLowerInvariant();
            if (accepted.Contains("gzip"))
            {
                // Wrapping the current filter chains the compression after any filter that is
                // already set.
                response.Filter = new GZipStream(response.Filter, CompressionMode.Compress);
                response.AppendHeader("Content-Encoding", "gzip");
            }
            else if (accepted.Contains("deflate"))
            {
                response.Filter = new DeflateStream(response.Filter, CompressionMode.Compress);
                response.AppendHeader("Content-Encoding", "deflate");
            }
        }
    }
}

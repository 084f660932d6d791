/*
 * Test scaffolding. Each TestHost puts back the configuration files, deletes the database file and
 * file storage, loads the schema, seeds technician 1 and creates a session that it signs in unless
 * told not to. Attach gives a controller a context without running anything, and Run executes an
 * action through the MVC pipeline. The Fake* types supply the HttpContextBase members the pipeline
 * touches, all writing into one in-memory response. Test parallelization is switched off because
 * all hosts share the database file, the configuration files, the fixed listener port and the
 * static Configurations map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Mono.Data.Sqlite;
using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Stubs.SignIn;
using TrackIt.Utility.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackIt.Tests
{
    /// <summary>
    /// Runs controller actions as the MVC host does (action invoker, filters, result), on a fresh
    /// database, with an HTTP session that the sign-in stand-in signed in.
    /// </summary>
    public class TestHost
    {
        public TestHost(bool signIn = true)
        {
            // Each file that Configure replaced gets its saved original back. The map is never
            // cleared, so every later host rewrites every key ever configured.
            foreach (var configuration in Configurations)
            {
                File.WriteAllText(ConfigurationPath(configuration.Key), configuration.Value);
            }
            var database = SettingsUtility.GetPath("TrackIt.Database");
            Directory.CreateDirectory(Path.GetDirectoryName(database));
            // Deleting the file makes the schema script below run against an empty database.
            File.Delete(database);
            var storage = SettingsUtility.GetPath("TrackIt.FileStorageRoot");
            if (Directory.Exists(storage))
            {
                // Stored files are removed recursively, so a test never sees another test's
                // attachments or reports.
                Directory.Delete(storage, true);
            }
            Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data/schema.sql")));
            // Technician 1 is the one that tests change with UPDATE Technician.
            Sql("INSERT INTO Technician (Id, Name, FullName) VALUES (1, 'admin', 'Ada Admin')");
            Session = new FakeSession();
            if (signIn)
            {
                // With signIn false the session stays unsigned.
                SignInModule.SignIn(Session);
            }
        }

        public FakeSession Session { get; private set; }

        private static readonly Dictionary<string, string> Configurations = new Dictionary<string, string>();

        /// <summary>
        /// Replaces a component's configuration file until the next TestHost restores it.
        /// </summary>
        public static void Configure(string key, string xml)
        {
            var path = ConfigurationPath(key);
            // The original is saved only the first time, so a second Configure of the same key
            // cannot overwrite it with test XML.
            if (!Configurations.ContainsKey(key))
            {
                Configurations[key] = File.ReadAllText(path);
            }
            File.WriteAllText(path, xml);
        }

        private static string ConfigurationPath(string key)
        {
            return Path.Combine(SettingsUtility.GetPath("TrackIt.ConfigurationDirectory"), key + ".xml");
        }

        /// <summary>
        /// Gives the controller a request context without running an action.
        /// </summary>
        public T Attach<T>(T controller) where T : Controller
        {
            // The context shares the host's Session with Run, so session state carries over, but
            // each context gets a new response and Items.
            controller.ControllerContext = new ControllerContext(new FakeContext(new FakeRequest("/", true, null), Session), new RouteData(), controller);
            return controller;
        }

        public static void Sql(string sql, params object[] args)
        {
            // Each call opens its own connection; the args are bound to the command, and
            // SearchTests refers to the first one as @p0.
            using (var connection = TrackIt.Core.DataAccess.DataAccess.OpenConnection())
            using (var command = TrackIt.Core.DataAccess.DataAccess.CreateCommand(connection, sql, args))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Executes the action with the parameters (an Ajax POST unless ajax is false) and returns
        /// the response; the controller keeps the ActionResult's view data.
        /// </summary>
        public FakeResponse Run(Controller controller, string action, object parameters = null, bool ajax = true, HttpFileCollectionBase files = null)
        {
            // Replace removes every "Controller" in the type name, so TestGridController yields
            // /TestGrid/GetData.
            var request = new FakeRequest("/" + controller.GetType().Name.Replace("Controller", "") + "/" + action, ajax, files);
            if (parameters != null)
            {
                foreach (var property in parameters.GetType().GetProperties())
                {
                    // Values are formatted with the invariant culture and null becomes an empty
                    // string; booleans arrive as True or False.
                    request.Form[property.Name] = Convert.ToString(property.GetValue(parameters, null), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            var context = new FakeContext(request, Session);
            var routeData = new RouteData();
            routeData.Values["controller"] = controller.GetType().Name.Replace("Controller", "");
            routeData.Values["action"] = action;
            // Request validation is turned off so that form values holding markup are not rejected
            // before the action runs.
            controller.ValidateRequest = false;
            ((IController)controller).Execute(new RequestContext(context, routeData));
            // FakeContext always creates a FakeResponse, so the cast holds.
            return (FakeResponse)context.Response;
        }
    }

    public class FakeSession : HttpSessionStateBase
    {
        /// <summary>
        /// A missing key reads as null.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public override object this[string name]
        {
            get { object value; return _values.TryGetValue(name, out value) ? value : null; }
            set { _values[name] = value; }
        }

        public override void Remove(string name)
        {
            _values.Remove(name);
        }

        public override string SessionID
        {
            // Every session reports the same id.
            get { return "test-session"; }
        }
    }

    public class FakeRequest : HttpRequestBase
    {
        private readonly string _path;
        private readonly NameValueCollection _headers = new NameValueCollection();
        private readonly NameValueCollection _form = new NameValueCollection();
        private readonly HttpFileCollectionBase _files;

        public FakeRequest(string path, bool ajax, HttpFileCollectionBase files)
        {
            _path = path;
            // A null argument becomes an empty collection, so Files is never null.
            _files = files ?? new FakeFiles();
            if (ajax)
            {
                // This header is what MVC's IsAjaxRequest checks, and it steers the Ajax-only
                // behaviour.
                _headers["X-Requested-With"] = "XMLHttpRequest";
            }
        }

        /// <summary>
        /// The indexer and Params both read only the form; query string, server variables and
        /// cookies are new empty collections on every read.
        /// </summary>
        public override string this[string key] { get { return _form[key]; } }
        public override NameValueCollection Form { get { return _form; } }
        public override NameValueCollection QueryString { get { return new NameValueCollection(); } }
        public override NameValueCollection Params { get { return _form; } }
        public override NameValueCollection Headers { get { return _headers; } }
        public override NameValueCollection ServerVariables { get { return new NameValueCollection(); } }
        public override HttpCookieCollection Cookies { get { return new HttpCookieCollection(); } }
        public override HttpFileCollectionBase Files { get { return _files; } }
        public override string HttpMethod { get { return "POST"; } }
        public override string Path { get { return _path; } }
        public override string AppRelativeCurrentExecutionFilePath { get { return "~" + _path; } }
        public override string PathInfo { get { return String.Empty; } }
        public override string ApplicationPath { get { return "/"; } }
        public override bool IsLocal { get { return true; } }
        public override Uri Url { get { return new Uri("http://127.0.0.1:8080" + _path); } }
        public override string ContentType { get { return "application/x-www-form-urlencoded"; } set { } }
        public override UnvalidatedRequestValuesBase Unvalidated { get { return new FakeUnvalidated(this); } }
    }

    public class FakeUnvalidated : UnvalidatedRequestValuesBase
    {
        private readonly FakeRequest _request;

        public FakeUnvalidated(FakeRequest request)
        {
            _request = request;
        }

        public override NameValueCollection Form { get { return _request.Form; } }
        public override NameValueCollection QueryString { get { return _request.QueryString; } }
        public override HttpFileCollectionBase Files { get { return _request.Files; } }
        public override string this[string field] { get { return _request[field]; } }
    }

    public class FakeFiles : HttpFileCollectionBase
    {
        private readonly List<KeyValuePair<string, HttpPostedFileBase>> _files = new List<KeyValuePair<string, HttpPostedFileBase>>();

        public void Add(string name, string fileName, byte[] content)
        {
            _files.Add(new KeyValuePair<string, HttpPostedFileBase>(name, new FakeFile(fileName, content)));
        }

        public override int Count { get { return _files.Count; } }
        /// <summary>
        /// For a missing name Find returns a default pair, so the result is null.
        /// </summary>
        public override HttpPostedFileBase this[string name] { get { return _files.Find(f => f.Key == name).Value; } }
        public override HttpPostedFileBase this[int index] { get { return _files[index].Value; } }
        public override string[] AllKeys { get { return _files.ConvertAll(f => f.Key).ToArray(); } }
        /// <summary>
        /// Enumeration yields the field names, as HttpFileCollection does, not the files.
        /// </summary>
        public override IEnumerator GetEnumerator() { return AllKeys.GetEnumerator(); }
    }

    public class FakeFile : HttpPostedFileBase
    {
        private readonly string _fileName;
        private readonly byte[] _content;

        public FakeFile(string fileName, byte[] content)
        {
            _fileName = fileName;
            _content = content;
        }

        public override string FileName { get { return _fileName; } }
        public override int ContentLength { get { return _content.Length; } }
        /// <summary>
        /// Each read gets a new stream positioned at the start of the content.
        /// </summary>
        public override Stream InputStream { get { return new MemoryStream(_content); } }
    }

    public class FakeResponse : HttpResponseBase
    {
        private readonly MemoryStream _body = new MemoryStream();
        private readonly NameValueCollection _headers = new NameValueCollection();
        private TextWriter _output;

        public FakeResponse()
        {
            // AutoFlush puts text written through Output into _body straight away, so Text and
            // Bytes see it without a flush; BinaryWrite writes to the same stream.
            _output = new StreamWriter(_body) { AutoFlush = true };
        }

        /// <summary>
        /// Text decodes the body as UTF-8, while Bytes gives the raw body, as used for PDFs.
        /// </summary>
        public string Text { get { return Encoding.UTF8.GetString(_body.ToArray()); } }
        public byte[] Bytes { get { return _body.ToArray(); } }
        /// <summary>
        /// Text written through a replacement writer is captured only if that writer also writes
        /// into _body.
        /// </summary>
        public override TextWriter Output { get { return _output; } set { _output = value; } }
        public override Stream OutputStream { get { return _body; } }
        public override Stream Filter { get; set; }
        public override string ContentType { get; set; }
        public override Encoding ContentEncoding { get; set; }
        public override int StatusCode { get; set; }
        public override NameValueCollection Headers { get { return _headers; } }
        /// <summary>
        /// A new empty policy is returned each time, and any member the base class leaves
        /// unimplemented throws if called.
        /// </summary>
        public override HttpCachePolicyBase Cache { get { return new FakeCachePolicy(); } }
        public override void Write(string s) { _output.Write(s); }
        public override void BinaryWrite(byte[] buffer) { _body.Write(buffer, 0, buffer.Length); }
        public override void AppendHeader(string name, string value) { _headers[name] = value; }
        public override void AddHeader(string name, string value) { _headers[name] = value; }
        public override string ApplyAppPathModifier(string virtualPath) { return virtualPath; }
    }

    public class FakeCachePolicy : HttpCachePolicyBase
    {
    }

    public class FakeContext : HttpContextBase
    {
        private readonly HttpRequestBase _request;
        private readonly HttpResponseBase _response = new FakeResponse();
        private readonly HttpSessionStateBase _session;
        private readonly IDictionary _items = new Hashtable();
        /// <summary>
        /// Each context gets its own application instance.
        /// </summary>
        private readonly HttpApplication _application = new TrackItMvcApplication();

        public FakeContext(HttpRequestBase request, HttpSessionStateBase session)
        {
            _request = request;
            _session = session;
        }

        public override HttpRequestBase Request { get { return _request; } }
        public override HttpResponseBase Response { get { return _response; } }
        public override HttpSessionStateBase Session { get { return _session; } }
        public override IDictionary Items { get { return _items; } }
        /// <summary>
        /// The setter ignores its value, so the instance created above is always returned.
        /// </summary>
        public override HttpApplication ApplicationInstance { get { return _application; } set { } }
        public override HttpServerUtilityBase Server { get { return new FakeServer(); } }
        public override System.Security.Principal.IPrincipal User { get; set; }
        /// <summary>
        /// HttpRuntime.Cache is process-wide, so anything cached in it outlives the context and the
        /// host.
        /// </summary>
        public override System.Web.Caching.Cache Cache { get { return HttpRuntime.Cache; } }
    }

    public class FakeServer : HttpServerUtilityBase
    {
        public override string MapPath(string path)
        {
            // Leading ~ and / are trimmed, so ~/Data/schema.sql maps to Data/schema.sql under the
            // base directory.
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('~', '/'));
        }
    }
}

/*
 * Tests the base controller's helpers through TestController, each test on a fresh TestHost. The
 * support-post test starts a one-request HttpListener on a background thread that records the
 * posted form body and answers with a chosen status. It joins that thread before checking the
 * body, so the listener has stopped before the next one binds the same prefix. The other tests set
 * the technician's language by SQL, build mailto links, escape query strings, format labels and
 * dates, read the licence and close the client session.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using TrackIt.Core.BOM.Notification;
using Xunit;

namespace TrackIt.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Answers one request to the support URL of the shipped configuration (127.0.0.1:8099).
        /// </summary>
        private static Thread Listen(int status, string body, Action<string> received)
        {
            // The listener is started here, before the thread, so the prefix is already bound when
            // Listen returns and a request sent right away is not refused.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8099/");
            listener.Start();
            var thread = new Thread(() =>
            {
                // GetContext blocks until a request arrives, and the thread serves exactly one
                // before stopping the listener, so each Listen must be matched by one request or
                // Join hangs.
                var context = listener.GetContext();
                // The whole request body, the url-encoded form, is read before any response is
                // written, and it is handed to the callback on the listener thread.
                received(new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                listener.Stop();
            });
            thread.Start();
            return thread;
        }

        [Fact]
        public void TheSupportPostAnswersTheSitesUrlOrFallsBackToTheQueryString()
        {
            var host = new TestHost();
            string posted = null;
            // With status 200 the helper returns the response body itself as the case URL.
            var thread = Listen(200, "http://127.0.0.1:8099/Support/Case/42", b => posted = b);
            Assert.Equal("http://127.0.0.1:8099/Support/Case/42", host.Attach(new TestController()).PostError("E1"));
            // Join before reading posted: the callback assigns it on the listener thread, and the
            // join both waits for the assignment and makes it visible here.
            thread.Join();
            Assert.Contains("ErrorId=E1", posted);
            Assert.Contains("Message=Disk+full", posted);
            Assert.Contains("StackTrace=at+Main()", posted);

            // With status 500 the helper builds its own URL under /Support from the error fields
            // instead, and the asserts show that the stack trace is left out of it.
            thread = Listen(500, "broken", b => { });
            var fallback = host.Attach(new TestController()).PostError("E2");
            thread.Join();
            Assert.StartsWith("http://127.0.0.1:8099/Support?ErrorId=E2&", fallback);
            Assert.DoesNotContain("StackTrace", fallback);
        }

        [Fact]
        public void TheHelpUrlFollowsTheTechniciansLanguageAndFallsBackFromACustomOne()
        {
            var host = new TestHost();
            // Language 2 gives the fr help path, while 101 gives LanguageID=1 and the en path;
            // with isMobile true the path also gains MOBILEWEB/Advanced.
            TestHost.Sql("UPDATE Technician SET LanguageId = 2");
            Assert.EndsWith("&LanguageID=2&UserType=Web&helpPath=WebHelp/fr/Default.htm", host.Attach(new TestController()).HelpUrl(false));
            Assert.StartsWith("http://127.0.0.1:8080/Help/?Build=", host.Attach(new TestController()).HelpUrl(false));
            TestHost.Sql("UPDATE Technician SET LanguageId = 101");
            Assert.EndsWith("&LanguageID=1&UserType=Web&helpPath=WebHelp/en/MOBILEWEB/Advanced/Default.htm", host.Attach(new TestController()).HelpUrl(true));
        }

        [Fact]
        public void AMailToLinkCutsTheSubjectAndShortensTheBodyUntilItFits()
        {
            var host = new TestHost();
            // The 150-character subject is cut to 100 characters plus "...", and MailTo returns
            // false because the body did not have to be shortened.
            var message = new Message { Subject = new string('s', 150), Body = "short body" };
            message.ToAddresses.Add(new MessageAddress("a@example.com"));
            string url;
            Assert.False(host.Attach(new TestController()).MailTo("[cut]", message, out url));
            Assert.Equal("mailto:a@example.com?subject=" + new string('s', 100) + "...&body=short%20body", url);

            // 1000 repeats of "word " is 5000 characters, which is too long, so the body is
            // shortened and the note appended until the URL fits in 2010 characters; MailTo then
            // returns true.
            message.Body = string.Concat(Enumerable.Repeat("word ", 1000));
            Assert.True(host.Attach(new TestController()).MailTo("[cut]", message, out url));
            Assert.True(url.Length <= 2010);
            Assert.EndsWith("[cut]", url);

            message.Body = "short body";
            // With 151 recipients the body is replaced by the note alone, and MailTo still returns
            // true.
            for (int i = 0; i < 150; i++)
            {
                message.ToAddresses.Add(new MessageAddress("user" + i + "@example.com"));
            }
            Assert.True(host.Attach(new TestController()).MailTo("[cut]", message, out url));
            Assert.EndsWith("&body=[cut]", url);
        }

        [Fact]
        public void QueryValuesAreEscapedAndMultiLineTextBreaks()
        {
            // &, =, % and space become %26, %3D, %25 and %20, so the value cannot split into
            // further query parameters.
            Assert.Equal("q=a%26b%3Dc%25%20d", TestController.QueryString(new NameValueCollection { { "q", "a&b=c% d" } }));
            // The newline becomes <br/>, the four spaces come out as alternating spaces and
            // &nbsp;, and < > are HTML-encoded.
            Assert.Equal("a<br/>b &nbsp; &nbsp;&lt;c&gt;", TestController.MultiLine("a\nb    <c>"));
        }

        [Fact]
        public void LabelsAndDatesFormatInTheRequestCulture()
        {
            var host = new TestHost();
            var controller = host.Attach(new TestController());
            // The expected strings show a colon appended to the label, with an asterisk before it
            // for the date field.
            Assert.Equal("Asset Name:", controller.FormatFieldLabel(-1229820601));
            Assert.Equal("Audit Date*:", controller.FormatDateFieldLabel(14));
            Assert.Equal(string.Empty, controller.FormatDate(null));
            Assert.False(string.IsNullOrEmpty(controller.Copyright()));
        }

        [Fact]
        public void WithoutALicenceTheLicenceInfoFails()
        {
            var host = new TestHost();
            // The fresh database holds no licence, so GetLicenseInfo throws.
            Assert.Throws<InvalidOperationException>(() => host.Attach(new TestController()).License());
        }

        [Fact]
        public void ClosingTheClientSessionInvalidatesIt()
        {
            var host = new TestHost();
            var controller = host.Attach(new TestController());
            // Close acts on the host's shared FakeSession, and ClientSession reports invalid
            // afterwards.
            controller.Close();
            Assert.False(controller.ClientSession.IsValid());
        }
    }
}

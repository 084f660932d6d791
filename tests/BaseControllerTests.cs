/*
 * Tests through TestHost how the base controller answers lookup actions. A lookup comes back as
 * success JSON, and an action that throws answers error JSON with a summary, an error id and a
 * report.
 */
using System;
using TrackIt.Application.Web.Base.Controllers;
using Xunit;

namespace TrackIt.Tests
{
    public class BaseControllerTests
    {
        [Fact]
        public void ServesALookupAsJsonForTheSignedInTechnician()
        {
            var host = new TestHost();
            TestHost.Sql("INSERT INTO Priority (Name) VALUES ('High'), ('Low')");
            var response = host.Run(new LookupController(), "GetPriorityList");
            // Two priority rows give three items, because a blank item comes first, while
            // TotalCount still reads 2.
            Assert.Equal("{\"success\":true,\"data\":{\"Items\":[{\"Value\":\"\",\"Text\":\"\"},{\"Value\":\"High\",\"Text\":\"High\"},{\"Value\":\"Low\",\"Text\":\"Low\"}],\"TotalCount\":2}}", response.Text);
        }

        [Fact]
        public void AnAjaxActionThatThrowsAnswersTheErrorJson()
        {
            var host = new TestHost();
            var response = host.Run(new LookupController(), "GetUserLookupList", new { lookupNumber = 9 });
            Assert.Contains("\"success\":false", response.Text);
            Assert.Contains("\"summary\":\"Failed to retrieve data for User Lookup 9 lookup.\"", response.Text);
            Assert.Contains("\"errorId\":", response.Text);
            Assert.Contains("\"report\":", response.Text);
            // ErrorHtml HTML-encodes the file name, so R&D appears as R&amp;D.
            Assert.EndsWith(">Could not open attachment R&amp;D.txt.</p>", host.Attach(new TestController()).ErrorHtml("R&D.txt"));
        }
    }
}

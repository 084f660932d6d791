/*
 * Tests WebConfiguration by writing a TrackIt.Application.Web section through TestHost.Configure
 * and reading it back. The section holds grid view options and two culture settings. When the
 * section defaults are missing or unreadable, grid options fall back to Normal paging, a page size
 * of 50 and no count. A grid's own parameter overrides the paging mode and adds custom fields. The
 * culture settings choose among fixed culture names, the session's cultures and the installed UI
 * culture.
 */
using System;
using System.Globalization;
using TrackIt.Application.Web.Base.Configuration;
using TrackIt.Application.Web.Base.Models;
using TrackIt.Core.ClientSession;
using Xunit;

namespace TrackIt.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Builds the XML from the grid views content and the two culture values, then reads it
        /// with a new WebConfiguration. An invalid grid paging mode makes this call throw.
        /// </summary>
        private static WebConfiguration Configure(string gridViews, string systemCulture = "webserver", string userCulture = "system")
        {
            TestHost.Configure("TrackIt.Application.Web", "<section name='TrackIt.Application.Web'><section name='GridViews'>" + gridViews +
                "</section><section name='Globalization'><parameter name='systemCulture' value='" + systemCulture +
                "'/><parameter name='userCulture' value='" + userCulture + "'/></section></section>");
            return new WebConfiguration();
        }

        [Fact]
        public void MissingOrBadDefaultsFallBackToNormal50AndNoCount()
        {
            new TestHost();
            // Sideways, many and yes cannot be read as a mode, a size or a count, and WebGrid.9
            // has no parameter of its own.
            var configuration = Configure("<section name='Options'><parameter name='defaultPagingMode' value='Sideways'/><parameter name='defaultPageSize' value='many'/><parameter name='defaultShowCount' value='yes'/></section>");
            var options = configuration.GetWebGridViewConfiguration("WebGrid.9").Options;
            Assert.Equal(WebGridViewPagingMode.Normal, options.PagingMode);
            Assert.Equal(50, options.PageSize);
            Assert.False(options.ShowCount);
            Assert.Empty(options.CustomFields);
        }

        [Fact]
        public void AGridTakesItsOwnOptionsAndTheSectionDefaultsForTheRest()
        {
            new TestHost();
            // WebGrid.2 takes its mode from its own parameter, where lower-case fast is accepted,
            // and its size and count from the section defaults. Spaces around the custom field
            // names are trimmed.
            var configuration = Configure("<section name='Options'><parameter name='defaultPageSize' value='20'/><parameter name='defaultShowCount' value='true'/></section>" +
                "<parameter name='WebGrid.2' pagingMode='fast' customFields='Name, Status ,Id'/>");
            var options = configuration.GetWebGridViewConfiguration("WebGrid.2").Options;
            Assert.Equal(WebGridViewPagingMode.Fast, options.PagingMode);
            Assert.Equal(20, options.PageSize);
            Assert.True(options.ShowCount);
            Assert.Equal(new[] { "Name", "Status", "Id" }, options.CustomFields);
        }

        [Fact]
        public void ABadPagingModeOfAGridStopsTheConfiguration()
        {
            new TestHost();
            Assert.Throws<ArgumentException>(() => Configure("<parameter name='WebGrid.2' pagingMode='Sideways'/>"));
        }

        [Fact]
        public void CulturesResolveByTheirSettings()
        {
            new TestHost();
            var session = new ClientSession("admin", "de-DE", "fr-FR");
            // es-ES is a fixed system culture, and a userCulture of system follows it.
            Assert.Equal("es-ES", Configure("", "es-ES").GetUserCulture(session).Name);
            // trackit takes the session's system culture, de-DE here, and for the user culture its
            // user culture, fr-FR.
            Assert.Equal("de-DE", Configure("", "trackit", "system").GetSystemCulture(session).Name);
            Assert.Equal("fr-FR", Configure("", "webserver", "trackit").GetUserCulture(session).Name);
            // An unknown culture name falls back to the installed UI culture, as trackit does when
            // there is no session.
            Assert.Equal(CultureInfo.InstalledUICulture.Name, Configure("", "qq-bogus!").GetUserCulture(session).Name);
            Assert.Equal(CultureInfo.InstalledUICulture.Name, Configure("", "trackit", "trackit").GetUserCulture(null).Name);
        }

        [Fact]
        public void EachRequestRunsInTheConfiguredCulture()
        {
            var host = new TestHost();
            // With the user culture fixed to fr-FR, the Culture action's answer shows that the
            // request ran under it.
            Configure("", "webserver", "fr-FR");
            Assert.Equal("{\"success\":true,\"data\":\"fr-FR\"}", host.Run(new TestController(), "Culture").Text);
        }
    }
}

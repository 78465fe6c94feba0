/*
 * Sends whole requests through the hosted site to check startup: authentication, the licence
 * redirect, where the report id from wsarg0 is stored, connection strings per database, and
 * settings read from the site's configuration. Probe pages from the fixture echo internal state in
 * the response body.
 */
using System;
using System.Linq;
using Aras.Izenda.Reporting;
using Xunit;

namespace Tests
{
    public class ReportingStartTests : IClassFixture<ReportingSite>
    {
        const string Report = "55000000000000000000000000000001";
        readonly ReportingSite site;

        public ReportingStartTests(ReportingSite site) { this.site = site; }

        [Fact]
        public void StartAppliesTheLicenceWhichRedirectsToTheGetLicencePage()
        {
            // Valid credentials end in a 302 to the licence page. The probe shows that an id
            // embedded in a longer lower-case wsarg0 is extracted and stored upper-cased.
            var reply = site.Get("/rs.aspx", "wsarg0=" + Report + "&DATABASE=InnovatorSolutions&AUTHUSER=admin&AUTHPASSWORD=innovator");
            Assert.Equal(302, reply.Status);
            Assert.Equal("/Client/Modules/aras.innovator.Izenda/Views/GetLicense.html", reply.Headers.Single(h => h.Key == "Location").Value);
            Assert.Equal("[" + Report + "]", ReportingSite.Text(site.Get("/probe/rs.aspx", "wsarg0=x" + Report.ToLowerInvariant() + "y")));
        }

        [Fact]
        public void WrongPasswordEndsInAnError()
        {
            // A wrong password surfaces as a 500 whose body names UnauthorizedAccessException.
            var reply = site.Get("/rs.aspx", "DATABASE=InnovatorSolutions&AUTHUSER=admin&AUTHPASSWORD=wrong");
            Assert.Equal(500, reply.Status);
            Assert.Contains("UnauthorizedAccessException", ReportingSite.Text(reply));
        }

        [Fact]
        public void ItemIdOnlyForReportPagesWithAnId()
        {
            // No id is stored for a page other than rs.aspx, for a wsarg0 that holds no id, or
            // when wsarg0 is absent.
            Assert.Equal("[]", ReportingSite.Text(site.Get("/probe/other.aspx", "wsarg0=" + Report)));
            Assert.Equal("[]", ReportingSite.Text(site.Get("/probe/rs.aspx", "wsarg0=not-an-id")));
            Assert.Equal("[]", ReportingSite.Text(site.Get("/probe/rs.aspx", "")));
        }

        [Fact]
        public void ConnectionStringsByDatabaseNameAndAMissingOneAnswers500()
        {
            Assert.Contains("Initial Catalog=InnovatorSolutions", ReportingSite.Text(site.Get("/probe/conn.aspx", "DATABASE=InnovatorSolutions")));
            // An unknown database name has no connection string, and the request fails with 500.
            Assert.Equal(500, site.Get("/probe/conn.aspx", "DATABASE=Missing").Status);
        }

        [Fact]
        public void InnovatorConfigSettingsFromTheSite()
        {
            site.Domain.Check(SettingsFromTheSite);
        }

        static void SettingsFromTheSite()
        {
            // The inactivity limit matches the maxInactivityMinutes setting. A missing key gives
            // null, and the server URL pattern expands to the fixture's port with a lower-case
            // path.
            Assert.Equal(15, Config.MaxInactivityMinutes);
            Assert.Equal("15", InnovatorConfig.GetServerConfig().GetAppSetting("maxInactivityMinutes"));
            Assert.Null(InnovatorConfig.GetServerConfig().GetAppSetting("missing"));
            Assert.Matches(@"^http://127\.0\.0\.1:\d+/server/innovatorserver\.aspx$", InnovatorConfig.GetServerConfig().GetInnovatorServerUrl());
            Assert.True(Config.InDebug);
        }
    }
}

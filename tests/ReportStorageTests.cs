/*
 * Exercises Config's report storage: listing, loading, saving, deleting, access rights, help texts
 * and HTTP variable lookup, all against the shared ReportingSite fixture. Each fact passes a
 * static method and a query string to site.Domain.Check, which runs the method inside the hosted
 * site with that query as its request. Every such method first calls Start, so the session holds a
 * Config and the engine's Driver wraps the same instance. Reports are addressed by names of the
 * form 'title (id)'. AddReport seeds extra SelfServiceReport items through the same proxy that the
 * code under test reads from.
 */
using System;
using System.Linq;
using System.Web;
using Aras.Izenda.Reporting;
using Izenda.AdHoc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The storage jobs behind the licence check, run inside the site's domain against the item server stand-in.
    /// </summary>
    public class ReportStorageTests : IClassFixture<ReportingSite>
    {
        /// <summary>
        /// Authenticates as the admin user against the database; tests append more parameters to
        /// it, such as LOCALE or client data fields, to shape the request.
        /// </summary>
        public const string Admin = "DATABASE=InnovatorSolutions&AUTHUSER=admin&AUTHPASSWORD=innovator";
        /// <summary>
        /// Ids of two reports already in the item server's data; tests embed them in report names
        /// or pass them directly for rights checks.
        /// </summary>
        const string Parts = "55000000000000000000000000000001";
        const string Documents = "55000000000000000000000000000002";
        /// <summary>
        /// xUnit creates this fixture once for the class through IClassFixture and shares it with
        /// every test, so state set on it, such as the referrer, carries over unless reset.
        /// </summary>
        readonly ReportingSite site;

        public ReportStorageTests(ReportingSite site) { this.site = site; }

        /// <summary>What the start does, without the licence: the Config in the session, its Driver in the engine.</summary>
        public static Config Start()
        {
            var config = new Config();
            // Puts the new Config where session lookups find it; the Driver below is built on this
            // same instance.
            HttpContext.Current.Session[Config.SessionConfigKey] = config;
            AdHocContext.Driver = new Driver(config);
            return config;
        }

        /// <summary>
        /// Creates a SelfServiceReport item and returns its id, so callers can build the 'name
        /// (id)' report name. The definition is the report set's XML, HTML-encoded so it sits as
        /// text inside the AML element. lockedBy goes into locked_by_id unchanged and may be empty.
        /// </summary>
        static string AddReport(Config config, string name, string lockedBy)
        {
            // Format "N" gives 32 hex digits without hyphens, which is the id shape the other
            // tests use; it is upper-cased to match.
            string id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            var rs = new ReportSet { Title = name, ReportID = id };
            config.InnovatorProxy.applyAML("<AML><Item type='SelfServiceReport' action='add' id='" + id + "'><name>" + name + "</name><locked_by_id>" + lockedBy +
                "</locked_by_id><created_on>2026-12-01T08:00:00</created_on><definition>" + HttpUtility.HtmlEncode(rs.WriteXml()) + "</definition></Item></AML>");
            return id;
        }

        [Fact]
        public void ListReports() => site.Domain.Check(ListsReportsWithIdsAndDates, Admin);

        /// <summary>
        /// Finds the Parts report by its full 'name (id)' text and checks that its created and
        /// modified times arrive as DateTime values. Then checks that the filtered dictionary pairs
        /// each ReportInfo with a loaded set whose ReportName includes the id.
        /// </summary>
        static void ListsReportsWithIdsAndDates()
        {
            Config config = Start();
            ReportInfo parts = config.ListReports().Single(r => r.Name == "Parts list (" + Parts + ")");
            Assert.Equal(new DateTime(2026, 11, 3, 10, 0, 0), parts.CreatedDate);
            Assert.Equal(new DateTime(2026, 11, 4, 11, 30, 0), parts.ModifiedDate);
            var sets = config.FilteredListReportsDictionary();
            Assert.Equal("Documents (" + Documents + ")", sets.Single(p => p.Key.Name.StartsWith("Documents")).Value.ReportName);
        }

        [Fact]
        public void LoadReportLocalisedForTheSessionLanguage()
        {
            // Each run gets its own query, so only LOCALE differs between the two loads of the
            // same report.
            site.Domain.Check(LoadsInEnglish, Admin + "&LOCALE=en-US");
            site.Domain.Check(LoadsInGerman, Admin + "&LOCALE=de-DE");
        }

        /// <summary>
        /// Loads by name alone, with no ReportID, and checks the name and the second Detail field's
        /// column. Returns the extension the loader attached as the volatile option
        /// 'InnovatorExtension'; the cast throws if that option holds another type.
        /// </summary>
        static ReportSetExtension Load(out ReportSet rs)
        {
            rs = Start().LoadReportSet(new ReportInfo { Name = "Parts list (" + Parts + ")" });
            Assert.Equal("Parts list (" + Parts + ")", rs.ReportName);
            Assert.Equal("[innovator].[PART].[NAME]", rs.Reports["Detail"].Fields[1].ColumnName);
            return (ReportSetExtension)rs.GetVolatileOption("InnovatorExtension");
        }

        static void LoadsInEnglish()
        {
            ReportSetExtension ext = Load(out ReportSet rs);
            // The metadata is JSON and the selected types are markup text, so the checks look for
            // fragments; the German run expects the same fragments with translated labels.
            Assert.Contains("\"itemTypeLabel\":\"Part\"", ext.ClientData.InnovatorReportMetadata);
            Assert.Contains("<label>Part / Name</label>", ext.ClientData.SelectedItemTypes);
            // This stored Detail report does not ask to skip permission checks.
            Assert.False(ext.SkipPermissions("Detail"));
        }

        static void LoadsInGerman()
        {
            ReportSetExtension ext = Load(out ReportSet rs);
            Assert.Contains("\"itemTypeLabel\":\"Teil\"", ext.ClientData.InnovatorReportMetadata);
            Assert.Contains("<label>Teil / Name</label>", ext.ClientData.SelectedItemTypes);
        }

        [Fact]
        public void SaveReportEditsOrUpdatesByLock() =>
            site.Domain.Check(SavesDefinitionAndClientData, Admin + "&client_data_selecteditemtypes=%253Cdiv%253E&InnovatorReportMetadata=%257B%257D&ITEMTYPEMODE=itm_all");

        /// <summary>
        /// For both an empty lock and a user id, adds a report, loads it by 'name (id)', puts angle
        /// brackets in its title and saves it. The expected definition shows the brackets escaped
        /// twice (&amp;amp;lt;). The extension must carry the request's client data and item type
        /// mode, and locked_by_id must come back as it was set.
        /// </summary>
        static void SavesDefinitionAndClientData()
        {
            Config config = Start();
            foreach (string lockedBy in new[] { "", "AD000000000000000000000000000001" })
            {
                string id = AddReport(config, "Saved", lockedBy);
                var info = new ReportInfo { Name = "Saved (" + id + ")" };
                ReportSet rs = config.LoadReportSet(info);
                rs.Title = "Saved <again>";
                config.SaveReportSet(info, rs);
                var item = config.InnovatorProxy.getItemById("SelfServiceReport", id);
                Assert.Contains("Title=\"Saved &amp;lt;again&amp;gt;\"", item.getProperty("definition"));
                Assert.Contains("<SelectedItemTypes>&lt;div&gt;</SelectedItemTypes>", item.getProperty("extension"));
                Assert.Contains("<ItemTypeMode>itm_all</ItemTypeMode>", item.getProperty("extension"));
                Assert.Equal(lockedBy, item.getProperty("locked_by_id"));
            }
            // A ReportInfo without an '(id)' in its name must not write anything; the Parts item's
            // modified_on is compared before and after to show it was not touched.
            string modified = config.InnovatorProxy.getItemById("SelfServiceReport", Parts).getProperty("modified_on");
            config.SaveReportSet(new ReportInfo { Name = "No id" }, new ReportSet { Title = "x" });
            Assert.Equal(modified, config.InnovatorProxy.getItemById("SelfServiceReport", Parts).getProperty("modified_on"));
        }

        [Fact]
        public void DeleteReport() => site.Domain.Check(DeletesTheItem, Admin);

        static void DeletesTheItem()
        {
            Config config = Start();
            string id = AddReport(config, "Doomed", "");
            // Deletes by name alone; afterwards both a direct item lookup and a load by ReportID
            // return null.
            config.DeleteReportSet(new ReportInfo { Name = "Doomed (" + id + ")" });
            Assert.Null(config.InnovatorProxy.getItemById("SelfServiceReport", id));
            Assert.Null(config.LoadReportSet(new ReportInfo { ReportID = id }));
        }

        [Fact]
        public void AccessRightsTakeTheHighestWeight()
        {
            site.Domain.Check(AdminRights, Admin);
            site.Domain.Check(JoeRights, "DATABASE=InnovatorSolutions&AUTHUSER=joe&AUTHPASSWORD=joe");
        }

        static void AdminRights()
        {
            Config config = Start();
            // For admin, Parts is readonly and Documents full; joe below gets viewonly and locked
            // for the same reports.
            Assert.Equal("readonly", config.GetAccessRightsByReportId(Parts));
            Assert.Equal("full", config.GetAccessRightsByReportId(Documents));
        }

        static void JoeRights()
        {
            Config config = Start();
            Assert.Equal("viewonly", config.GetAccessRightsByReportId(Parts));
            Assert.Equal("locked", config.GetAccessRightsByReportId(Documents));
        }

        [Fact]
        public void LoadHelp() => site.Domain.Check(HelpTextsReachTheEngine, Admin);

        static void HelpTextsReachTheEngine()
        {
            // LoadHelp fills the engine's static AdHocSettings.HelpText keyed by designer section,
            // so the assertions read from there rather than from the Config.
            Start().LoadHelp();
            Assert.Equal("<p>Pick the properties to show.</p>", AdHocSettings.HelpText["designer.fields"]);
            Assert.Equal("<p>Narrow the rows down.</p>", AdHocSettings.HelpText["designer.filters"]);
        }

        [Fact]
        public void HttpVariablesFromQueryReferrerAndItems()
        {
            // The referrer belongs to the shared Domain, so it is set only for this run and
            // cleared afterwards to keep it out of later tests.
            site.Domain.SetReferrer("http://127.0.0.1/Client/Modules/report.aspx?ITEMTYPEMODE=itm_advanced&LOCALE=de");
            site.Domain.Check(VariablesInOrder, "LOCALE=en");
            site.Domain.SetReferrer(null);
        }

        /// <summary>
        /// The query wins over the referrer (LOCALE is en in the query, de in the referrer). The
        /// referrer's query supplies names the request lacks (ITEMTYPEMODE). HttpContext.Items
        /// supplies ITEMID once it is placed there, and a name found nowhere gives null.
        /// </summary>
        static void VariablesInOrder()
        {
            Assert.Equal("en", Config.GetHttpVariable("LOCALE"));
            Assert.Equal("itm_advanced", Config.GetHttpVariable("ITEMTYPEMODE"));
            Assert.Null(Config.GetHttpVariable("ITEMID"));
            HttpContext.Current.Items["ITEMID"] = Parts;
            Assert.Equal(Parts, Config.GetHttpVariable("ITEMID"));
        }
    }
}

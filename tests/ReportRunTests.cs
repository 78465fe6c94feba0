/*
 * Checks how a report run is prepared, formatted and described to the client. PreExecuteReportSet
 * escapes the title and adds permission, foreign-property and context filters; GenerateCommand
 * then turns the report into SQL. ProcessDataSet converts dates and numbers for the session user,
 * and the Driver picks the item-type mode and decides when to refresh its cached schema. Each fact
 * hands a static method and a login query string, sometimes with context ids, an item id or a
 * mode, to site.Domain.Check; the designer fact also fetches a page from the site.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Aras.Izenda.Reporting;
using Izenda.AdHoc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Running reports behind the licence check, inside the site's domain against the item server stand-in.
    /// </summary>
    public class ReportRunTests : IClassFixture<ReportingSite>
    {
        const string Admin = ReportStorageTests.Admin;
        const string Joe = "DATABASE=InnovatorSolutions&AUTHUSER=joe&AUTHPASSWORD=joe";
        const string Parts = "55000000000000000000000000000001";
        const string Documents = "55000000000000000000000000000002";
        /// <summary>
        /// A comma-separated list of quoted ids, URL-encoded when it is put on the login string.
        /// </summary>
        const string Context = "'AB000000000000000000000000000001','AB000000000000000000000000000002'";
        readonly ReportingSite site;

        public ReportRunTests(ReportingSite site) { this.site = site; }

        static ReportSet Load(Config config, string id) => config.LoadReportSet(new ReportInfo { ReportID = id });

        /// <summary>
        /// Only filters whose SqlOverride is non-empty count, which picks out the filters that
        /// preparation added.
        /// </summary>
        static string[] Overrides(Report report) => report.Filters.Select(f => f.SqlOverride).Where(s => s.Length > 0).ToArray();

        /// <summary>
        /// The expected permission condition on parts; replacing PART with USER gives the one for
        /// the joined user table.
        /// </summary>
        const string PartPermissions = "([innovator].[PART].[PERMISSION_ID] IN ('9E000000000000000000000000000001','9E000000000000000000000000000002') OR [innovator].[PART].[PERMISSION_ID] IS NULL)";

        [Fact]
        public void PrepareARunAndGenerateItsCommand() => site.Domain.Check(PreparesFiltersAndForeignProperties, Admin + "&CONTEXT_ITEM_IDS=" + HttpUtility.UrlEncode(Context));

        static void PreparesFiltersAndForeignProperties()
        {
            Config config = ReportStorageTests.Start();
            var driver = (Driver)AdHocContext.Driver;
            // Seeds the foreign-property cache so CREATOR_NAME counts as a foreign column without
            // reading the schema.
            driver.GetCacheOrCreate<Dictionary<string, string>>("ForeignProperties")["[innovator].[PART].[CREATOR_NAME]"] =
                "[innovator].[USER].[KEYED_NAME]|[innovator].[PART].[CREATED_BY_ID]";
            ReportSet rs = Load(config, Parts);
            rs.Title = "<script>x</script>";
            Report report = rs.Reports[0];
            report.Fields.Add(new Field { ColumnName = "[innovator].[PART].[CREATOR_NAME]", Description = "Creator's name" });
            config.PreExecuteReportSet(rs);
            Assert.Equal("&lt;script&gt;x&lt;/script&gt;", rs.Title);
            // Preparation turns the foreign field into the shown column aliased by its
            // description, doubling the quote inside it.
            Assert.Equal("[innovator].[USER].[KEYED_NAME] AS 'Creator''s name'", report.Fields.Last().ColumnSql);
            Assert.Equal("[innovator].[USER]", rs.JoinedTables.Last().TableName);
            // The overrides come in order: part permissions, user permissions for the added join,
            // then the context ids.
            Assert.Equal(new[] { PartPermissions, PartPermissions.Replace("PART", "USER"), "[innovator].[PART].[ID] in (" + Context + ")" }, Overrides(report));
            IDbCommand command = driver.GenerateCommand(ref report, false);
            Assert.StartsWith("SELECT [innovator].[PART].[ITEM_NUMBER], [innovator].[PART].[NAME], [innovator].[PART].[CREATED_ON], [innovator].[PART].[COST], [innovator].[USER].[KEYED_NAME] AS 'Creator''s name' FROM [innovator].[PART] LEFT OUTER JOIN [innovator].[USER] AS [Creator] ON [Creator].[ID] = [innovator].[PART].[CREATED_BY_ID]", command.CommandText);
            // The report's own state filter becomes parameter @p0, and each override follows it in
            // parentheses joined by AND.
            Assert.EndsWith(" WHERE [innovator].[PART].[STATE] = @p0 AND (" + PartPermissions + ") AND (" + PartPermissions.Replace("PART", "USER") + ") AND ([innovator].[PART].[ID] in (" + Context + "))", command.CommandText);
        }

        [Fact]
        public void PermissionAndContextFiltersFollowTheirRules()
        {
            // "not-ids" fails ItemIdsPattern, so no context filter is added; the item id variant
            // takes its ids from ReportContextItemIds.
            site.Domain.Check(FiltersAreNotAddedTwiceAndSkippedOnRequest, Admin + "&CONTEXT_ITEM_IDS=not-ids");
            site.Domain.Check(ContextItemsStoredForTheItem, Admin + "&ITEMID=" + Parts);
        }

        static void FiltersAreNotAddedTwiceAndSkippedOnRequest()
        {
            Config config = ReportStorageTests.Start();
            ReportSet rs = Load(config, Parts);
            config.PreExecuteReportSet(rs);
            // Preparing twice must not add the permission filters a second time.
            config.PreExecuteReportSet(rs);
            Assert.Equal(new[] { PartPermissions, PartPermissions.Replace("PART", "USER") }, Overrides(rs.Reports[0]));
            ReportSet documents = Load(config, Documents);
            config.PreExecuteReportSet(documents);
            // The documents report ends up with no override filters at all.
            Assert.Empty(Overrides(documents.Reports[0]));
        }

        static void ContextItemsStoredForTheItem()
        {
            Config config = ReportStorageTests.Start();
            // Ids stored for the current item are used when the request brings none, and they go
            // into the filter exactly as stored.
            config.ReportContextItemIds[Parts] = "AB000000000000000000000000000001";
            ReportSet rs = Load(config, Parts);
            config.PreExecuteReportSet(rs);
            Assert.Contains("[innovator].[PART].[ID] in (AB000000000000000000000000000001)", Overrides(rs.Reports[0]));
            // The pattern accepts quoted or bare ids in either case and refuses a short id
            // followed by extra SQL.
            Assert.Matches(Config.ItemIdsPattern, "'AB000000000000000000000000000001',ab000000000000000000000000000002");
            Assert.DoesNotMatch(Config.ItemIdsPattern, "AB00000000000000000000000000000; DROP TABLE x");
        }

        [Fact]
        public void FormatResultDataForTheUser()
        {
            site.Domain.Check(DatesToLocalTimeAndNumbersByFormat, Admin + "&ITEMID=" + Parts);
            site.Domain.Check(NumbersInTheSessionLocale, Joe + "&ITEMID=" + Parts);
        }

        static DataTable Format(string number)
        {
            Config config = ReportStorageTests.Start();
            AdHocContext.CurrentReportSet = Load(config, Parts);
            var table = new DataTable();
            table.Columns.Add("Number", typeof(string));
            table.Columns.Add("Created", typeof(DateTime));
            table.Columns.Add("Cost", typeof(decimal));
            table.Columns.Add("Count", typeof(int));
            // One row of values and one row of nulls, so each column's conversion is checked both
            // ways.
            table.Rows.Add(number, new DateTime(2026, 11, 3, 23, 30, 0), 1234.567m, 7);
            table.Rows.Add(null, DBNull.Value, DBNull.Value, DBNull.Value);
            var ds = new DataSet();
            ds.Tables.Add(table);
            config.ProcessDataSet(ds, "Detail");
            return table;
        }

        static void DatesToLocalTimeAndNumbersByFormat()
        {
            DataTable table = Format("P-1");
            // For the admin, the late-evening time moves onto the next day's date, cost rounds to
            // two places, and the integer and string columns stay unchanged.
            Assert.Equal(new DateTime(2026, 11, 4), table.Rows[0]["Created"]);
            Assert.Equal(1234.57m, table.Rows[0]["Cost"]);
            Assert.Equal(7, table.Rows[0]["Count"]);
            Assert.Equal("P-1", table.Rows[0]["Number"]);
            // Null cells stay DBNull.
            Assert.Equal(DBNull.Value, table.Rows[1]["Created"]);
        }

        static void NumbersInTheSessionLocale()
        {
            DataTable table = Format("P-2");
            // For the second user the date doesn't move to the next day, and their session sets
            // the thread culture to German.
            Assert.Equal(new DateTime(2026, 11, 3), table.Rows[0]["Created"]);
            Assert.Equal(1234.57m, table.Rows[0]["Cost"]);
            Assert.Equal("de-DE", System.Threading.Thread.CurrentThread.CurrentCulture.Name);
        }

        [Fact]
        public void ItemTypeModeFollowsTheUsersSettings()
        {
            site.Domain.Check(AdminModes, Admin + "&ITEMTYPEMODE=itm_all");
            site.Domain.Check(JoeModes, Joe + "&ITEMTYPEMODE=itm_all");
            site.Domain.Check(NoMode, Joe);
        }

        static void AdminModes()
        {
            var driver = new Driver(ReportStorageTests.Start());
            // The admin keeps the mode asked for and is not limited to allowed item types.
            Assert.False(driver.MustFilterAllowedItemTypes());
            Assert.Equal("itm_all", driver.CheckAllowedItemTypeMode());
        }

        static void JoeModes()
        {
            var driver = new Driver(ReportStorageTests.Start());
            Assert.True(driver.MustFilterAllowedItemTypes());
            // For the second user the requested "all" mode is lowered to featured, and filtering
            // applies.
            Assert.Equal("itm_featured", driver.CheckAllowedItemTypeMode());
        }

        static void NoMode()
        {
            var driver = new Driver(ReportStorageTests.Start());
            // With no mode in the request the mode is empty, but filtering still applies.
            Assert.Equal("", driver.CheckAllowedItemTypeMode());
            Assert.True(driver.MustFilterAllowedItemTypes());
        }

        [Fact]
        public void ItemTypeModeNames()
        {
            site.Domain.Check(AdvancedIsShownAsFeatured, Admin + "&ITEMTYPEMODE=itm_advanced");
            site.Domain.Check(AdvancedIsShownAsFeatured, Joe + "&ITEMTYPEMODE=itm_advanced");
            site.Domain.Check(FeaturedAlwaysFilters, Admin + "&ITEMTYPEMODE=itm_featured");
        }

        static void AdvancedIsShownAsFeatured()
        {
            var driver = new Driver(ReportStorageTests.Start());
            // The advanced mode reads back as featured for both users.
            Assert.Equal("itm_featured", driver.CheckAllowedItemTypeMode());
        }

        static void FeaturedAlwaysFilters()
        {
            Assert.True(new Driver(ReportStorageTests.Start()).MustFilterAllowedItemTypes());
        }

        [Fact]
        public void SchemaRefreshOnlyWhenItemTypesChanged() => site.Domain.Check(ResyncsOnANewTimestamp, Admin);

        static void ResyncsOnANewTimestamp()
        {
            Config config = ReportStorageTests.Start();
            var driver = (Driver)AdHocContext.Driver;
            // marks counts entries in the driver's special-property cache; a refresh that resyncs
            // empties it.
            Func<int> marks = () => driver.GetCacheOrCreate<Dictionary<string, InnovatorAdHocSettings.Property>>("SpecialProperties").Count;
            Action mark = () => driver.GetCacheOrCreate<Dictionary<string, InnovatorAdHocSettings.Property>>("SpecialProperties")["x"] = new InnovatorAdHocSettings.Property();
            mark();
            // The first refresh resyncs, clearing the mark, and stores the item types' timestamp
            // under the connection's key.
            driver.RefreshDatabaseSchemaIfNeeded();
            Assert.Equal(0, marks());
            Assert.Equal("2026-11-20T16:30:00", HttpRuntime.Cache[driver.ssrSyncDateKeyWithConnection]);
            mark();
            // An unchanged timestamp leaves the cache alone, so the mark survives.
            driver.RefreshDatabaseSchemaIfNeeded();
            Assert.Equal(1, marks());
            // Editing an ItemType gives a new timestamp, so the next refresh resyncs and clears
            // the mark again.
            config.InnovatorProxy.applyAML("<AML><Item type='ItemType' id='17000000000000000000000000000003' action='edit'><name>User</name></Item></AML>");
            driver.RefreshDatabaseSchemaIfNeeded();
            Assert.Equal(0, marks());
            Assert.NotEqual("2026-11-20T16:30:00", HttpRuntime.Cache[driver.ssrSyncDateKeyWithConnection]);
        }

        [Fact]
        public void DesignerAndClientData()
        {
            string page = ReportingSite.Text(site.Get("/probe/designer.aspx", ""));
            Assert.Contains("<ul class=\"inn-selected-item-types\"></ul>", page);
            Assert.Contains("Data sources", page);
            // The referrer stays set on the domain until it is cleared, so it is reset before the
            // checks that must not see it.
            site.Domain.SetReferrer("http://127.0.0.1/Innovator/Client/Modules/aras.innovator.Izenda/Views/Designer.html");
            site.Domain.Check(ClientJoinedTablesAndUrl, Admin);
            site.Domain.SetReferrer(null);
            site.Domain.Check(ClientUrlFromTheRequest, Admin + "&CLIENTURL=http://127.0.0.1/Innovator/Client");
            site.Domain.Check(NoClientUrlWithoutReferrerOrParameter, Admin);
        }

        static void NoClientUrlWithoutReferrerOrParameter()
        {
            // With no referrer and no CLIENTURL parameter, no client address is known.
            Assert.Null(Config.InnovatorClientUrl);
        }

        static void ClientJoinedTablesAndUrl()
        {
            ReportSet rs = Load(ReportStorageTests.Start(), Parts);
            // The first joined table has no conditions; the second joins through the Creator alias
            // on CREATED_BY_ID.
            Assert.Equal("{\"JoinedTables\":[{\"LeftConditionColumn\":null,\"RightAlias\":null,\"RightConditionColumn\":null,\"RightConditionTable\":null}," +
                "{\"LeftConditionColumn\":\"[Creator].[ID]\",\"RightAlias\":null,\"RightConditionColumn\":\"[innovator].[PART].[CREATED_BY_ID]\",\"RightConditionTable\":\"[innovator].[PART]\"}]}",
                Config.SerializeToJson(Config.GetClientJoinedTables(rs)));
            // Here the client address comes from the Designer page's referrer.
            Assert.Equal("http://127.0.0.1/Innovator/Client", Config.InnovatorClientUrl);
        }

        static void ClientUrlFromTheRequest()
        {
            Assert.Equal("http://127.0.0.1/Innovator/Client", Config.InnovatorClientUrl);
        }
    }
}

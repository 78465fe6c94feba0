/*
 * Checks the jobs that read the item database for reports: the property list of each item type
 * with its labels, the database schema with aliases, foreign properties and constraints, the SQL
 * and rows of a stored report for two users, the formatting of special columns, and calculated
 * fields. Each fact hands a static method and a login query string to site.Domain.Check, and that
 * method starts with ReportStorageTests.Start. Run and Formatted load the catalogue report,
 * prepare it, build its command and fill a table, so the tests differ only in the user, an added
 * field and the formatting applied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Aras.IOME;
using Aras.Izenda.Reporting;
using Izenda.AdHoc;
using Izenda.AdHoc.Database;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs that read the item server's database, behind the licence check, inside the site's domain against
    /// the item server and SQL Server stand-ins (stubs/SqlServer/seed.sql).
    /// </summary>
    public class ReportDataTests : IClassFixture<ReportingSite>
    {
        const string Admin = ReportStorageTests.Admin;
        /// <summary>
        /// Login string of a second, non-admin user whose results differ in language and in the
        /// rows allowed.
        /// </summary>
        const string Joe = "DATABASE=InnovatorSolutions&AUTHUSER=joe&AUTHPASSWORD=joe";
        const string Catalogue = "55000000000000000000000000000003";
        /// <summary>
        /// Appended to a login string for report runs: it adds the client address and makes the
        /// catalogue report the current item.
        /// </summary>
        const string Client = "&CLIENTURL=http://127.0.0.1/Innovator/Client&ITEMID=" + Catalogue;
        readonly ReportingSite site;

        public ReportDataTests(ReportingSite site) { this.site = site; }

        [Fact]
        public void ItemTypePropertiesWithTheirLabels() => site.Domain.Check(PropertiesPerItemTypeAndLanguage, Admin);

        static void PropertiesPerItemTypeAndLanguage()
        {
            ReportStorageTests.Start();
            // The property lists are keyed by the upper-case item type name.
            List<InnovatorAdHocSettings.Property> parts = InnovatorAdHocSettings.ItemTypeProperties["PART"];
            InnovatorAdHocSettings.Property number = parts.Single(p => p.Name == "ITEM_NUMBER");
            Assert.Equal(new Dictionary<string, string> { { "en", "Part Number" }, { "de", "Teilenummer" } }, number.Labels);
            Assert.Equal("PART", number.SourceItem);
            Assert.Equal("4C000000000000000000000000000001", parts.Single(p => p.Name == "PAINT").DataSource);
            Assert.Equal("ml_string", parts.Single(p => p.Name == "NAME").DataType);
            // A property with no German label keeps an empty "de" entry instead of being left out.
            Assert.Equal(new Dictionary<string, string> { { "en", "state" }, { "de", "" } }, parts.Single(p => p.Name == "STATE").Labels);
            Assert.Equal(new[] { "DOCUMENT", "PART", "USER" }, InnovatorAdHocSettings.ItemTypeProperties.Keys.OrderBy(k => k));
            Assert.Equal("Part", AdHocSettings.DataSourceAliases["[innovator].[PART]"]);
        }

        [Fact]
        public void ItemTypePropertiesAfterAFailedRead() => site.Domain.Check(AFailedReadLeavesNoPartialCache, Joe);

        static void AFailedReadLeavesNoPartialCache()
        {
            Config config = ReportStorageTests.Start();
            // Clearing the private static cache by reflection forces the next access to read from
            // the item server again.
            typeof(InnovatorAdHocSettings).GetField("_itemTypeProperties", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            const string English = "<AML><Item type='Language' id='1A000000000000000000000000000001' action='edit'><code>{0}</code></Item></AML>";
            // Setting the English language's code to an unknown value makes that read throw
            // KeyNotFoundException. The finally block puts the code back so later checks and tests
            // see the real language.
            config.InnovatorProxy.applyAML(string.Format(English, "xx"));
            try
            {
                Assert.Throws<KeyNotFoundException>(() => InnovatorAdHocSettings.ItemTypeProperties);
            }
            finally
            {
                config.InnovatorProxy.applyAML(string.Format(English, "en"));
            }
            // The full list after the restore shows the failed read left no partial dictionary in
            // the cache, since the properties were read again.
            Assert.Equal(new[] { "DOCUMENT", "PART", "USER" }, InnovatorAdHocSettings.ItemTypeProperties.Keys.OrderBy(k => k));
            Assert.Contains(InnovatorAdHocSettings.ItemTypeProperties["PART"], p => p.Name == "ITEM_NUMBER");
        }

        [Fact]
        public void DatabaseSchema() => site.Domain.Check(SchemaWithAliasesForeignPropertiesAndConstraints, Joe);

        static void SchemaWithAliasesForeignPropertiesAndConstraints()
        {
            ReportStorageTests.Start();
            var driver = (Driver)AdHocContext.Driver;
            Table part = driver.DatabaseSchema.Tables["[innovator].[PART]"];
            // NAME is listed but NAME_DE is not, so per-language columns don't appear as columns
            // of their own.
            string[] columns = part.Columns.AllValues.Cast<Column>().Select(c => c.Name).ToArray();
            Assert.Contains("NAME", columns);
            Assert.DoesNotContain("NAME_DE", columns);
            Assert.Equal(SqlType.NVarChar, part.Columns["CREATOR_NAME"].SqlType);
            Assert.Equal(SqlType.Decimal, part.Columns["COST"].SqlType);
            // A foreign property maps a local column to the column it shows, then a bar, then the
            // local key that joins to it.
            Assert.Equal("[innovator].[USER].[KEYED_NAME]|[innovator].[PART].[CREATED_BY_ID]",
                driver.GetCacheOrCreate<Dictionary<string, string>>(Driver.ForeignPropsKey)["[innovator].[PART].[CREATOR_NAME]"]);
            Assert.Equal("Teilenummer", InnovatorAdHocSettings.FieldAliasesCustom["[innovator].[PART].[ITEM_NUMBER]"]);
            // Assert.Single also proves the schema holds exactly one constraint.
            Izenda.AdHoc.Database.Constraint constraint = Assert.Single(driver.DatabaseSchema.Constraints);
            Assert.Equal("[innovator].[PART].[CREATED_BY_ID]", constraint.Key.FullName);
            Assert.Equal("[innovator].[USER].[ID]", constraint.Reference.FullName);
            Assert.Equal(new[] { "innovator.ResetAllItemsAccess" }, driver.GetAllStoredProcedures().Select(p => p.Name));
            Assert.Equal(new Version(13, 0, 5026, 0), driver.DetectVersion());
        }

        /// <summary>
        /// Loads the catalogue report, makes it the current report set and prepares it before
        /// building the command. A field passed in is added after preparation, so preparation never
        /// sees it. The command text is read after GetDataTable because that call can rewrite it,
        /// as ANotBlankPermissionFilterGivesWay shows.
        /// </summary>
        static DataTable Run(out string sql, Field added = null)
        {
            Config config = ReportStorageTests.Start();
            var driver = (Driver)AdHocContext.Driver;
            ReportSet rs = config.LoadReportSet(new ReportInfo { ReportID = Catalogue });
            AdHocContext.CurrentReportSet = rs;
            config.PreExecuteReportSet(rs);
            Report report = rs.Reports[0];
            if (added != null) report.Fields.Add(added);
            IDbCommand command = driver.GenerateCommand(ref report, false);
            DataTable table = driver.GetDataTable(report, command);
            sql = command.CommandText;
            return table;
        }

        [Fact]
        public void RunAReport()
        {
            // The same report runs twice: the first user gets German labels and only the rows
            // their permissions allow, and the admin gets every row in English.
            site.Domain.Check(GermanRowsThatJoeMaySee, Joe + Client);
            site.Domain.Check(EnglishRowsThatAdminMaySee, Admin + Client);
        }

        static void GermanRowsThatJoeMaySee()
        {
            DataTable table = Run(out string sql);
            // The German name column falls back to the base NAME column through ISNULL when no
            // German text is stored.
            Assert.StartsWith("SELECT [innovator].[PART].[ITEM_NUMBER], ISNULL([innovator].[PART].[NAME_de],[innovator].[PART].[NAME]),", sql);
            Assert.Equal(new[] { "Teilenummer", "Name", "Name2", "state", "Cost", "Created", "Thumbnail", "Released", "Color", "Paint", "Description" },
                table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "P-1|Schraube|Administrator", "P-3|Scheibe|Joe Miller", "P-5|Feder|Joe Miller" },
                table.Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1] + "|" + r[2]));
            Assert.Equal(12.5m, table.Rows[0]["Cost"]);
            // Without formatting, Created keeps its full stored timestamp.
            Assert.Equal(new DateTime(2026, 11, 3, 10, 0, 0), table.Rows[0]["Created"]);
        }

        static void EnglishRowsThatAdminMaySee()
        {
            DataTable table = Run(out string sql);
            Assert.Equal(new[] { "P-1|Bolt", "P-2|Nut", "P-3|Washer", "P-4|Gear" }, table.Rows.Cast<DataRow>().Select(r => r["Part Number"] + "|" + r["Name"]));
        }

        [Fact]
        public void FormatTheSpecialColumns()
        {
            site.Domain.Check(ImagesCheckboxesColorsAndFormattedText, Admin + Client);
            site.Domain.Check(DatesStayAsStoredBesideAFieldWithAnOperator, Admin + Client);
            site.Domain.Check(CurrencyAndPercentFormatsKeepTheNumbers, Admin + Client);
        }

        static DataTable Formatted(Field added = null)
        {
            DataTable table = Run(out string sql, added);
            ((Config)System.Web.HttpContext.Current.Session[Config.SessionConfigKey]).ProcessDataSet(table.DataSet, "Detail");
            return table;
        }

        static void ImagesCheckboxesColorsAndFormattedText()
        {
            DataTable table = Formatted();
            DataRow bolt = table.Rows[0];
            // The pattern leaves the port and token open; the newlines inside the tag are part of
            // the expected output.
            Assert.Matches("^<img\nsrc\n=\n'http://127.0.0.1:\\d+/vault/F1000000000000000000000000000001/drawing.png\\?token=\\w+' alt=", (string)bolt["Thumbnail"]);
            Assert.Equal("<div\nclass='viewReportCheckbox checked'></div>", bolt["Released"]);
            Assert.Equal("<div\nclass='viewReportCheckbox unchecked'></div>", table.Rows[1]["Released"]);
            Assert.Equal("<div style='background-color:#FF0000'>&nbsp;&nbsp;&nbsp;</div>", bolt["Color"]);
            Assert.Equal("<div style='background-color:#00FF00'><span>Green</span></div>", bolt["Paint"]);
            Assert.Matches("^<p>Drawing <img \nsrc\n=\n\"http://127.0.0.1:\\d+/vault/F1000000000000000000000000000001/drawing.png\\?token=\\w+\"></p>$", (string)bolt["Description"]);
            // After formatting, the second row's Created holds a bare date, unlike the full
            // timestamp of an unformatted run.
            Assert.Equal(new DateTime(2026, 11, 5), table.Rows[1]["Created"]);
        }

        static void CurrencyAndPercentFormatsKeepTheNumbers()
        {
            DataTable table = Run(out string sql);
            // Looks up the cost field on the report set's Detail report, whose FormatString
            // ProcessDataSet reads for each pass below.
            Field cost = AdHocContext.CurrentReportSet["Detail"].Fields.Cast<Field>().Single(f => f.ColumnName == "[innovator].[PART].[COST]");
            var config = (Config)System.Web.HttpContext.Current.Session[Config.SessionConfigKey];
            cost.FormatString = "{0:C}";
            config.ProcessDataSet(table.DataSet, "Detail");
            // Under both currency and percent formats the cell stays a decimal and is not turned
            // into text.
            Assert.Equal(12.5m, table.Rows[0]["Cost"]);
            cost.FormatString = "{0:P}";
            config.ProcessDataSet(table.DataSet, "Detail");
            Assert.Equal(12.5m, table.Rows[0]["Cost"]);
        }

        static void DatesStayAsStoredBesideAFieldWithAnOperator()
        {
            // With a counted field added, the second row's Created keeps its stored time of day,
            // whereas without it formatting leaves a bare date.
            DataTable table = Formatted(new Field { ColumnName = "[innovator].[PART].[CREATED_ON]", Operator = FieldOperator.Count });
            Assert.Equal(new DateTime(2026, 11, 4, 23, 30, 0), table.Rows[1]["Created"]);
        }
    
        [Fact]
        public void RulesOfTheDataPaths()
        {
            site.Domain.Check(ANotBlankPermissionFilterGivesWay, Admin);
            site.Domain.Check(AFailingStatementReachesTheCaller, Admin);
        }

        /// <summary>
        /// Builds a one-table, one-field report that is never prepared, so no permission or context
        /// filters are added to it.
        /// </summary>
        static Report Parts(string column)
        {
            var rs = new ReportSet();
            rs.JoinedTables.Add(new JoinedTable { TableName = "[innovator].[PART]" });
            rs.Reports.Add(new Report { Name = "Detail" });
            rs.Reports[0].Fields.Add(new Field { ColumnName = "[innovator].[PART].[" + column + "]", Description = column });
            return rs.Reports[0];
        }

        static void ANotBlankPermissionFilterGivesWay()
        {
            ReportStorageTests.Start();
            var driver = (Driver)AdHocContext.Driver;
            Report report = Parts("ITEM_NUMBER");
            // A filter on PERMISSION_ID with no operator or value pairs with a "not blank"
            // condition in the SQL. GetDataTable swaps that condition for 1=1, which is why all
            // five rows come back.
            report.Filters.Add(new Filter { Column = "[innovator].[PART].[PERMISSION_ID]" });
            IDbCommand command = driver.CreateCommand("SELECT [innovator].[PART].[ITEM_NUMBER] FROM [innovator].[PART] WHERE " +
                "(NOT([innovator].[PART].[PERMISSION_ID] IS NULL OR CAST([innovator].[PART].[PERMISSION_ID] AS nvarchar)=''))");
            Assert.Equal(5, driver.GetDataTable(report, command).Rows.Count);
            Assert.EndsWith(" WHERE 1=1", command.CommandText);
        }

        static void AFailingStatementReachesTheCaller()
        {
            ReportStorageTests.Start();
            var driver = (Driver)AdHocContext.Driver;
            Report report = Parts("MISSING");
            IDbCommand command = driver.GenerateCommand(ref report, false);
            // The failing statement raises a SqlException naming the bad column instead of
            // returning an empty table.
            Assert.Contains("MISSING", Assert.Throws<SqlException>(() => driver.GetDataTable(report, command)).Message);
        }
    
        [Fact]
        public void CalculatedField() => site.Domain.Check(AnExpressionReachesTheSelect, Admin);

        static void AnExpressionReachesTheSelect()
        {
            ReportStorageTests.Start();
            var driver = (Driver)AdHocContext.Driver;
            Report report = Parts("COST");
            // A bracketed name in the expression is replaced by the field's full column name.
            report.Fields[0].Coefficient = "[COST] * 2";
            IDbCommand command = driver.GenerateCommand(ref report, false);
            Assert.Equal("SELECT [innovator].[PART].[COST] * 2 FROM [innovator].[PART]", command.CommandText);
            // Each of the five stored costs comes back doubled.
            Assert.Equal(new[] { 25m, 1.5m, 0.2m, 96m, 4.4m }, driver.GetDataTable(report, command).Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r[0])));
            report = Parts("COST");
            // {0} stands for the field's column. The aggregate comes out upper-case and sets the
            // private ExpressionHasAggregateFunction flag.
            report.Fields[0].Coefficient = "sum({0})";
            Assert.Equal("SELECT SUM([innovator].[PART].[COST]) FROM [innovator].[PART]", driver.GenerateCommand(ref report, false).CommandText);
            Assert.True((bool)typeof(Field).GetField("ExpressionHasAggregateFunction", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(report.Fields[0]));
            // An alias in FieldAliases also resolves inside expressions. The alias is static and
            // shared, so finally removes it for later tests.
            AdHocSettings.FieldAliases["[innovator].[PART].[COST]"] = "Price";
            try
            {
                report = Parts("COST");
                report.Fields[0].Coefficient = "[Price] * 2";
                Assert.Equal("SELECT [innovator].[PART].[COST] * 2 FROM [innovator].[PART]", driver.GenerateCommand(ref report, false).CommandText);
            }
            finally
            {
                AdHocSettings.FieldAliases.Remove("[innovator].[PART].[COST]");
            }
        }

        [Fact]
        public void CalculatedFieldRefusals() => site.Domain.Check(ForbiddenWordsUnknownNamesAndHiddenColumns, Admin);

        static void ForbiddenWordsUnknownNamesAndHiddenColumns()
        {
            ReportStorageTests.Start();
            // Builds a cost report with the given expression and returns the message of the
            // ItemErrorException that GenerateCommand throws.
            Func<string, string> refusal = expression =>
            {
                Report report = Parts("COST");
                report.Fields[0].Coefficient = expression;
                return Assert.Throws<ItemErrorException>(() => AdHocContext.Driver.GenerateCommand(ref report, false)).Message;
            };
            // A statement separator or a subquery is refused as illegal.
            Assert.StartsWith("Illegal operation", refusal("[COST]; DROP TABLE PART"));
            Assert.StartsWith("Illegal operation", refusal("(SELECT MAX([COST]) FROM PART)"));
            // Unknown names are reported in upper case; two names side by side still fail on the
            // unknown one.
            Assert.StartsWith("Unknown field \"PRICE\"", refusal("[PRICE] * 2"));
            Assert.StartsWith("Unknown field \"WEIGHT\"", refusal("[COST] [WEIGHT]"));
            // HiddenColumns is static; finally empties it again so other tests can use the cost
            // column.
            AdHocSettings.HiddenColumns = new[] { "[innovator].[PART].[COST]" };
            try
            {
                Assert.StartsWith("Field \"COST\" not allowed", refusal("[COST] * 2"));
            }
            finally
            {
                AdHocSettings.HiddenColumns = new string[0];
            }
        }
    }
}

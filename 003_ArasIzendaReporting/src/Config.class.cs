/*
 * Connects the AdHoc reporting engine to the server reached through InnovatorProxy. Report
 * definitions are loaded, listed, saved and deleted as SelfServiceReport items through AML
 * requests. Before a report set runs it gets language-specific columns, outer joins for foreign
 * properties, hidden permission filters and an optional context-item filter. Connection values
 * come from the request, the referrer query string or HttpContext.Items. Those values also form
 * the cache key under which one proxy per database, user, password and session is kept with a
 * sliding expiration. Text fields of report sets are escaped of angle brackets on load, save and
 * execute, and nearly every member needs a live HttpContext.Current.
 */
namespace Aras.Izenda.Reporting
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.Caching;
    using System.Xml;
    using System.Globalization;
    using System.Diagnostics.CodeAnalysis;

    using Aras.I18NUtils;

    using global::Izenda.AdHoc;
    using global::Izenda.AdHoc.Database;

    using SpecPropType = System.Collections.Generic.KeyValuePair<string, Aras.Izenda.Reporting.InnovatorAdHocSettings.Property>;

    /// <summary>
    /// AdHoc configuration hook: the engine calls the overrides here for storage, execution and
    /// data post-processing, and each of them goes through the InnovatorProxy property.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class Config : AdHocConfig
    {
        public const string SessionConfigKey = "ReportingInitializationConfig";

        public const string ReportItemTypeName = "SelfServiceReport";

        /// <summary>
        /// Names looked up through GetHttpVariable, so each can come from the request, the referrer
        /// query string or HttpContext.Items.
        /// </summary>
        public const string DatabaseParamName = "DATABASE";
        public const string UserParamName = "AUTHUSER";
        public const string PasswordParamName = "AUTHPASSWORD";

        /// <summary>
        /// ItemTypeModeParamName is copied into the saved extension; ItemIdParamName and
        /// ContextItemsParamName choose the context-item filter in PreExecuteReportSet.
        /// </summary>
        public const string ItemTypeModeParamName = "ITEMTYPEMODE";
        public const string ItemIdParamName = "ITEMID";
        public const string ContextItemsParamName = "CONTEXT_ITEM_IDS";
        public const string TestModeParamName = "TEST_MODE";
        public const string ClientUrl = "clienturl";

        /// <summary>
        /// Request keys whose values, when not blank, are unescaped and stored in the report
        /// extension's client data on save.
        /// </summary>
        public const string ClientDataSelectedItemTypesParamName = "client_data_selecteditemtypes";
        public const string InnovatorReportMetadataName = "InnovatorReportMetadata";

        /// <summary>
        /// These four values are both the proxy's login data and the parts of the proxy cache key.
        /// </summary>
        private string _innovatorDb;
        private string _innovatorUser;
        private string _innovatorPassword;
        private string _innovatorSession;
        /// <summary>
        /// Captured at construction, so later calls, the removal callback included, use the same
        /// cache without going back to HttpContext.Current.
        /// </summary>
        private Cache currentCache;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public Dictionary<string, string> ReportContextItemIds = new Dictionary<string, string>();

        /// <summary>
        /// Reads the connection values through GetHttpVariable; the session part is the
        /// ASP.NET_SessionId cookie value, or null when that cookie is missing.
        /// </summary>
        public Config()
        {
            _innovatorDb = GetHttpVariable(DatabaseParamName);
            _innovatorUser = GetHttpVariable(UserParamName);
            _innovatorPassword = GetHttpVariable(PasswordParamName);
            HttpCookie sessionCookie = HttpContext.Current.Request.Cookies["ASP.NET_SessionId"];
            _innovatorSession = sessionCookie != null ? sessionCookie.Value : null;
            currentCache = HttpContext.Current.Cache;
        }

        /// <summary>
        /// Takes the connection values as given, but still needs HttpContext.Current to reach the
        /// cache.
        /// </summary>
        public Config(string innovatorDb, string innovatorUser, string innovatorPassword, string innovatorSession)
        {
            _innovatorDb = innovatorDb;
            _innovatorUser = innovatorUser;
            _innovatorPassword = innovatorPassword;
            _innovatorSession = innovatorSession;
            currentCache = HttpContext.Current.Cache;
        }

        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        internal static InnovatorConfig InnovatorConfig { get { return InnovatorConfig.GetServerConfig(); } }

        /// <summary>
        /// Read again on every access. A missing or empty setting gives 15 minutes; a non-numeric
        /// value makes int.Parse throw FormatException.
        /// </summary>
        public static int MaxInactivityMinutes
        {
            get
            {
                string maxInactivity = InnovatorConfig.GetAppSetting("maxInactivityMinutes");

                return string.IsNullOrEmpty(maxInactivity) ? 15 : int.Parse(maxInactivity, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Decides whether a proxy that left the cache is logged out or put back. Any reason other
        /// than Expired, such as the explicit Remove in the InnovatorProxy getter, always logs out.
        /// On expiry the proxy's own inactivity is compared with the configured timeout. Example: a
        /// timeout of 15 minutes and an inactivity of 10 minutes re-add the proxy with a 5-minute
        /// sliding window, while an inactivity of 15 minutes or more logs it out.
        /// </summary>
        private void innovatorProxyRemovedFromCacheCallback(string key, object innovatorProxy, CacheItemRemovedReason reason)
        {
            InnovatorProxy proxy = (InnovatorProxy)innovatorProxy;

            TimeSpan inactivity = proxy.InactivityTimeSpan;
            TimeSpan timeout = TimeSpan.FromMinutes(Config.MaxInactivityMinutes);

            if (inactivity >= timeout || reason != CacheItemRemovedReason.Expired)
            {
                proxy.Logout();
                
                return;
            }
            else if (inactivity < timeout)
            {
                timeout = timeout.Subtract(inactivity);
            }

            // Re-adds under the same key with the remaining time as the new sliding window, so the
            // callback runs again when that window ends.
            this.addInnovatorProxyToCache(key, innovatorProxy, timeout);
        }

        internal string getInnovatorProxyCacheKey()
        {
            // Upper-casing means the four values are compared without regard to case: connection
            // values that differ only in letter case share one cached proxy.
            return string.Format(CultureInfo.InvariantCulture, "innovator:{0};{1};{2};{3}", _innovatorDb, _innovatorUser, _innovatorPassword, _innovatorSession).ToUpperInvariant();
        }

        private void addInnovatorProxyToCache(string key, object innovatorProxy, TimeSpan slidingExpiration)
        {
            // Cache.Add leaves an existing entry under the same key in place, which is why the
            // getter removes the old entry before adding a replacement.
            currentCache.Add(key, innovatorProxy, null, Cache.NoAbsoluteExpiration, slidingExpiration, CacheItemPriority.High, innovatorProxyRemovedFromCacheCallback);
        }

        public InnovatorProxy InnovatorProxy
        {
            get
            {
                // A header value is preferred over a query-string value for both the locale and
                // the time zone name.
                string key = getInnovatorProxyCacheKey();
                string locale = (HttpContext.Current.Request.Headers["LOCALE"] ?? HttpContext.Current.Request.QueryString["LOCALE"]);
                string timezoneName = (HttpContext.Current.Request.Headers["TIMEZONE_NAME"] ?? HttpContext.Current.Request.QueryString["TIMEZONE_NAME"]);

                var innovatorProxyObject = currentCache[key];

                InnovatorProxy innovatorProxy;
                // No cached proxy: a new one is created with the current locale and time zone and
                // cached with the full inactivity timeout as its sliding window.
                if (innovatorProxyObject == null)
                {
                    innovatorProxy = new InnovatorProxy(InnovatorConfig.GetInnovatorServerUrl(), this._innovatorDb, this._innovatorUser, this._innovatorPassword, this._innovatorSession, Config.MaxInactivityMinutes, locale, timezoneName);
                    addInnovatorProxyToCache(key, innovatorProxy, TimeSpan.FromMinutes(Config.MaxInactivityMinutes));
                }
                else
                {
                    innovatorProxy = (InnovatorProxy)innovatorProxyObject;
                    bool localeChanged = !string.Equals(innovatorProxy.Locale, locale);
                    bool timezoneNameChanged = !string.Equals(innovatorProxy.TimeZoneName, timezoneName);

                    // The proxy is replaced only when the locale or time zone changed and the new
                    // locale is not blank. A change to a blank locale keeps the cached proxy and
                    // its old settings.
                    if (localeChanged || timezoneNameChanged)
                    {
                        if (!string.IsNullOrWhiteSpace(locale))
                        {
                            // Removing the entry fires the removal callback with reason Removed,
                            // so the old proxy is logged out before the new one is cached.
                            currentCache.Remove(key);
                            innovatorProxy = new InnovatorProxy(InnovatorConfig.GetInnovatorServerUrl(), this._innovatorDb, this._innovatorUser, this._innovatorPassword, this._innovatorSession, Config.MaxInactivityMinutes, locale, timezoneName);
                            addInnovatorProxyToCache(key, innovatorProxy, TimeSpan.FromMinutes(Config.MaxInactivityMinutes));
                        }
                    }
                }
                return innovatorProxy;
            }
        }

        /// <summary>
        /// Filled on first access and then kept for the lifetime of the app domain.
        /// </summary>
        private static bool? _inDebug;

        public static bool InDebug
        {
            get
            {
                if (_inDebug == null)
                {
                    _inDebug = InnovatorConfig.GetInDebug();
                }

                return _inDebug.Value;
            }
        }

        /// <summary>
        /// Accepts one or more 32-digit hex ids, each optionally wrapped in single quotes and
        /// followed by a comma, in any letter case. Example: two quoted ids joined by a comma
        /// match, a trailing comma still matches, and an empty string or any other character fails.
        /// </summary>
        public static readonly Regex ItemIdsPattern =
            new Regex(@"^('?[A-F0-9]{32}'?,?)+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        internal static string GetInnovatorDbConnectionString()
        {
            // Takes the database name from the current request through GetHttpVariable, not from
            // an instance's stored value.
            return InnovatorConfig.GetInnovatorDbConnectionString(Config.GetHttpVariable(Config.DatabaseParamName));
        }

        public static string SerializeToJson(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Serializes with the runtime type of the value, not the declared object type.
            return Utility.SerializeDataToJsonString(value, value.GetType());
        }

        /// <summary>
        /// Copies only the join condition columns and the right alias of each joined table into the
        /// client model; join type and table names are not carried over.
        /// </summary>
        public static JoinedTablesClientModel GetClientJoinedTables(ReportSet rs)
        {
            if (rs == null)
            {
                throw new ArgumentNullException("rs");
            }

            JoinedTablesClientModel joinedTables = new JoinedTablesClientModel 
            { 
                JoinedTables = new List<JoinedTableClientModel>() 
            };

            for (int i = 0; i < rs.JoinedTables.Count; i++)
			{
                global::Izenda.AdHoc.JoinedTable j = rs.JoinedTables[i];
                joinedTables.JoinedTables.Add(new JoinedTableClientModel 
                { 
                    LeftConditionColumn = j.LeftConditionColumn, 
                    RightAlias = j.RightAlias, 
                    RightConditionColumn = j.RightConditionColumn, 
                    RightConditionTable = j.RightConditionTable 
                });
            }

            return joinedTables;
        }

        [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
        public static string InnovatorClientUrl
        {
            get
            {
                // The first source is the referrer cut before its "/Modules/" segment: a referrer
                // whose path contains that segment yields everything in front of it.
                string alternateUrl = null;

                if (HttpContext.Current.Request != null && HttpContext.Current.Request.UrlReferrer != null)
                {
                    alternateUrl = HttpContext.Current.Request.UrlReferrer.ToString();
                }

                int startIndex = string.IsNullOrEmpty(alternateUrl) ? -1 : alternateUrl.IndexOf("/Modules/", StringComparison.OrdinalIgnoreCase);

                // With no referrer, or no "/Modules/" in it, the CLIENTURL request variable is
                // used instead.
                alternateUrl = startIndex < 0 ? HttpContext.Current.Request["CLIENTURL"] : alternateUrl.Substring(0, startIndex);

                if (string.IsNullOrEmpty(alternateUrl))
                {
                    // Last fallback: the first referrer query pair whose text contains CLIENTURL
                    // (case-sensitive), taking the part after its first '=' and URL-decoding it.
                    // The result is null when there is no referrer or no such pair.
                    alternateUrl = HttpUtility.UrlDecode((HttpContext.Current.Request.UrlReferrer?.Query.Split('&').FirstOrDefault(item => item.Contains("CLIENTURL")))?.Split('=')[1]);
                }

                return alternateUrl;
            }
        }

        /// <summary>
        /// Looks up a value in three places, in order: the combined request collection (query
        /// string, form, cookies, server variables), then the referrer's query string, then
        /// HttpContext.Items. A blank value in the first two places counts as missing. The Items
        /// value is returned as is, so it may be null, and a non-string value there makes the cast
        /// throw.
        /// </summary>
        public static string GetHttpVariable(string name)
        {
            Trace.WriteLine("GetHttpVariable");
            string http = HttpContext.Current.Request[name];
            if (!string.IsNullOrWhiteSpace(http)) return http;

            //try to parse from UrlReferrer
            Uri urlReferrer = HttpContext.Current.Request.UrlReferrer;
            if (urlReferrer != null)
            {
                http = HttpUtility.ParseQueryString(urlReferrer.Query).Get(name);
                if (!string.IsNullOrWhiteSpace(http)) return http;
            }

            http = (string)HttpContext.Current.Items[name];
            return http;
        }

        internal static void AddForeignProperties(ReportSet reportSet)
        {
            Trace.WriteLine("AddForeignProperties");
            // Cached map from column name to "sourceColumn|rightConditionColumn"; fields whose
            // column name is not a key are left untouched.
            var cachedDic = ((Driver)AdHocContext.Driver).GetCacheOrCreate<Dictionary<string, string>>(Driver.ForeignPropsKey);

            foreach (var repKey in reportSet.Reports)
            {
                foreach (global::Izenda.AdHoc.Field field in reportSet.Reports[repKey.ToString()].Fields)
                {
                    string columnName = field.ColumnName;
                    if (!cachedDic.ContainsKey(columnName)) continue;

                    string[] linkProps = cachedDic[columnName].Split('|');

                    // The field is pointed at the source column before the join is built, so the
                    // select refers to the table being joined in.
                    field.ColumnSql = linkProps[0];

                    // Adds an outer join from the source column's table on its [ID] to the field's
                    // right condition column under the field's alias table. A join is added for
                    // every matching field, with no check for an equal join already present.
                    string leftTable = Driver.GetTableNameFromColumnName(linkProps[0]);
                    var join = new JoinedTable
                    {
                        TableName = leftTable,
                        Alias = "",
                        RightAlias = field.AliasTable,
                        JoinType = JoinType.OuterJoin,
                        RightConditionColumn = linkProps[1],
                        LeftConditionColumn = leftTable + ".[ID]",
                    };

                    reportSet.JoinedTables.Add(join);
                    Trace.WriteLine("reportSet.SQL: " + reportSet.SQL);

                    // The description becomes a quoted SQL alias, so single quotes are doubled: a
                    // description of Owner's name becomes 'Owner''s name'.
                    string fieldAlias = (field.Description ?? string.Empty).Replace("'", "''");

                    if (!string.IsNullOrEmpty(join.Alias))
                    {
                        var tableColumnPair = field.ColumnSql.Split('.');
                        field.ColumnSql = string.Format(CultureInfo.InvariantCulture, @"[{0}].{1} AS '{2}'", join.Alias, tableColumnPair[2], fieldAlias);
                    }
                    else
                    {
                        field.ColumnSql = string.Format(CultureInfo.InvariantCulture, @"{0} AS '{1}'", field.ColumnSql, fieldAlias);
                    }
                }
            }
        }

        /// <summary>
        /// Runs just before a report set executes and rewrites it in a fixed order: escape, resolve
        /// context ids, switch language columns, add foreign joins, then add filters per report.
        /// Foreign joins are added before the filter loop, so their tables receive permission
        /// filters too. The base call runs before the null check, so the base method also receives
        /// a null report set.
        /// </summary>
        public override void PreExecuteReportSet(ReportSet reportSet)
        {
            Trace.WriteLine("PreExecuteReportSet");
            base.PreExecuteReportSet(reportSet);

            if (reportSet == null) return;

            // server route, where XSS processing should be turned off
            RemoveXssVulnerables(reportSet, false);

            // the context item ids are taken from the request, or from ReportContextItemIds for the current item,
            // and are dropped unless they form a list of item ids
            string contextItemsHttpVar = GetHttpVariable(ContextItemsParamName);

            string itemId = GetHttpVariable(ItemIdParamName);

            // The fallback to ReportContextItemIds applies only when the request has no context
            // ids and the item id is a known key.
            if (string.IsNullOrWhiteSpace(contextItemsHttpVar) && !string.IsNullOrEmpty(itemId) && ReportContextItemIds.ContainsKey(itemId))
            {
                contextItemsHttpVar = ReportContextItemIds[itemId];
            }

            // A list that fails ItemIdsPattern is discarded, so no context filter is added instead
            // of inserting the raw text into SQL.
            if (!string.IsNullOrWhiteSpace(contextItemsHttpVar) && !ItemIdsPattern.IsMatch(contextItemsHttpVar))
            {
                contextItemsHttpVar = null;
            }

            ApplyLanguage(reportSet);

            AddForeignProperties(reportSet);

            // The extension can mark individual reports to skip permission filters; with no
            // extension, every report gets them.
            ReportSetExtension extension = ReportSetExtension.Load(InnovatorProxy, reportSet);

            for (int reportIdx = 0; reportIdx < reportSet.Reports.Count; reportIdx++)
            {
                Report report = reportSet.Reports[reportIdx];
                // Snapshot taken before anything is added; the duplicate checks below compare
                // against filters the report already had, so running the same set again does not
                // stack identical filters.
                List<Filter> existingFilters = report.Filters.Cast<Filter>().ToList();

                //add permission filters
                if (extension == null || !extension.SkipPermissions(report.Name))
                {
                    report.Filters.AddRange(GetPermissionFilters(InnovatorProxy, report, existingFilters) as System.Collections.ICollection);
                }

                //apply record filtering (if configured)
                string contextItemsFilterSql = reportSet.JoinedTables.Count > 0
                    ? Utility.FormatInvariant("{0}.[ID] in ({1})", reportSet.JoinedTables[0].TableName, contextItemsHttpVar)//ugly, but is left in sake of backward-compatibility
                    : "";

                if (
                    !string.IsNullOrWhiteSpace(contextItemsHttpVar) 
                    && reportSet.JoinedTables.Count > 0 
                    && !existingFilters.Any(f => Utility.EqualsInvariant(f.SqlOverride, contextItemsFilterSql))
                    )
                {
                    report.Filters.Add(new Filter { Hidden = true, Column = "ID", SqlOverride = contextItemsFilterSql });
                }
            }
        }

        internal void ApplyLanguage(ReportSet reportSet)
        {
            // An empty language suffix from the session leaves every field as it is.
            string langSuffix = InnovatorProxy.getI18NSessionContext().GetLanguageSuffix();
            if (!string.IsNullOrEmpty(langSuffix))
            {
                ApplyLanguage(reportSet, langSuffix);
            }
        }

        /// <summary>
        /// applies language to all fields of ml_string type
        ///
        /// request for Get fields test is used, because fields with SQL override can't be set to ml_string
        /// </summary>
        internal static void ApplyLanguage(ReportSet reportSet, string langSuffix)
        {
            Driver driver = (Driver)AdHocContext.Driver;

            // Fields of every report are gathered first so the ml_string match runs once over the
            // whole set.
            List<global::Izenda.AdHoc.Field> fields = new List<global::Izenda.AdHoc.Field>();
            foreach (string reportKey in reportSet.Reports)
            {
                foreach (global::Izenda.AdHoc.Field field in reportSet.Reports[reportKey].Fields)
                {
                    fields.Add(field);
                }
            }
            var specProps = driver.GetCacheOrCreate<Dictionary<string, InnovatorAdHocSettings.Property>>(Driver.SpecPropsKey);

            // When the cached property map is missing or empty, metadata is fetched from the
            // driver for this call.
            if (specProps == null || specProps.Count == 0)
            {
                specProps = driver.GetAdHocReportingMetadata();
            }

            var mlStrFields = fields.Where(field => specProps.Any(kvp => kvp.Key.EqualsInvariant(field.ColumnName) && kvp.Value.DataType.EqualsInvariant("ml_string")));

            if (!mlStrFields.Any()) return;

            foreach (global::Izenda.AdHoc.Field field in mlStrFields)
            {
                var columnName = field.ColumnName;
                var cleanTableName = Driver.GetTableNameFromColumnName(columnName);
                Table table = driver.DatabaseSchema.Tables[cleanTableName];
                var baseColumns = driver.GetBaseColumns(cleanTableName).ToList();
                baseColumns.ForEach(c => c.Table = table);

                // Builds the localized column name by dropping the closing bracket and appending
                // the suffix. Example: "[T].[NAME]" with suffix "_X" gives "[T].[NAME_X]".
                string newColName = Utility.FormatInvariant("{0}{1}]", columnName.Substring(0, columnName.Length - 1), langSuffix);
                bool hasColFullName = false;
                // A NullReferenceException while reading FullName leaves hasColFullName false, so
                // the field keeps its original column.
                try
                {
                    hasColFullName = baseColumns.Any() && !string.IsNullOrEmpty(baseColumns.First().FullName);
                }                
                catch (NullReferenceException) { }

                // The field is switched only when the table really has a column with the localized
                // name; otherwise it keeps the base-language column.
                if (hasColFullName && baseColumns.Any(c => c.FullName.EqualsInvariant(newColName)))
                {
                    field.ColumnSql = newColName;
                }
            }
        }

        /// <summary>
        /// Produces one hidden filter per joined table, using the SQL the server returns for that
        /// table. A clause equal to an existing filter, or to one already produced, is skipped, so
        /// two joins to the same table yield one filter. allowNulls comes from the joined-table
        /// collection and applies to every table.
        /// </summary>
        internal static IEnumerable<Filter> GetPermissionFilters(InnovatorProxy cco, Report r, List<Filter> existingFilters)
        {
            List<Filter> result = new List<Filter>();

            bool allowNulls = r.ParentReportSet.JoinedTables.AllowNulls;

            foreach (JoinedTable table in r.ParentReportSet.JoinedTables)
            {
                string sql = GetPermissionsClause(cco, Driver.GetLastNamePart(table.DbTable.SqlName), allowNulls);

                if (!existingFilters.Any(f => Utility.EqualsInvariant(f.SqlOverride, sql)) && !result.Any(f => Utility.EqualsInvariant(f.SqlOverride, sql)))
                {
                    result.Add(new Filter { Column = table.DbTable.SqlName + ".[PERMISSION_ID]", SqlOverride = sql, Hidden = true });
                }
            }

            return result;
        }

        internal static string GetPermissionsClause(InnovatorProxy inn, string tableName, bool allowNulls)
        {
            // Calls the server method GetPermissionsClause; allow_nulls is sent as "true" or left
            // empty, and the returned item's sql property is the clause.
            return inn.applyMethod("GetPermissionsClause", Utility.FormatInvariant("<tablename>{0}</tablename><allow_nulls>{1}</allow_nulls>", tableName, allowNulls ? "true" : "")).getProperty("sql");
        }
        
        /// <summary>
        /// The schema argument is not used; loading always goes through the AML-based overload.
        /// </summary>
        public override ReportSet LoadReportSet(ReportInfo reportInfo, DatabaseSchema schema)
        {
            return LoadReportSet(reportInfo);
        }

        private static string GetReportSetAml(ReportInfo reportInfo, string action)
        {
            // Builds a one-item AML request for the report item, with the id taken from reportInfo
            // and the given action.
            return Utility.FormatInvariant("<AML><Item type=\"{0}\" id=\"{1}\" action=\"{2}\" /></AML>", ReportItemTypeName, Utility.GetReportId(reportInfo), action);
        }

        /// <summary>
        /// Returns null when the server returns nothing, an error, or more than one item; otherwise
        /// returns the single item.
        /// </summary>
        public Aras.IOM.Item LoadReportItemById(string id)
        {
            Trace.WriteLine("LoadReportItemById");
            Aras.IOM.Item item = InnovatorProxy.newItem(ReportItemTypeName, "get");
            item.setID(id);
            Aras.IOM.Item result = item.apply();
            if (!result.isEmpty() && !result.isError() && !result.isCollection()) return result;
            return null;
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public ReportSet LoadReportSet(ReportInfo reportInfo)
        {
            Trace.WriteLine(Utility.FormatInvariant("===== Enter LoadReportSet {0} {1}", Utility.GetReportId(reportInfo), Utility.GetKeyedName(reportInfo) ?? "null"));
            HttpContextFixerSelfTest();
            bool exceptionThrown = false;
            try
            {
                
                string itemId = Utility.GetReportId(reportInfo);
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    // specific for Izenda calls where sometimes it asks report info for null
                    throw new Exception("Failed getting report item id");
                }
                Aras.IOM.Item reportItem = InnovatorProxy.applyAML(GetReportSetAml(reportInfo, "get"));

                if (reportItem == null || reportItem.isEmpty())
                {
                    return null;
                }

                string definitionXml = reportItem.getProperty("definition");
                if (definitionXml == null) return null;
 
                ReportSet rs = new ReportSet();
                rs.ReadXml(definitionXml);

                //extension loading
                rs.SetVolatileOption(ReportSetExtension.DictionaryKey, ReportSetExtension.Load(InnovatorProxy, rs));

                // The item id is appended in parentheses unless the title already contains it, the
                // same rule ListReports uses, so names from both places match.
                rs.ReportName = rs.Title;
                if (rs.ReportName.IndexOf(itemId, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    rs.ReportName += Utility.FormatInvariant(" ({0})", itemId);
                }
                rs.ReportCategory = "";
                RemoveXssVulnerables(rs, false);
                return rs;
            }
            catch
            {
                // The flag only feeds the exit trace; the bare throw keeps the original stack.
                exceptionThrown = true;
                throw;
            }
            finally
            {
                Trace.WriteLine("Exit LoadReportSet " + exceptionThrown);
            }
        }

        private static void HttpContextFixerSelfTest()
        {
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public override void DeleteReportSet(ReportInfo reportInfo)
        {
            Trace.WriteLine(Utility.FormatInvariant("===== Enter DeleteReportSet {0} {1}", Utility.GetReportId(reportInfo), Utility.GetKeyedName(reportInfo) ?? "null"));
            // Deletes the report item whose id is taken from reportInfo; the call does not check
            // the server's reply.
            InnovatorProxy.applyAML(GetReportSetAml(reportInfo, "delete"));
        }

        public override void DeleteTemplate(string fullReportSetName)
        {
            // this method seems to be unused in the stock sample project
        }

        /// <summary>
        /// Selects only the name and the locker, which is all IsItemLocked needs.
        /// </summary>
        private Aras.IOM.Item GetReportItem(string itemId)
        {
            Aras.IOM.Item reportItem = InnovatorProxy.newItem(Config.ReportItemTypeName, "get");
            reportItem.setProperty("select", "name,locked_by_id");
            reportItem.setID(itemId);
            return reportItem.apply();
        }

        /// <summary>
        /// A non-empty locked_by_id means someone holds the lock; SaveReportSet uses this to choose
        /// its AML action.
        /// </summary>
        private bool IsItemLocked(string itemId)
        {
            Aras.IOM.Item reportItem = GetReportItem(itemId);
            return !string.IsNullOrEmpty(reportItem.getProperty("locked_by_id"));
        }

        /// <summary>
        /// Turns every SelfServiceReport item into a ReportInfo, parsing the creation and
        /// modification dates from their stored text.
        /// </summary>
        public override ReportInfo[] ListReports()
        {
            var reportsItem = InnovatorProxy.applyAML(Utility.FormatInvariant("<AML><Item type='{0}' action='get' select='name,created_on,modified_on'/></AML>", Config.ReportItemTypeName));
            var reportInfoList = new List<ReportInfo>();
            
            for (int i = 0; i < reportsItem.getItemCount(); i++)
            {
                var reportItem = reportsItem.getItemByIndex(i);

                var reportInfo = new ReportInfo()
                {
                    CreatedDate = DateTimeConverter.ParseFromLocal(null, reportItem.getProperty("created_on")),
                    Name = reportItem.getProperty("name"),
                    ModifiedDate = DateTimeConverter.ParseFromLocal(null, reportItem.getProperty("modified_on")),
                };

                // The same id suffix rule as LoadReportSet, so a listed name and a loaded
                // ReportName agree.
                if (reportInfo.Name.IndexOf(reportItem.getID(), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    reportInfo.Name += Utility.FormatInvariant(" ({0})", reportItem.getID());
                }

                reportInfoList.Add(reportInfo);
            }

            return reportInfoList.ToArray();
        }

        public override string LoadTemplate(string fullReportSetName)
        {
            // this method seems to be unused in the stock sample project
            return null;
        }

        /// <summary>
        /// Appends the element to the first child of the document element, the Item element of the
        /// AML request. The CDATA section keeps XML content as text instead of nested markup, and
        /// LoadXml must already have run.
        /// </summary>
        static void AppendCData(XmlDocument xmlRequest, string nodeName, string cdata)
        {
            XmlNode node = xmlRequest.CreateNode(XmlNodeType.Element, nodeName, null);
            node.AppendChild(xmlRequest.CreateCDataSection(cdata));
            xmlRequest.DocumentElement.ChildNodes[0].AppendChild(node);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        public override void SaveReportSet(ReportInfo reportInfo, ReportSet reportSet)
        {
            RemoveXssVulnerables(reportSet, false);

            string itemId = Utility.GetReportId(reportInfo);

            if (string.IsNullOrEmpty(itemId))
            {
                // Definition was not obtained by non-empty id. No reason to save it back.
                // It is Izenda action which breaks Aras.innovator report.
                // see also IR-009773
                return;
            }

            Trace.WriteLine(Utility.FormatInvariant("===== Enter SaveReportSet {0} {1}", itemId, Utility.GetKeyedName(reportInfo) ?? "null"));
            HttpContextFixerSelfTest();
            XmlDocument xmlRequest = InnovatorProxy.newXMLDocument();
            // The action depends on the lock: a locked item gets "update", an unlocked one gets
            // "edit".
            xmlRequest.LoadXml(GetReportSetAml(reportInfo, IsItemLocked(itemId) ? "update" : "edit"));
            // The id is set before WriteXml so the stored definition carries it.
            reportSet.ReportID = itemId;
            AppendCData(xmlRequest, "definition", reportSet.WriteXml());
            using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
            using (XmlTextWriter xWriter = new XmlTextWriter(sw))
            {
                // Starts from the extension kept at load time, or from a new one, and makes sure
                // client data exists before any of it is overwritten.
                ReportSetExtension ext = (ReportSetExtension)reportSet.GetVolatileOption(ReportSetExtension.DictionaryKey) ?? new ReportSetExtension();
                if (ext.ClientData == null)
                {
                    ext.ClientData = new ClientReportSetData();
                }

                string clientDataSelectedItemTypes = HttpContext.Current.Request[ClientDataSelectedItemTypesParamName];
                string clientDataInnovatorReportMetadata = HttpContext.Current.Request[InnovatorReportMetadataName];

                if (!string.IsNullOrWhiteSpace(clientDataSelectedItemTypes))
                {
                    ext.ClientData.SelectedItemTypes = Uri.UnescapeDataString(clientDataSelectedItemTypes);
                }

                if (!string.IsNullOrWhiteSpace(clientDataInnovatorReportMetadata))
                {
                    ext.ClientData.InnovatorReportMetadata = Uri.UnescapeDataString(clientDataInnovatorReportMetadata);
                }
                
                // Always overwritten from the request, even when that value is null.
                ext.ClientData.ItemTypeMode = HttpContext.Current.Request[Config.ItemTypeModeParamName];
                // The serialized extension is written into the StringWriter, and its text becomes
                // the extension CDATA.
                ReportSetExtension.ReportExtensionsSerializer.WriteObject(xWriter, ext);
                AppendCData(xmlRequest, "extension", sw.ToString());
            }
            InnovatorProxy.applyAML(xmlRequest.OuterXml);
        }

        /// <summary>
        /// Escapes the set's description, title, header and footer, its filter logic text, each
        /// field description and each report title. The filter logic sits in the private field
        /// "_filterLogicValue" of FilterCollection and is reached through reflection, so this
        /// method depends on that field existing and holding a non-null value.
        /// </summary>
        public static void RemoveXssVulnerables(ReportSet reportSet, bool unpack)
        {
            if (reportSet == null)
            {
                return;
            }

            reportSet.Description = GetHTMLUnescaped(reportSet.Description, unpack);
            reportSet.Title = GetHTMLUnescaped(reportSet.Title, unpack);
            reportSet.Header = GetHTMLUnescaped(reportSet.Header, unpack);
            reportSet.Footer = GetHTMLUnescaped(reportSet.Footer, unpack);

            System.Reflection.FieldInfo fInfo = typeof(FilterCollection).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .FirstOrDefault(x => x.Name == @"_filterLogicValue");

            fInfo.SetValue(reportSet.Filters, GetHTMLUnescaped(fInfo.GetValue(reportSet.Filters).ToString(), unpack));

            foreach (Report report in reportSet.Reports.AllValues)
            {
                foreach (global::Izenda.AdHoc.Field field in report.Fields)
                {
                    if (field != null)
                    {
                        field.Description = GetHTMLUnescaped(field.Description, unpack);
                    }
                }

                report.Title = GetHTMLUnescaped(report.Title, unpack);
            }
        }

        /// <summary>
        /// Always turns '&lt;' and '&gt;' into entities and replaces double quotes with spaces.
        /// revert=true then turns those entities into %3C and %3E; revert=false turns %3C and %3E
        /// back into entities. Example with false: a&lt;b%3Ec" becomes a&amp;lt;b&amp;gt;c followed
        /// by a space. With false, a second call leaves the result unchanged, which matters because
        /// the method runs on load, save and execute. Null or blank input is returned as is.
        /// </summary>
        public static string GetHTMLUnescaped(string str, bool revert)
        {
            // first, escape html tags
            str = string.IsNullOrWhiteSpace(str) ? str : str.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", " ");

            if (revert)
            {
                return string.IsNullOrWhiteSpace(str) ? str : str.Replace("&lt;", "%3C").Replace("&gt;", "%3E");
            }

            return string.IsNullOrWhiteSpace(str) ? str : str.Replace("%3C", "&lt;").Replace("%3E", "&gt;");
        }

        public override void SaveTemplate(string fullReportSetName, string template)
        {
            // this method seems to be unused in the sample
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public void LoadHelp()
        {
            Aras.IOM.Item reports = InnovatorProxy.applyAML("<AML><Item type='SelfServiceReportHelp' select='context_key, rich_help_text' action='get'/></AML>");
            for (int i = 0; i < reports.getItemCount(); i++)
            {
                var itemReport = reports.getItemByIndex(i);
                global::Izenda.AdHoc.AdHocSettings.HelpText[itemReport.getProperty("context_key")] = itemReport.getProperty("rich_help_text");
            }
        }

        /// <summary>
        /// Returns current user access rights for report (id of report available)
        /// Retrieves identity list by invoking Method item.
        /// Searches for SelfServiceReportShared andIt will look for sharing settings where the Source ID (SSVC: (SelfServiceReportShared.source_id)) matches the current report,
        /// and the Related ID (SSVC: (SelfServiceReportShared.related_id)) matches a valid item from the identity list.
        /// When there are multiple rows, use the value in the access_rights property for the highest weighting:
        /// 01 Locked
        /// 02 View Only
        /// 03 Read Only
        /// 04 Full
        /// </summary>
        public string GetAccessRightsByReportId(string id)
        {
            // The server method returns the current user's identities, and their ids become a
            // quoted, comma-separated list for the where clause. With no identities, Aggregate
            // throws InvalidOperationException.
            Aras.IOM.Item queryServerIdentities = this.InnovatorProxy.newItem("Method", "GetCurrentUserIdentities");
            queryServerIdentities = queryServerIdentities.apply();

            var stringItems = new List<string>();
            for (int i = 0; i < queryServerIdentities.getItemCount(); i++)
            {
                string identityId = queryServerIdentities.getItemByIndex(i).getID();
                stringItems.Add("'" + identityId + "'");
            }
            string identityIdList = stringItems.Aggregate((i, j) => i + "," + j);

            // Single quotes in the report id are doubled because the id is placed inside a quoted
            // SQL literal.
            string safeId = (id ?? string.Empty).Replace("'", "''");

            Aras.IOM.Item qCurrentSRShared = this.InnovatorProxy.newItem("SelfServiceReportSharedWith", "get");
            qCurrentSRShared.setAttribute("select", "related_id,access_rights");
            qCurrentSRShared.setAttribute("where", string.Format(CultureInfo.InvariantCulture, @"SOURCE_ID='{1}' AND RELATED_ID in ({0})", identityIdList, safeId));

            Aras.IOM.Item related_ids = qCurrentSRShared.apply();
            int maxWeight = -1;

            // With several matching rows, the value with the highest getWeight wins. Example: rows
            // readonly and full give full. Values getWeight does not know score -1, so if every
            // row is unknown the result is an empty string.
            if (related_ids != null && related_ids.getItemCount() > 1)
            {
                string bestWeightValueRes = "";
                for (int i = 0; i < related_ids.getItemCount(); i++)
                {
                    string accessRights = related_ids.getItemByIndex(i).getProperty("access_rights");
                    int curWeight = getWeight(accessRights);
                    if (curWeight > maxWeight)
                    {
                        bestWeightValueRes = accessRights;
                        maxWeight = curWeight;
                    }
                }
                return bestWeightValueRes;
            }
            
            // Exactly one row returns its value unweighted; no row at all returns "full".
            if (related_ids.getItemCount() == 1)
            {
                return related_ids.getProperty("access_rights");
            }
            else
            {
                return "full";
            }
        }

        /// <summary>
        /// Exact, case-sensitive match; any other text scores -1, below every known value.
        /// </summary>
        private static int getWeight(string value)
        {
            switch (value)
            {
                case "locked":
                    return 0;
                case "viewonly":
                    return 1;
                case "readonly":
                    return 2;
                case "full":
                    return 3;
                default:
                    return -1;
            }
        }

        private void SetCorrectCurrentCulture()
        {
            // The culture comes from the session locale; an unknown culture name makes the
            // CultureInfo constructor throw.
            CultureInfo locale = new CultureInfo(InnovatorProxy.getI18NSessionContext().GetLocale());
            if (locale.Name != System.Threading.Thread.CurrentThread.CurrentCulture.Name)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = locale;
                System.Threading.Thread.CurrentThread.CurrentUICulture = locale;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public override void ProcessDataSet(System.Data.DataSet ds, string reportPart)
        {
            // Post-processes result tables only when there is a report part and a report id.
            // Without a current report set, a report of that name, or any table, it also returns
            // without changes.
            if (String.IsNullOrWhiteSpace(reportPart) || Utility.GetReportInfoReportId(null) == null)
                return;

            Driver driver = (Driver)AdHocContext.Driver;
            ReportSet rs = AdHocContext.CurrentReportSet;

            Report report;
            if (rs == null || (report = rs[reportPart]) == null || ds.Tables.Count == 0)
                return;

            Aras.IOM.I18NSessionContext context = InnovatorProxy.getI18NSessionContext();

            // adding this function prevent showing interval data
            SetCorrectCurrentCulture();

            foreach (System.Data.DataTable t in ds.Tables)
            {
                driver.PostProcessData(t, report, context);
            }
        }

        /// <summary>
        /// Loads every listed report in full, one server request each, and skips those that come
        /// back null. An exception from LoadReportSet stops the whole listing.
        /// </summary>
        public override Dictionary<ReportInfo, ReportSet> FilteredListReportsDictionary()
        {
            Dictionary<ReportInfo, ReportSet> d = new Dictionary<ReportInfo, ReportSet>();
            foreach (ReportInfo ri in ListReports())
            {
                ReportSet rs = LoadReportSet(ri);
                if (rs != null)
                    d.Add(ri, rs);
            }
            return d;
        }
        /// <summary>
        /// The overrides below only forward to the base class.
        /// </summary>
        public override void PreLoadReportSet(string name)
        {
            base.PreLoadReportSet(name);
        }

        public override ReportSet LoadReportSet(string reportName)
        {
            return base.LoadReportSet(reportName);
        }
        public override void SaveReportSet(string reportName, ReportSet reportSet)
        {
            base.SaveReportSet(reportName, reportSet);
        }

        public override string GetReportIDByName(string fullReportName)
        {
            return base.GetReportIDByName(fullReportName);
        }
        public override string GetReportNameById(string id)
        {
            return base.GetReportNameById(id);
        }
        public override ReportInfo[] FilteredListReports()
        {
            return base.FilteredListReports();
        }
	}
}

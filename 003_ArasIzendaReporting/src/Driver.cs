/*
 * Adapts the reporting engine's MS SQL driver to the Innovator database and reshapes what it
 * returns for display. Schema calls (GetColumns, GetConstraints, ExctractSchema) trim base columns
 * to known item-type properties, register per-language labels and add foreign-property columns
 * found by a SQL join, recording each foreign-to-source mapping in a shared dictionary. Data calls
 * rewrite the generated SQL for permission filters and multilingual columns, rename result
 * columns, and PostProcessData then turns special typed values into HTML and localizes dates and
 * numbers. Metadata is cached at application or per-user session level, user settings per Driver
 * instance, and RefreshDatabaseSchemaIfNeeded drops these caches whenever the server's item-type
 * timestamp changes. FormattedCoefficient drives private methods of the engine's Field class by
 * reflection to parse and validate calculated-field expressions before GenerateCommand builds SQL.
 */
using System;
using Izenda.AdHoc;
using System.Xml;
using System.Data;
using Izenda.AdHoc.Database;
using Aras.IOM;
using System.Collections.Generic;
using Aras.IOME;
using System.Web;
using System.Globalization;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Caching;

namespace Aras.Izenda.Reporting
{
	using System.Diagnostics.CodeAnalysis;

	/// <summary>
	/// AdHoc MS SQL database driver.
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
	[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
	public class Driver : MSSQLDriver
	{
		/// <summary> The key to store (in cache) the time of the last synchronization of schema.
		/// </summary>
		public string ssrSyncDateKeyWithConnection
		{
			// Add ConnectionString to avoid the issue with the second application instance (db's are different in the second application).
			get { return ssrSyncDateKey + "_" + ConnectionString; }
		}

		/// <summary>
		/// Asks the server method GetItemTypesLastUpdate for the current timestamp and resyncs only
		/// when no timestamp is cached for this connection string or the cached one differs by
		/// ordinal comparison, so an unchanged server costs one method call and no schema work.
		/// </summary>
		public void RefreshDatabaseSchemaIfNeeded()
		{
			string newTimeStamp = config.InnovatorProxy.applyMethod("GetItemTypesLastUpdate", "").getResult();
			object ssrSyncDate = HttpRuntime.Cache.Get(ssrSyncDateKeyWithConnection);

			if (ssrSyncDate == null || !newTimeStamp.Equals((string)ssrSyncDate, StringComparison.Ordinal))
			{
				ResyncSsrWithInnovator(newTimeStamp);
			}
		}

		/// <summary>
		/// Clears the special-property map and the engine's schema cache first, then records the
		/// timestamp with no expiration. Remove must come before Add because Cache.Add leaves an
		/// existing entry in place instead of replacing it.
		/// </summary>
		public void ResyncSsrWithInnovator(string itemTypesLastUpdate)
		{
			RefreshSchema();
			HttpRuntime.Cache.Remove(ssrSyncDateKeyWithConnection);
			HttpRuntime.Cache.Add(ssrSyncDateKeyWithConnection, itemTypesLastUpdate, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
		}

		/// <summary>
		/// Server proxy used for method calls, AML queries, file URL lookups and the session's
		/// locale and time zone; set once by the constructor.
		/// </summary>
		private Config config;

		/// <summary>
		/// Key of the UserReportSettings object in the per-instance dictionary used by
		/// CacheLevel.Session.
		/// </summary>
		const string UserReportSettingsKey = "UserReportSettingsKey";

		/// <summary>
		/// The key to store in cache the time of the last schema synchronization.
		/// </summary>
		public const string ssrSyncDateKey = "ssr_sync_date";

		/// <summary>
		/// The key related to foreign properties in Izenda properties model.
		/// </summary>
		public const string ForeignPropsKey = "ForeignProperties";

		/// <summary>
		/// The key related to special properties in Izenda properties model.
		/// </summary>
		public const string SpecPropsKey = "SpecialProperties";

		/// <summary>
		/// Backing store for CacheLevel.Session; it lives as long as this Driver object, not as
		/// long as the HTTP session.
		/// </summary>
		private Dictionary<string, object> cache = new Dictionary<string, object>();

		public Driver(Config config)
		{
			this.config = config;
		}

		/// <summary>
		/// Session selects the per-instance dictionary; Application selects HTTP application state,
		/// or the user's HTTP session when PerUserCaching is on, so Application level needs
		/// HttpContext.Current.
		/// </summary>
		private enum CacheLevel
		{
			Session,
			Application
		}

		/// <summary>
		/// Writes to the store chosen by cacheLevel and by the PerUserCaching setting; GetCache
		/// must be read with the same level to see the value.
		/// </summary>
		private void SetCache(string key, object value, CacheLevel cacheLevel)
		{
			if (cacheLevel == CacheLevel.Session)
			{
				cache[key] = value;
				return;
			}

			if (!global::Izenda.AdHoc.AdHocSettings.PerUserCaching)
			{
				HttpContext.Current.Application[key] = value;
				return;
			}

			HttpContext.Current.Session.Add(key, value);
		}

		private object GetCache(string key, CacheLevel cacheLevel)
		{
			if (cacheLevel == CacheLevel.Session)
			{
				return cache.ContainsKey(key) ? cache[key] : null;
			}

			if (global::Izenda.AdHoc.AdHocSettings.PerUserCaching)
			{
				return HttpContext.Current.Session[key];
			}

			return HttpContext.Current.Application[key];
		}

		/// <summary>
		/// Returns the stored instance or creates one with its parameterless constructor and stores
		/// it, so later callers share and mutate the same object. The cast throws
		/// InvalidCastException if the key holds an object of another type.
		/// </summary>
		private T GetCacheOrCreate<T>(string key, CacheLevel cacheLevel) where T : class
		{
			var result = (T)GetCache(key, cacheLevel);

			if (result == null)
			{
				result = Activator.CreateInstance<T>();
				SetCache(key, result, cacheLevel);
			}

			return result;
		}

		/// <summary>
		/// Public callers always use the application-level store, which follows PerUserCaching.
		/// </summary>
		public T GetCacheOrCreate<T>(string key) where T : class
		{
			return GetCacheOrCreate<T>(key, CacheLevel.Application);
		}

		/// <summary>
		/// Checked connection to the database on IOM initialization.
		/// It is not neccessary to check this for Innovator.
		/// </summary>
		public override void CheckConnection()
		{
			//No neccessary to implement this for innovator database.
		}

		/// <summary>
		/// Gets the user setting list.
		/// </summary>
		/// <param name="settings">The settings.</param>
		/// <param name="name">The name.</param>
		/// <returns>The user list.</returns>
		internal static IEnumerable<string> GetUserSettingList(XmlNode settings, string name)
		{
			// Uses the named element's text as one entry per line; carriage returns are removed so
			// "a\r\nb" and "a\nb" both give a and b. A null node yields an empty list.
			if (settings != null)
			{
				return InnovatorHelper.GetNodeElement(settings, name).Replace("\r", string.Empty).Split('\n');
			}

			return new List<string>();
		}

		/// <summary>
		/// Checks the allowed item type mode.
		/// </summary>
		/// <returns>The IN ARAS ITEM TYPE MODE.</returns>
		public string CheckAllowedItemTypeMode()
		{
			// An empty or missing request value means no mode and returns an empty string.
			string mode = Config.GetHttpVariable(Config.ItemTypeModeParamName);
			if (string.IsNullOrWhiteSpace(mode)) return string.Empty;

			// When MustFilterAllowedItemTypes is true every mode becomes itm_featured; otherwise
			// itm_advanced still maps to itm_featured, so only other values pass through, e.g.
			// itm_all stays itm_all when no filtering is required.
			mode = MustFilterAllowedItemTypes() && mode != "itm_featured" ? "itm_featured" : mode;
			return (mode == "itm_advanced") ? "itm_featured" : mode;
		}

		/// <summary>
		/// Element names read from the GetSSRSetting result; each one sets one flag in the switch
		/// inside GetUserReportSettings.
		/// </summary>
		private static readonly string[] settingPropNames = new[] { "hide_advanced", "hide_all", "allow_excluded_properties", "hide_advanced_for_all" };

		/// <summary>
		/// Loaded once per Driver instance: the first call runs the GetSSRSetting server method
		/// through AML and parses the flags, later calls return the cached object without a server
		/// round trip.
		/// </summary>
		private UserReportSettings GetUserReportSettings()
		{
			var settings = (UserReportSettings)GetCache(UserReportSettingsKey, CacheLevel.Session);

			if (settings != null)
				return settings;

			XmlDocument resultElement = config.InnovatorProxy.applyAML("<AML><Item type='Method' action='GetSSRSetting'/></AML>").dom;
			XmlNode node = resultElement.SelectSingleNode("//Item");
			settings = new UserReportSettings();
			bool boolResult;

			// Process boolean properties
			foreach (string prop in settingPropNames)
			{
				// A missing element or text that is not true or false leaves the flag at the value
				// a new UserReportSettings has.
				if (Boolean.TryParse(InnovatorHelper.GetNodeElement(node, prop), out boolResult))
				{
					switch (prop)
					{
						case "hide_advanced": settings.HideAdvanced = boolResult; break;
						case "hide_all": settings.HideAll = boolResult; break;
						case "allow_excluded_properties": settings.AllowExcludedProperties = boolResult; break;
						case "hide_advanced_for_all": settings.HideAdvancedForAll = boolResult; break;
					}
				}
			}

			SetCache(UserReportSettingsKey, settings, CacheLevel.Session);
			return settings;
		}

		/// <summary>
		/// Determines whether [is allowed item types only].
		/// </summary>
		public bool MustFilterAllowedItemTypes()
		{
			// Mode string such as itm_advanced; the part after the first four characters is parsed
			// against ItemTypeMode.
			var mode = ItemTypeMode.Featured;
			string modeStr = Config.GetHttpVariable(Config.ItemTypeModeParamName);

			if (!string.IsNullOrWhiteSpace(modeStr) && modeStr.Length > 3)
			{
				// Dropping the first four characters turns itm_advanced into advanced, which
				// Enum.TryParse matches ignoring case.
				modeStr = modeStr.Substring(4); // To use Enum.Parse
			}

			// On a failed parse, including a missing parameter, mode becomes default(ItemTypeMode)
			// and result starts as false.
			bool result = Enum.TryParse(modeStr, true, out mode);

			// Featured always filters; All and Advanced take the user's HideAll and HideAdvanced
			// flags, which fetches settings only in those cases. Any other mode keeps the parse
			// result.
			if (mode == ItemTypeMode.Featured)
			{
				result = true;
			}
			else
			{
				var userSettings = GetUserReportSettings();

				if (mode == ItemTypeMode.All)
				{
					result = userSettings.HideAll;
				}

				if (mode == ItemTypeMode.Advanced)
				{
					result = userSettings.HideAdvanced;
				}
			}

			return result;
		}

		/// <summary>
		/// Keeps the first two dot-separated parts, e.g. [innovator].[PART].[NAME] gives
		/// [innovator].[PART]; a name with fewer than two parts throws IndexOutOfRangeException.
		/// </summary>
		internal static string GetTableNameFromColumnName(string fullColumnName)
		{
			string[] parts = fullColumnName.Split('.');
			return "{0}.{1}".FormatInvariant(parts[0], parts[1]);
		}

		/// <summary>
		/// Returns the last dot-separated part without brackets and uppercased, e.g.
		/// [innovator].[PART].[name] gives NAME, the form compared against result column names.
		/// </summary>
		internal static string GetLastNamePart(string name)
		{
			string[] parts = name.Split('.');
			return parts[parts.Length - 1].Replace("[", "").Replace("]", "").ToUpperInvariant();
		}

		/// <summary>
		/// Shifts a stored time by minutes: the session's corporate-to-local offset, or when that
		/// is zero, the offset computed from the session time zone. With an offset of 120, 10:00
		/// becomes 12:00.
		/// </summary>
		private static DateTime ConvertToLocalTime(object value, I18NSessionContext ctx)
		{
			int toLocalTime = ctx.GetCorporateToLocalOffset();

			if (toLocalTime == 0)
			{
				toLocalTime = I18NUtils.DateTimeConverter.OffsetBetweenTimeZones(ctx.GetTimeZone(), "");
			}

			return Convert.ToDateTime(value, CultureInfo.InvariantCulture).AddMinutes(toLocalTime);
		}

		/// <summary>
		/// Takes the first field whose last SQL name part, field alias or cleared description
		/// matches the result column name by invariant comparison; null when none matches.
		/// </summary>
		private static global::Izenda.AdHoc.Field FindReportFieldByColumnName(IEnumerable<global::Izenda.AdHoc.Field> props, string columnName)
		{
			return props.FirstOrDefault(
				p => columnName.EqualsInvariant(GetLastNamePart(p.SqlName))
					|| columnName.EqualsInvariant(AdHocSettings.FieldAliases[p.SqlName])
						|| columnName.EqualsInvariant(p.ClearDescription));
		}

		/// <summary>
		/// Lazy match so each &lt;img ...&gt; tag ends at its own closing bracket and adjacent tags
		/// are found separately.
		/// </summary>
		static Regex regexImage = new Regex("<img.*?>");
		/// <summary>
		/// Matches a src attribute quoted with either double or single quotes, stopping at the
		/// first closing quote.
		/// </summary>
		static Regex regexSrc = new Regex("src=[\"'].*?[\"']");

		/// <summary>
		/// Calls handler once per img tag that has a src attribute, passing the whole attribute,
		/// its URL and the whole tag text, so callers can both collect and rewrite links.
		/// </summary>
		private static void HandleImageLinksForFormattedText(string formattedText, Action<string, string, string> handler)
		{
			foreach (Match imageMatch in regexImage.Matches(formattedText))
			{
				if (regexSrc.IsMatch(imageMatch.Value))
				{
					string src = regexSrc.Match(imageMatch.Value).Value;
					// Drops the five leading characters src= plus the quote and the closing quote,
					// e.g. src='a.png' (11 characters) gives Substring(5, 5), which is a.png.
					string srcLink = src.Substring(5, src.Length - 6);

					handler(src, srcLink, imageMatch.Value);
				}
			}
		}

		/// <summary>
		/// Loads the value/label pairs of a list through AML; the id is XML-escaped before it is
		/// placed in the query. Duplicate values keep the first label, and an empty or error result
		/// gives an empty map.
		/// </summary>
		private Dictionary<string, string> GetDataSource(string dataSourceId)
		{
			var result = new Dictionary<string, string>();
			Item items = config.InnovatorProxy.applyAML("<AML><Item type='Value' action='get' select='label,value'><source_id>{0}</source_id></Item></AML>".FormatInvariant(System.Security.SecurityElement.Escape(dataSourceId)));

			if (!items.isEmpty() && !items.isError())
			{
				for (int i = 0; i < items.getItemCount(); i++)
				{
					Item item = items.getItemByIndex(i);
					var value = item.getProperty("value");
					var label = item.getProperty("label");

					if (!result.ContainsKey(value))
					{
						result.Add(value, label);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Each type is wrapped in semicolons so a lookup of ;COLOR; can't match inside ;COLOR
		/// LIST; and vice versa.
		/// </summary>
		const string SPECIAL_FIELDS = ";IMAGE;BOOLEAN;COLOR;COLOR LIST;FORMATTED TEXT;";

		/// <summary>
		/// Postprocess the data, received from the innovator db by standard "GetDataReader", or called "GetDataTable".
		/// Data, retrived by these methods can not be correctly interpreted by innovator client.
		/// Some data has to be formatted by innovator means. Such as "is_multilingual", "image", etc.
		/// </summary>
		/// <param name="dt">The result table, retrived by db query.</param>
		/// <param name="report">The report parameter, that sets filters and fields.</param>
		/// <param name="ctx">Aras I18NSessionContext related data</param>
		[SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Convert.ToDouble(System.Object)")]
		[SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Convert.ToInt64(System.Object)")]
		[SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Convert.ToDecimal(System.Object)")]
		[SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
		internal void PostProcessData(DataTable dt, Report report, I18NSessionContext ctx)
		{
			Trace.WriteLine("***** PostProcessData ({0} row(s))".FormatInvariant(dt.Rows.Count));

			// Map filled by GetAdHocReportingMetadata, keyed like [innovator].[PART].[THUMBNAIL];
			// when nothing has filled it yet, an empty map is created and no column is enhanced.
			var dataProcProps = GetCacheOrCreate<Dictionary<string, InnovatorAdHocSettings.Property>>(SpecPropsKey);
			// Session culture used both to format values and to parse them back in the formatting
			// pass below.
			CultureInfo ci = new CultureInfo(ctx.GetLocale());

			var columns = report.Fields.Cast<global::Izenda.AdHoc.Field>().ToList();
			// Candidates are fields whose property type is image, boolean, color, color list or
			// formatted text; ml_string properties in the same map are left out here.
			var specColumns = columns.Where(f => dataProcProps.ContainsKey(f.ColumnName) && SPECIAL_FIELDS.IndexOfInvariant((";" + dataProcProps[f.ColumnName].DataType + ";").ToUpperInvariant()) > -1).ToList();
			// Both arrays are indexed by result column position, so entry i describes
			// dt.Columns[i] throughout the method.
			var enhancedProperties = new InnovatorAdHocSettings.Property[dt.Columns.Count];

			var columnsToFormat = new string[dt.Columns.Count];
			// List values per data source id, loaded once per distinct list even when several
			// columns use it.
			var dataSources = new Dictionary<string, Dictionary<string, string>>();

			bool hasEnhancedProperties = false;
			bool hasColumnsToFormat = false;

			// Each result column gets at most one enhanced property and at most one format kind;
			// the type tests below are mutually exclusive.
			for (int i = 0; i < dt.Columns.Count; i++)
			{
				var field = FindReportFieldByColumnName(specColumns, dt.Columns[i].ColumnName);

				// Process fields which must be substituted with an enhanced part
				if (field != null)
				{
					var prop = dataProcProps[field.ColumnName];
					enhancedProperties[i] = prop;
					hasEnhancedProperties = true;

					var dataSource = prop.DataSource;

					// Only color list columns need their list's labels; they are fetched up front
					// so the replacement pass needs no server calls per row.
					if (prop.DataType == "color list" && !dataSources.ContainsKey(dataSource))
					{
						dataSources.Add(dataSource, GetDataSource(dataSource));
					}
				}

				if (dt.Columns[i].DataType == typeof(DateTime))
					columnsToFormat[i] = "date";
				if (dt.Columns[i].DataType == typeof(decimal))
					columnsToFormat[i] = "decimal";
				if (dt.Columns[i].DataType == typeof(short) || dt.Columns[i].DataType == typeof(int) || dt.Columns[i].DataType == typeof(long))
					columnsToFormat[i] = "int";
				if (dt.Columns[i].DataType == typeof(float) || dt.Columns[i].DataType == typeof(double))
					columnsToFormat[i] = "float";
			}

			// Computed before the date check below, so the value-replacement pass sees whether any
			// formatting was planned at this point.
			hasColumnsToFormat = columnsToFormat.Any(c => c != null);

			// The predicate always returns false, so Any visits every field that has an operator;
			// if any of them is based on a DateTime or SmallDateTime column, date formatting is
			// removed from all columns.
			columns.Where(f => f.Operator != FieldOperator.None).Any(f =>
			{
				var column = DatabaseSchema.FindColumn(f.SqlName);

				if (column != null &&
					(column.SqlType == SqlType.SmallDateTime || column.SqlType == SqlType.DateTime))
				{
					for (int i = 0; i < columnsToFormat.Length; i++)
					{
						if ("date".EqualsInvariant(columnsToFormat[i]))
							columnsToFormat[i] = null;
					}
				}

				return false;
			});

			if (hasColumnsToFormat)
			{
				for (int i = 0; i < dt.Columns.Count; i++)
				{
					// Numeric and date columns whose field has an aggregate caption other than
					// empty or ... are excluded from formatting and keep their raw values.
					if (!String.IsNullOrEmpty(columnsToFormat[i]) && "date,decimal,int,float".IndexOfInvariant(columnsToFormat[i]) >= 0)
					{
						var field = FindReportFieldByColumnName(columns, dt.Columns[i].ColumnName);
						if (field != null && field.AggregateFunction != null && !string.IsNullOrWhiteSpace(field.AggregateFunction.Caption) && !field.AggregateFunction.Caption.EqualsInvariant("..."))
						{
							columnsToFormat[i] = null;
						}
					}
				}
			}

			// Recomputed because the loop above may have cleared every planned format.
			hasColumnsToFormat = columnsToFormat.Any(c => c != null);

			if (hasColumnsToFormat)
			{
				// The method returns nothing, so the formatted data must end up in dt itself; the
				// copy keeps the original values while dt is emptied, back to front, and rebuilt
				// with the same column names and types.
				var copyTable = dt.Copy();

				for (int i = dt.Rows.Count - 1; i > -1; i--)
				{
					dt.Rows.RemoveAt(i);
				}

				for (int i = dt.Columns.Count - 1; i > -1; i--)
				{
					dt.Columns.RemoveAt(i);
				}

				for (int i = 0; i < copyTable.Columns.Count; i++)
				{
					dt.Columns.Add(copyTable.Columns[i].ColumnName, copyTable.Columns[i].DataType);
				}

				for (int i = 0; i < copyTable.Rows.Count; i++)
				{
					var row = dt.NewRow();

					for (int j = 0; j < dt.Columns.Count; j++)
					{
						// Nulls are copied as they are and never reach the format or parse calls.
						if (copyTable.Rows[i][j] == DBNull.Value)
						{
							row[j] = copyTable.Rows[i][j];
							continue;
						}
						var field = FindReportFieldByColumnName(columns, dt.Columns[j].ColumnName);
						var hasFormatString = field != null && !String.IsNullOrWhiteSpace(field.FormatString);

						switch (columnsToFormat[j])
						{
							case "date":
								// The time is shifted to local, formatted with the field's format
								// string (or {0}) in the session culture, then parsed back, so a
								// date-only format such as {0:d} drops the time part; text that
								// can't be parsed back throws FormatException.
								row[j] = DateTime.Parse(string.Format(ci, hasFormatString ? field.FormatString : "{0}", ConvertToLocalTime(copyTable.Rows[i][j], ctx)), ci);
								break;
							case "decimal":
								// Formats with the field's format string and parses back with
								// NumberStyles.Any; e.g. {0:N2} on 3.14159 in an English culture
								// gives 3.14. If the text doesn't parse, the raw value is kept.
								row[j] = decimal.TryParse(string.Format(ci, hasFormatString ? field.FormatString : "{0}", copyTable.Rows[i][j]), NumberStyles.Any, ci, out decimal decimalValue) ? decimalValue : copyTable.Rows[i][j];
								break;
							case "int":
								// Integer columns are marked for formatting but their values are
								// copied unchanged.
								row[j] = copyTable.Rows[i][j];
								break;
							case "float":
								// Same format-and-parse round trip as decimals, but the parsed
								// value is a float; on failure the raw value is kept.
								row[j] = float.TryParse(string.Format(ci, hasFormatString ? field.FormatString : "{0}", copyTable.Rows[i][j]), NumberStyles.Any, ci, out float floatValue) ? floatValue : copyTable.Rows[i][j];
								break;
							default:
								row[j] = copyTable.Rows[i][j];
								break;
						}
					}

					dt.Rows.Add(row);
				}
			}

			// Without special-property columns the HTML pass below has nothing to do.
			if (!hasEnhancedProperties)
			{
				return;
			}

			// Rows are handled in packages of 100 so each file URL request covers at most 100
			// rows; e.g. 250 rows gives 2 + 1 = 3 packages, 200 rows gives exactly 2.
			int packageCount = dt.Rows.Count / 100 + ((dt.Rows.Count % 100 == 0) ? 0 : 1);

			for (int pn = 0; pn < packageCount; pn++)
			{
				var input = new List<string>();
				var output = new Dictionary<string, string>();
				// Shared with the formatted-text lambda, which rewrites it in place while scanning
				// the same text.
				string formattedText = null;

				// Pass 0 collects vault references of the package and then resolves them into
				// output; pass 1 rewrites the values using output, so output must be filled before
				// pass 1 starts.
				for (int part = 0; part < 2; part++)
				{
					for (int rIx = pn * 100; rIx < (pn + 1) * 100; rIx++)
					{
						if (rIx >= dt.Rows.Count)
							break;

						for (int cIx = 0; cIx < dt.Columns.Count; cIx++)
						{
							object result = dt.Rows[rIx][cIx];
							var enhancedProp = enhancedProperties[cIx];

							if (result == DBNull.Value)
								continue;

							string stringResult = result.ToString();

							if (part == 0) // Init phase
							{
								switch (enhancedProp == null ? null : enhancedProp.DataType)
								{
									case "image":
										if (stringResult.IndexOfInvariant("vault://") > -1 && Utility.IdRegex.IsMatch(stringResult))
										{
											input.Add(stringResult);
										}
										break;
									case "formatted text":
										// retrieve all image links within formatted text
										Action<string, string, string> proc = (src, srcLink, image) =>
										{
											if (srcLink.IndexOfInvariant("vault://") > -1 && Utility.IdRegex.IsMatch(srcLink))
											{
												input.Add(srcLink);
											}
										};

										HandleImageLinksForFormattedText(result.ToString(), proc);
										break;
								}
							}
							else // Value replacement phase
							{
								switch (enhancedProp == null ? null : enhancedProp.DataType)
								{
									case "boolean":
										// Renders a checkbox div whose class ends in checked when
										// the stored value equals the string 1, and in unchecked
										// otherwise.
										dt.Rows[rIx][cIx] = result == DBNull.Value
											? ""
											: "<div\nclass='viewReportCheckbox {1}checked'></div>".FormatInvariant(
												Config.InnovatorClientUrl,
												dt.Rows[rIx][cIx].Equals("1") ? "" : "un");
										break;
									case "image":
										if (output.ContainsKey(stringResult))
										{
											dt.Rows[rIx][cIx] = output[stringResult];
										}
										else
										{
											if (!stringResult.StartsWithInvariant("http://") && !stringResult.StartsWithInvariant("https://"))
											{
												dt.Rows[rIx][cIx] = Config.InnovatorClientUrl + "/" + stringResult;
											}
										}

										// always format the stored object as an html image and make it expandable.
										if (!stringResult.StartsWithInvariant("<img"))
										{
											dt.Rows[rIx][cIx] = "<img\nsrc\n=\n'{0}' alt='{0}' style='height:20px;width:20px;cursor:pointer' onclick='this.style.height = this.style.height ? null : \"20px\";this.style.width = this.style.width ? null : \"20px\";'>".FormatInvariant(HttpUtility.HtmlEncode(Convert.ToString(dt.Rows[rIx][cIx], CultureInfo.InvariantCulture)));
										}

										break;
									case "date":
										// Only converted here when no formatting pass ran, so a
										// time is never shifted twice.
										if (!hasColumnsToFormat)
										{
											if (dt.Rows[rIx][cIx] != DBNull.Value)
												dt.Rows[rIx][cIx] = ConvertToLocalTime(dt.Rows[rIx][cIx], ctx);
										}
										break;
									case "color":
										// The stored color text is HTML-encoded and placed as the
										// background color of a small block.
										dt.Rows[rIx][cIx] = "<div style='background-color:{0}'>&nbsp;&nbsp;&nbsp;</div>".FormatInvariant(HttpUtility.HtmlEncode(Convert.ToString(dt.Rows[rIx][cIx], CultureInfo.InvariantCulture)));
										break;
									case "color list":
										// Shows the list label for the stored value and colors the
										// block with the value; unknown values show the value
										// itself.
										string displayText = stringResult;
										Dictionary<string, string> dataSource = null;

										if (dataSources.TryGetValue(enhancedProp.DataSource, out dataSource) && dataSource.ContainsKey(stringResult))
										{
											displayText = dataSource[stringResult];
										}

										dt.Rows[rIx][cIx] = "<div style='background-color:{0}'><span>{1}</span></div>".FormatInvariant(HttpUtility.HtmlEncode(stringResult), HttpUtility.HtmlEncode(displayText));
										break;
									case "formatted text":
										// Replaces the src attribute inside the tag, then that tag
										// inside the whole text, so every identical tag in the
										// text is rewritten by one Replace.
										Action<string, string, string> proc = (src, srcLink, image) =>
										{
											if (output.ContainsKey(srcLink))
											{
												srcLink = output[srcLink];
											}
											else if (!srcLink.StartsWithInvariant("http://") && !srcLink.StartsWithInvariant("https://"))
											{
												srcLink = Config.InnovatorClientUrl + "/" + srcLink;
											}

											formattedText = formattedText.Replace(image, image.Replace(src, "\nsrc\n=\n\"{0}\"".FormatInvariant(srcLink)));
										};

										// replace all image links within formatted text string with a real path
										formattedText = result.ToString();
										HandleImageLinksForFormattedText(formattedText, proc);
										dt.Rows[rIx][cIx] = formattedText;
										break;
									default:
										break;
								}

							}
						}
					}

					// Distinct ids are resolved in one getFileUrls call; each input then gets the
					// URL at the same index as its id, skipping ids beyond the returned list and
					// inputs already in output.
					if (part == 0 && input.Count > 0)
					{
						var fileIds = input.Select(s => Utility.IdRegex.Match(s).Value).Distinct().ToList();
						ArrayList urls = config.InnovatorProxy.getFileUrls(new ArrayList(fileIds), UrlType.SecurityToken);

						for (int resultIx = 0; resultIx < input.Count; resultIx++)
						{
							int urlIx = fileIds.IndexOf(Utility.IdRegex.Match(input[resultIx]).Value);

							if (urlIx > -1 && urlIx < urls.Count && !output.ContainsKey(input[resultIx]))
							{
								output.Add(input[resultIx], urls[urlIx].ToString());
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Gathers properties of the listed data types from all item types and adds missing ones to
		/// the application-level map under [innovator].[TYPE].[NAME] in uppercase, e.g.
		/// [innovator].[PART].[THUMBNAIL]. The filter runs lazily during the loop, so existing keys
		/// and repeats within one run are both skipped instead of throwing.
		/// </summary>
		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
		internal Dictionary<string, InnovatorAdHocSettings.Property> GetAdHocReportingMetadata()
		{
			var specProps = GetCacheOrCreate<Dictionary<string, InnovatorAdHocSettings.Property>>(SpecPropsKey);
			var dataTypes = new List<string>
				{
					"image",
					"ml_string",
					"color",
					"color list",
					"boolean",
					"formatted text"
				};

			var specialProperties = new List<InnovatorAdHocSettings.Property>();

			// Item types with no property of these data types contribute nothing.
			foreach (var itemTypeSpecialProperties in (from itm in InnovatorAdHocSettings.ItemTypeProperties
								let special = itm.Value.Where(x => dataTypes.Any(y => y == x.DataType))
								where special != null && special.Count() > 0
								select special))
			{
				specialProperties.AddRange(itemTypeSpecialProperties);
			}

			// there are no special properties in our DB, so we need to fill "specProps" dictionary manually
			foreach (var property in specialProperties.Where(property => !specProps.ContainsKey("[innovator].[{0}].[{1}]".FormatInvariant(property.SourceItem.ToUpperInvariant(), property.Name.ToUpperInvariant()))))
			{
				specProps.Add("[innovator].[{0}].[{1}]".FormatInvariant(property.SourceItem.ToUpperInvariant(), property.Name.ToUpperInvariant()), property);
			}

			SetCache(SpecPropsKey, specProps, CacheLevel.Application);
			return specProps;
		}

		/// <summary>
		/// Refreshes the schema.
		/// </summary>
		public void RefreshSchema()
		{
			SetCache(SpecPropsKey, null, CacheLevel.Application);
			InvalidateSchemaCache();
		}

		/// <summary>
		/// Gets or sets the database connection string.
		/// </summary>
		/// <value>The database connection string.</value>
		/// <remarks>
		/// The "set" operation is not currently used.
		/// </remarks>
		public override string ConnectionString
		{
			get
			{
				// Read from Config on every access, which is why the sync cache key built from it
				// separates databases.
				return Config.GetInnovatorDbConnectionString();
			}

			// Assignments are discarded; the value always comes from Config.
			set
			{
				// Not expected to be used
			}
		}

		/// <summary>
		/// One connection per Driver, created on first use and left open between calls.
		/// </summary>
		private IDbConnection _innovatorDbConnection;

		/// <summary>
		/// Gets the Innovator database connection.
		/// </summary>
		/// <value>The SQL connection object.</value>
		public IDbConnection InnovatorDbConnection
		{
			// Each get opens the connection if needed and runs EXECUTE AS for a fixed database
			// user, so every get must be paired with RevertConection on the same connection; two
			// gets without a revert stack two impersonation contexts.
			get
			{
				if (_innovatorDbConnection == null)
				{
					_innovatorDbConnection = CreateConnection();
				}

				if (_innovatorDbConnection.State != ConnectionState.Open)
				{
					_innovatorDbConnection.Open();
				}

				using (var command = new SqlCommand("EXECUTE AS User='aras_innovator'", (SqlConnection)_innovatorDbConnection))
				{
					command.ExecuteNonQuery();
				}

				return _innovatorDbConnection;
			}
		}

		[SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
		public void RevertConection(IDbConnection connection)
		{
			using (var command = new SqlCommand("REVERT;", (SqlConnection)connection))
			{
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Gets the all stored procedures in the database.
		/// </summary>
		/// <returns>The stored procedure array.</returns>
		public override StoredProcedure[] GetAllStoredProcedures()
		{
			StoredProcedure[] result = null;

			// Both helper modes are started before the base call and stopped in reverse order in
			// finally, so an exception still resets them; while they are on, GetDataSet reads
			// through the impersonated connection instead of the engine.
			InnovatorHelper.BeginExecuteAsSecuredUser();
			InnovatorHelper.BeginExecuteWithNoReportForGetData();
			try
			{
				result = base.GetAllStoredProcedures();
			}
			finally
			{
				InnovatorHelper.StopExecuteWithNoReportForGetData();
				InnovatorHelper.StopExecuteAsSecuredUser();
			}

			return result;
		}

		/// <summary>
		/// Calls the engine's own column reader for a table found by full name, skipping the
		/// item-type filtering, labels and foreign properties added by GetColumnsInternal.
		/// </summary>
		internal Column[] GetBaseColumns(string tableNameWithSchema)
		{
			Trace.WriteLine("GetBaseColumns");
			return base.GetColumns(DatabaseSchema.Tables[tableNameWithSchema]);
		}

		/// <summary>
		/// Gets the columns of passed in table.
		/// </summary>
		/// <param name="table">Table for which columns are to be retrieved.</param>
		/// <returns>
		/// Zero-length column array when the table has 0 columns. Otherwise,
		/// array of all columns from passed in table.
		/// </returns>
		public override Column[] GetColumns(Table table)
		{
			Trace.WriteLine("GetColumns");
			// Always includes foreign-property columns, which also extends the shared
			// foreign-property map.
			return GetColumnsInternal(table, addForeignProperties: true);
		}


		/// <summary>
		/// Gets the foreign key constraints between the columns of the schema.
		/// </summary>
		/// <param name="schema">DatabaseSchema to attach constraints</param>
		/// <returns>Array of constraints</returns>
		public override global::Izenda.AdHoc.Database.Constraint[] GetConstraints(DatabaseSchema schema)
		{
			var constraints = new List<global::Izenda.AdHoc.Database.Constraint>();

			if (schema != null)
			{
				// Lists every foreign-key column pair; both the referencing and referenced sides
				// use the schema of the constraint's table.
				IDbCommand command = this.CreateCommand(@"
SELECT 
  ist.TABLE_SCHEMA as TABLE_SCHEMA,
  OBJECT_NAME(f.parent_object_id) AS TABLE_NAME,
  COL_NAME(fc.parent_object_id, fc.parent_column_id) AS CONSTRAINT_KEYS,
  ist.TABLE_SCHEMA as REFERENCE_SCHEMA,
  OBJECT_NAME (f.referenced_object_id) AS REFERENCE_TABLE,
  COL_NAME(fc.referenced_object_id, fc.referenced_column_id) AS REFERENCE_COLUMN
FROM 
  sys.foreign_keys AS f
INNER JOIN 
  sys.foreign_key_columns AS fc
ON 
  f.OBJECT_ID = fc.constraint_object_id
INNER JOIN 
  INFORMATION_SCHEMA.TABLE_CONSTRAINTS AS ist
ON 
  ist.CONSTRAINT_NAME = f.name");
				command.CommandTimeout = CmdTimeout;
				// Cached query, so repeated schema builds reuse the constraint rows.
				DataSet ds = GetDataSetCached(command);

				foreach (DataRow row in ds.Tables[0].Rows)
				{
					// Builds [schema].[table].[column] names, the form FindColumn and the schema
					// use as keys.
					string constraintKeys = string.Format(CultureInfo.InvariantCulture, "[{0}].[{1}].[{2}]", row["TABLE_SCHEMA"], row["TABLE_NAME"], row["CONSTRAINT_KEYS"]);
					string referenceKeys = string.Format(CultureInfo.InvariantCulture, "[{0}].[{1}].[{2}]", row["REFERENCE_SCHEMA"], row["REFERENCE_TABLE"], row["REFERENCE_COLUMN"]);

					Column keys = string.IsNullOrEmpty(constraintKeys) ? null : this.FindColumn(schema, constraintKeys);
					Column refkeys = string.IsNullOrEmpty(referenceKeys) ? null : this.FindColumn(schema, referenceKeys);

					// Pairs whose columns aren't in the schema, such as columns dropped by
					// GetColumnsInternal, produce no constraint.
					if (keys != null && refkeys != null)
					{
						constraints.Add(new global::Izenda.AdHoc.Database.Constraint(keys, refkeys));
					}
				}
			}

			return constraints.ToArray();
		}

		/// <summary>
		/// Successful FindColumn lookups by full name; misses are not stored, so they are searched
		/// again each time, and entries stay for the life of the Driver.
		/// </summary>
		Dictionary<string, Column> columnsLocator = new Dictionary<string, Column>();

		/// <summary>
		/// Finds the column based on its fully qualified name.
		/// </summary>
		/// <param name="schema">The database schema.</param>
		/// <param name="fullName">The fully qualified column name in the format of [schema].[table].[column].</param>
		/// <returns>
		/// Non null Column instance when a reference to the column can be found from its fully qualified name.
		/// Otherwise, null.
		/// </returns>
		public Column FindColumn(DatabaseSchema schema, string fullName)
		{
			Column result = null;

			// Only a lookup that yields exactly one column is stored and returned; a * name or an
			// unknown name returns null.
			if (!columnsLocator.TryGetValue(fullName, out result))
			{
				var list = FindColumns(schema, fullName);

				if (list != null && list.Count == 1)
				{
					result = list.FirstOrDefault();
					columnsLocator.Add(fullName, result);
				}
			}

			return result;
		}

		/// <summary>
		/// Finds the columns based on the provided fully qualified name or table name.
		/// </summary>
		/// <param name="schema">The database schema.</param>
		/// <param name="fullName">The fully qualified name in the format of [schema].[table].[column] or a fully qualified table name.</param>
		/// <returns>
		/// Non-null collection with all columns of the table when the column part is "*".
		/// Non-null collection with 1 item when the input is a fully qualified column name of a column that is found.
		/// Otherwise, null.
		/// </returns>
		[SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
		public static List<Column> FindColumns(DatabaseSchema schema, string fullName)
		{
			// The name is first passed through ReportArchiveConverter, and the result is what gets
			// parsed.
			fullName = ReportArchiveConverter.Instance.ConvertColumnName(fullName);
			int lastDotIndex = fullName.LastIndexOf('.');


			List<string> tableNames = new List<string>();
			// Without a dot the whole text is treated as a column name and searched in the current
			// report's joined tables, or in every schema table when nothing is joined.
			if (lastDotIndex == -1)
			{
				// fullName is a fully qualified table name
				var joinedTables = AdHocContext.CurrentReportSet.Detail.GetCombinedJoinedTables();

				if (joinedTables.Count == 0)
				{
					tableNames.AddRange(schema.Tables.AllKeys);
				}
				else
				{
					tableNames.AddRange(joinedTables.Cast<JoinedTable>()
						.Select(joinedTable => joinedTable.TableName));
				}
			}
			else
			{
				// fullName is a fully qualified column name
				tableNames.Add(fullName.Substring(0, lastDotIndex));
			}


			var query = tableNames.Select(tableName => schema.Tables[tableName]);

			foreach (Table table in query)
			{
				// An unknown table ends the search with null even when later tables would match.
				if (table == null)
				{
					return null;
				}

				string columnName = fullName.Substring(lastDotIndex + 1, fullName.Length - lastDotIndex - 1);

				// One leading and one trailing bracket are removed; an empty column part, as in a
				// name ending with a dot, throws IndexOutOfRangeException here.
				if (columnName[0] == '[')
				{
					columnName = columnName.Substring(1, columnName.Length - 1);
				}

				if (columnName[columnName.Length - 1] == ']')
				{
					columnName = columnName.Substring(0, columnName.Length - 1);
				}

				// A named column missing from this table moves on to the next table; * returns all
				// columns of the first table reached.
				if (columnName != "*")
				{
					Column column = table.Columns[columnName];

					if (column == null)
					{
						continue;
					}

					return new List<Column> { column };
				}

				var c = new Column[table.Columns.Count];
				table.Columns.AllValues.CopyTo(c, 0);
				return c.ToList();
			}

			return null;
		}

		/// <summary>
		/// Extracts the database schema and combines it with foreign properties.
		/// </summary>
		/// <returns>Database schema.</returns>
		public override DatabaseSchema ExctractSchema()
		{
			// Loads the shared foreign-property map before the base extraction so
			// GetColumnsInternal adds to it while columns are read, then stores the filled map
			// back at application level.
			_foreignProperties = GetCacheOrCreate<Dictionary<string, string>>(ForeignPropsKey);

			var result = base.ExctractSchema();

			SetCache(ForeignPropsKey, _foreignProperties, CacheLevel.Application);

			return result;
		}

		/// <summary>
		/// Foreign-property map: key is the foreign column's full name, value is target column and
		/// source column joined by a bar.
		/// </summary>
		private Dictionary<string, string> _foreignProperties = new Dictionary<string, string>();

		/// <summary>
		/// Gets the columns from passed in table parameter.
		/// </summary>
		/// <param name="table">Table for which columns are to be retrieved.</param>
		/// <returns>Array of columns.</returns>
		/// <remarks>
		/// This is similar to the overridden method, but this takes an addtional search parameter
		/// which determines if a foreign property should be added to the method output.
		/// </remarks>
		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
		private Column[] GetColumnsInternal(Table table, bool addForeignProperties)
		{
			if (table == null)
			{
				throw new ArgumentNullException("table");
			}

			Trace.WriteLine("GetColumnsInternal " + table.FullName);
			Column[] columnsArray = base.GetColumns(table);

			// Only tables that are known item types are reshaped; others return the engine's
			// columns unchanged.
			if (InnovatorAdHocSettings.ItemTypeProperties.ContainsKey(table.Name))
			{
				var columns = new List<Column>();

				foreach (var column in columnsArray)
				{
					// Matched to an item-type property by case-insensitive name; base columns with
					// no matching property are left out of the result.
					InnovatorAdHocSettings.Property prop = InnovatorAdHocSettings.ItemTypeProperties[table.Name]
						.FirstOrDefault(x => String.Compare(x.Name, column.Name, StringComparison.OrdinalIgnoreCase) == 0);

					if (prop != null)
					{
						var name = "{0}.[{1}]".FormatInvariant(table.SqlName, column.Name);

						// Multilingual columns are not exposed themselves, but their labels are
						// still registered below.
						if (!prop.IsMultilingual())
						{
							columns.Add(column);
						}

						// Each language key gets its own alias collection, keyed by the column's
						// SQL name, e.g. [innovator].[PART].[NAME] maps to that language's label.
						foreach (var item in prop.Labels)
						{
							// try to get the corresponding part of the list by language
							if (!InnovatorAdHocSettings.FieldAliasesDictionary.ContainsKey(item.Key))
							{
								InnovatorAdHocSettings.FieldAliasesDictionary[item.Key] = new NameValueCollection();
							}

							InnovatorAdHocSettings.FieldAliasesDictionary[item.Key][name] = item.Value;
						}
					}
				}

				// The uniqueness helper column is removed; Remove with null when it is absent just
				// returns false.
				columns.Remove(columns.FirstOrDefault(c => c.Name.EqualsInvariant("ARAS:UNIQUENESS_HELPER")));

				// Process "foreign property"
				if (addForeignProperties)
				{
					// We need to have connetion to deal with user/schema logic.
					IDbCommand columnCommand = CreateCommand(@"
					select p.NAME
					,fpi.INSTANCE_DATA
					,fp.NAME as COLUMN_NAME
					,fp_src.NAME as SOURCE_COLUMN_NAME
					,c.DATA_TYPE
					from innovator.ITEMTYPE i
					inner join innovator.PROPERTY p on p.SOURCE_ID = i.id
					and i.INSTANCE_DATA = @table_name
					inner join innovator.PROPERTY fp on fp.id = p.FOREIGN_PROPERTY
					inner join innovator.ITEMTYPE fpi on fpi.id = fp.SOURCE_ID
					inner join innovator.PROPERTY fp_src on fp_src.id = p.DATA_SOURCE
					inner join INFORMATION_SCHEMA.COLUMNS c on c.TABLE_NAME = fpi.INSTANCE_DATA and c.COLUMN_NAME = fp.NAME
					");

					// Runs under the impersonated connection, and finally reverts it even when
					// reading fails.
					columnCommand.Connection = InnovatorDbConnection;

					try
					{
						IDbDataParameter tableParameter = columnCommand.CreateParameter();
						tableParameter.ParameterName = "table_name";
						tableParameter.Value = table.Name;
						columnCommand.Parameters.Add(tableParameter);

						using (IDataReader fpReadValue = columnCommand.ExecuteReader())
						{
							while (fpReadValue.Read())
							{
								// The foreign property appears as a column of this table, typed
								// from the referenced column's database type.
								string columnName = fpReadValue["NAME"].ToString().ToUpperInvariant();
								columns.Add(new Column(columnName, this.GetSqlTypeByDbType(fpReadValue["DATA_TYPE"].ToString())) { Table = table });

								// Stores foreogn properties in link to their sources in order to convert a property name to the source name in DataReader.
								string fullName = "[innovator].[{0}].[{1}]".FormatInvariant(table.Name.ToUpperInvariant(), columnName);
								// The first mapping found for a column wins.
								if (!_foreignProperties.ContainsKey(fullName))
								{
									_foreignProperties.Add(fullName, string.Format(CultureInfo.InvariantCulture,
										"[innovator].[{0}].[{1}]|[innovator].[{2}].[{3}]",
											fpReadValue["INSTANCE_DATA"],
											fpReadValue["COLUMN_NAME"],
											table.Name,
											fpReadValue["SOURCE_COLUMN_NAME"]).ToUpperInvariant().Replace("INNOVATOR", "innovator"));
								}
							}
						}
					}
					finally
					{
						RevertConection(columnCommand.Connection);
					}

				}
				// End of processing "foreign property"

				return columns.ToArray();
			}

			return columnsArray;
		}

		/// <summary>
		/// Gets the sql name for a column in a table.
		/// </summary>
		/// <param name="column">The column object.</param>
		/// <param name="fullTableName">The table full name.</param>
		/// <returns>The column sql name.</returns>
		public static string SafeGetColumnSqlName(Column column, string fullTableName)
		{
			// Returns column.SqlName, or builds fullTableName.[Name] when reading SqlName throws
			// NullReferenceException.
			if (column == null)
			{
				throw new ArgumentNullException("column");
			}

			string columnSqlName = null;

			try
			{
				columnSqlName = column.SqlName;
			}
			catch (NullReferenceException)
			{
				columnSqlName = "{0}.[{1}]".FormatInvariant(fullTableName, column.Name);
			}

			return columnSqlName;
		}

		public override Version DetectVersion()
		{
			try
			{
				// Secured-user mode covers only the base call; finally stops it even when
				// detection fails.
				InnovatorHelper.BeginExecuteAsSecuredUser();
				return base.DetectVersion();
			}
			finally
			{
				InnovatorHelper.StopExecuteAsSecuredUser();
			}
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
		[SuppressMessage("Microsoft.Globalization", "CA1306:SetLocaleForDataTypes")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public override DataSet GetDataSet(IDbCommand command)
		{
			Trace.WriteLine("***** GetDataSet: " + command.CommandText);

			// In the no-report mode set by GetAllStoredProcedures, the command runs on the
			// impersonated connection through a SqlDataAdapter instead of the engine; finally
			// reverts impersonation even when Fill fails, and the cast requires a SqlCommand.
			if (InnovatorHelper.IsExecutingWithNoReportForGetData())
			{
				var result = new DataSet();

				command.Connection = this.InnovatorDbConnection;
				try
				{
					using (var adapter = new SqlDataAdapter((SqlCommand)command))
					{
						adapter.Fill(result);
					}
				}
				finally
				{
					this.RevertConection(command.Connection);
				}

				Trace.WriteLine("***** GetDataSet: base impl. skipped");
				return result;
			}

			return base.GetDataSet(command);
		}

		public override bool ContainsTableName(string name)
		{
			return base.ContainsTableName(name);
		}

		public override IDataReader GetDataReader(IDbCommand command)
		{
			return base.GetDataReader(command);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public override DataSet GetDataSet(IDbCommand command, string reportPart)
		{
			Trace.WriteLine("***** GetDataSet(4part): {0} {1}".FormatInvariant(reportPart, command.CommandText));
			return base.GetDataSet(command, reportPart);
		}

		public override DataSet GetDataSetCached(string sql)
		{
			Trace.WriteLine("***** GetDataCached: " + sql);
			return base.GetDataSetCached(sql);
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
		[SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
		public override DataTable GetDataTable(Report report, IDbCommand command)
		{
			if (report == null)
			{
				throw new ArgumentNullException("report");
			}

			if (command == null)
			{
				throw new ArgumentNullException("command");
			}

			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "GetDataTable: {0}:{1}:{2}", report.Key, report.Name, command.CommandText));

			// For a PERMISSION_ID filter, the NOT(... IS NULL OR ... = '') clause on that table is
			// replaced with 1=1; the table name is escaped first, e.g. [innovator].[PART] becomes
			// \[innovator\]\.\[PART\].
			foreach (Filter filter in report.Filters)
			{
				if (string.Equals(filter.dbColumn.Name, "PERMISSION_ID", StringComparison.Ordinal))
				{
					var search = new Regex(string.Format(CultureInfo.InvariantCulture, @"(\(NOT\({0}\.\[PERMISSION_ID\] IS NULL OR CAST\({0}\.\[PERMISSION_ID\] AS nvarchar\)=''\)\))", filter.dbColumn.Table.FullName.Replace("[", @"\[").Replace("]", @"\]").Replace(".", @"\.")));
					command.CommandText = search.Replace(command.CommandText, "1=1");
				}
			}

			var fieldsList = report.Fields.Cast<global::Izenda.AdHoc.Field>().ToList();
			// Special-property map from application cache, rebuilt by GetAdHocReportingMetadata
			// after RefreshSchema cleared it.
			var props = (Dictionary<string, InnovatorAdHocSettings.Property>)GetCache(SpecPropsKey, CacheLevel.Application) ?? GetAdHocReportingMetadata();
			var mlColumnList = fieldsList.Where(x => props.Any(kvp => kvp.Value.DataType.EqualsInvariant("ml_string") && kvp.Key.EqualsInvariant(x.ColumnName)));

			// For multilingual fields whose SQL differs from the column name, every occurrence of
			// that SQL in the command becomes ISNULL(sql, column).
			foreach (var field in mlColumnList.Where(x => !x.ColumnName.EqualsInvariant(x.ColumnSql) && !String.IsNullOrEmpty(x.ColumnSql)))
			{
				command.CommandText = command.CommandText.Replace(field.ColumnSql, string.Format(CultureInfo.InvariantCulture, "ISNULL({0},{1})", field.ColumnSql, field.ColumnName));
			}

			string langSuffix = config.InnovatorProxy.getI18NSessionContext().GetLanguageSuffix();

			if (!string.IsNullOrEmpty(langSuffix))
			{
				foreach (global::Izenda.AdHoc.Field field in mlColumnList)
				{
					//substring ])
					string newSQL = field.ColumnName.Remove(field.ColumnName.Length - 1, 1) + langSuffix.ToUpper(CultureInfo.InvariantCulture) + "]";
					field.ColumnSql = string.Format(CultureInfo.InvariantCulture, "ISNULL({0},{1})", newSQL, field.ColumnName);
				}
			}



			var result = base.GetDataTable(report, command);
			// parse the returned case-insensitive names to normal case
			var repeatedNames = new Dictionary<string, int>();

			// Result columns line up with fields that have no operator, so the index advances only
			// for those. A description names the column; otherwise its custom alias does, with
			// repeats numbered from 2, e.g. Name, Name2, Name3.
			int resultColIx = 0;

			foreach (global::Izenda.AdHoc.Field field in fieldsList)
			{
				if (field != null && field.Operator == global::Izenda.AdHoc.FieldOperator.None)
				{
					if (!string.IsNullOrEmpty(field.Description))
					{
						result.Columns[resultColIx].ColumnName = field.Description;
					}
					else
					{
						string columnName = InnovatorAdHocSettings.FieldAliasesCustom[field.SqlName];
						if (!string.IsNullOrEmpty(columnName))
						{
							if (repeatedNames.ContainsKey(columnName))
							{
								repeatedNames[columnName]++;
								columnName = columnName + repeatedNames[columnName].ToString();
							}
							else
							{
								repeatedNames.Add(columnName, 1);
							}

							result.Columns[resultColIx].ColumnName = columnName;
						}
					}
					resultColIx++;
				}
			}

			return result;
		}

		public override void GenerateSQL(ref Report report, bool includeParams, ref string sql, out IList param)
		{
			base.GenerateSQL(ref report, includeParams, ref sql, out param);
			Trace.WriteLine("***** GenerateSQL: " + sql);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public override IDbCommand GenerateCommand(ref Report report, bool grandTotalCommand)
		{
			// Finds the engine's private _formattedCoefficient field; every field with a
			// coefficient but an empty formatted value is filled by FormattedCoefficient before
			// the base builds the command. If that private field doesn't exist, nothing is
			// precomputed.
			var privateField = typeof(global::Izenda.AdHoc.Field).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(x => x.Name == "_formattedCoefficient");

			foreach (global::Izenda.AdHoc.Field field in report.Fields)
			{
				if (privateField != null && !string.IsNullOrEmpty(field.Coefficient) && string.IsNullOrEmpty((string)privateField.GetValue(field)))
				{
					FormattedCoefficient(field, report, field.Coefficient);
				}
			}

			var command = base.GenerateCommand(ref report, grandTotalCommand);
			Trace.WriteLine("***** GenerateCommand: " + command.CommandText);

			return command;
		}

		[SuppressMessage("Microsoft.Performance", "CA1809:AvoidExcessiveLocals")]
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
		[SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
		[SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
		public static void FormattedCoefficient(global::Izenda.AdHoc.Field field, Report report, string coefficient)
		{
			if (report == null)
			{
				return;
			}

			var privateFields = typeof(global::Izenda.AdHoc.Field).GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
			// Resets the field's expression column map before parsing starts.
			PrivatePropertySetValue(field, privateFields, "FieldsFromExpressions", new Dictionary<string, Column>());

			string source = coefficient;
			var tables = report.GetCombinedJoinedTables()
				.Cast<JoinedTable>()
				.Select(table => table.DbTable)
				.ToList();

			if (tables.Count > 0 && !string.IsNullOrEmpty(source))
			{
				int iterator = 0;
				Dictionary<string, string> func = new Dictionary<string, string>();
				// ConcealFunctions fills func; UnveilFunctions later restores from the same map,
				// so the two must see the same dictionary.
				source = ReflectStringMethod(field, "ConcealFunctions", new object[] { source, func });

				// I. i. 0. to find from left until there is no "@" symbol, return to left expression with symbol word
				object part = typeof(global::Izenda.AdHoc.Field).GetMethod("FindNextSymbol", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Invoke(field, new object[] { source, 0, "#", iterator });
				// The division flag is derived from part before the type-marking steps run.
				PrivatePropertySetValue(field, privateFields, "_CoeffWithDivision", ReflectBoolMethod(field, "TakeCareOfDivision", new object[] { part }));

				// I. i. 1. set all symbols as undefined type, others ToUpper() except strings
				ReflectVoidMethod(field, "FindAllFunction", new object[] { part });
				ReflectVoidMethod(field, "FindPossibleFields", new object[] { part, '[' });
				ReflectVoidMethod(field, "FindPossibleFields", new object[] { part, '\"' });

				// Errors in these steps arrive from Invoke wrapped in TargetInvocationException;
				// the inner message is reported as an unknown field with the expression text.
				try
				{
					// I. i. 2. then check function on valid parameters, then type "function" to column
					ReflectVoidMethod(field, "FindLeftRightFields", new object[] { part });

					// I. i. 3. if parameter is not correct number - error
					ReflectVoidMethod(field, "FindNotNumericFields", new object[] { part });

					// I. i. 4. set undefined to string or '-' to numeric field with them, set undefined to numeric field with dot/empty numeric/ as to "-"
					ReflectVoidMethod(field, "FindLeftRightFields", new object[] { part });

					// I. i. 5. set all other undefined fields to numeric
					ReflectVoidMethod(field, "MarkAllOtherAsNumber", new object[] { part });

					// I. i. 6. fix text value
					ReflectVoidMethod(field, "FixTextValues", new object[] { part, AdHocContext.Driver.GetTextBracket() });

					ReflectVoidMethod(field, "FindNonTextWithSpaces", new object[] { part });
				}
				catch (Exception ex)
				{
					throw new ItemErrorException("Unknown field \"{0}\" at expression: \"{1}\"".FormatInvariant((ex.InnerException ?? ex).Message, source));
				}

				// I. ii. 7. undo functions
				ReflectVoidMethod(field, "UnveilFunctions", new object[] { part, func });

				// I. iii. 8. check all variables on existing.
				var lstVars = ReflectCollectionMethod(field, "GetAllItemByType", new object[] { part, 3 });
				var lstFunc = ReflectCollectionMethod(field, "GetAllItemByType", new object[] { part, 4 });

				// I. iii. 9. Check Functions for allowed and forbidden
				var allowedFunctions = (List<string>)ReflectCollectionMethod(field, "GetAllowedFunctions", new object[0]);

				// A name not in the allowed list is rejected only when GetSqlTypeByDbType maps its
				// lowercase text to Decimal. Otherwise AVG, COUNT, MAX, MIN and SUM set
				// ExpressionHasAggregateFunction, and once true it stays true.
				foreach (string function in lstVars)
				{
					if (!allowedFunctions.Contains(function) && AdHocContext.Driver.GetSqlTypeByDbType(function.ToLowerInvariant()) == SqlType.Decimal)
					{
						throw new ItemErrorException("Function \"{0}\" not allowed at expression: \"{1}\"".FormatInvariant(function, source));
					}
					else
					{
						#region aggregate functions
						var prop = privateFields.FirstOrDefault(x => x.Name == "ExpressionHasAggregateFunction");
						prop.SetValue(field, ((bool)prop.GetValue(field)) || (function == "AVG" || function == "COUNT" || function == "MAX" || function == "MIN" || function == "SUM"));
						#endregion
					}
				}

				// Expressions naming DELETE, INSERT, DROP or SELECT are rejected.
				if (lstVars.Contains("DELETE") || lstVars.Contains("INSERT") || lstVars.Contains("DROP") || lstVars.Contains("SELECT"))
				{
					throw new ItemErrorException("Illegal operation in the Expression: \"{0}\"".FormatInvariant(source));
				}

				var correct = new Dictionary<string, string>();
				var names = new Dictionary<string, string>();
				// correct maps expression text to SQL text and names maps SQL text back to full
				// column names; {0} maps to itself.
				correct.Add("{0}", "{0}");

				// I. iii. 10. match all variables to ColumnsList
				foreach (string variable in lstFunc)
				{
					string correctedVariable = variable;
					// The nine-character DISTINCT prefix is removed for lookup and added back in
					// front of the resolved SQL name.
					if (variable.StartsWith("DISTINCT ", StringComparison.OrdinalIgnoreCase))
					{
						correctedVariable = variable.Substring(9, variable.Length - 9);
					}

					if (!correct.ContainsKey(variable))
					{
						string columnName;
						IList<Table> tablesToIterate;
						// Read from the right: A gives column A; T.A adds table T; S.T.A adds
						// schema S.
						string[] values = correctedVariable.Split(new[] { '.' });

						int variableIndex = values.Length;
						variableIndex--;
						columnName = values[variableIndex];
						variableIndex--;
						string tableName = variableIndex > -1 ? values[variableIndex] : string.Empty;
						variableIndex--;
						string tableSchema = variableIndex > -1 ? values[variableIndex] : string.Empty;

						// Looking for the column name in aliases
						if (AdHocSettings.FieldAliases != null && AdHocSettings.FieldAliases.Count > 0)
						{
							// We need this list to reach the index of column in the Aliases list.
							var list = Enumerable.Range(0, AdHocSettings.FieldAliases.Count).Select(index => AdHocSettings.FieldAliases[index]).ToList();

							for (int aliasesIndex = 0; aliasesIndex < AdHocSettings.FieldAliases.Count; aliasesIndex++)
							{
								// We need unique name of table and col names before we can use them correctly in the code.
								if (columnName.ToUpperInvariant() == list[aliasesIndex].ToUpperInvariant())
								{
									string alias = AdHocSettings.FieldAliases.Keys[aliasesIndex];
									string tblJoinedName = string.Empty;
									string tblName = string.Empty;

									// E.g. [innovator].[PART].[NAME] splits into [innovator, PART
									// and NAME], then brackets are trimmed to innovator, PART and
									// NAME.
									var aliasParts = alias.Split(new[] { "].[" }, StringSplitOptions.RemoveEmptyEntries);

									for (int partIndex = 0; partIndex < aliasParts.Length; partIndex++)
									{
										if (aliasParts[partIndex].StartsWith("[", StringComparison.OrdinalIgnoreCase))
										{
											aliasParts[partIndex] = aliasParts[partIndex].Substring(1);
										}

										if (aliasParts[partIndex].EndsWith("]", StringComparison.OrdinalIgnoreCase))
										{
											aliasParts[partIndex] = aliasParts[partIndex].Substring(0, aliasParts[partIndex].Length - 1);
										}

										aliasParts[partIndex] = aliasParts[partIndex].Trim();
									}

									alias = aliasParts[aliasParts.Length - 1];
									if (aliasParts.Length > 1)
									{
										tblJoinedName = aliasParts[aliasParts.Length - 2];
									}

									if (aliasParts.Length > 2)
									{
										tblName = aliasParts[aliasParts.Length - 3];
									}

									var column = AdHocContext.Driver.DatabaseSchema.FindColumn(AdHocSettings.FieldAliases.Keys[aliasesIndex]);
									string sql = column.Table.FullName;

									// The data source alias is looked up by full table name, then
									// item type name, then SQL name.
									if (AdHocSettings.DataSourceAliases[sql] == null)
									{
										sql = column.Table.Name; //let's try to search using a Item Type Name
										if (AdHocSettings.DataSourceAliases[sql] == null)
										{
											sql = column.Table.SqlName;
										}
									}

									if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(tblJoinedName) && tableName.ToUpperInvariant() != tblJoinedName.ToUpperInvariant() && (AdHocSettings.DataSourceAliases[sql] == null || AdHocSettings.DataSourceAliases[sql].ToUpperInvariant() != tableName.ToUpperInvariant()))
									{
										continue;
									}

									if (!string.IsNullOrEmpty(tableSchema) && !string.IsNullOrEmpty(tblName) && tableSchema.ToUpperInvariant() != tblName.ToUpperInvariant())
									{
										continue;
									}

									bool hasProperty = false;

									foreach (Table tbl in tables)
									{
										if (tbl.Name.ToLower(CultureInfo.InvariantCulture) == tblJoinedName.ToLower(CultureInfo.InvariantCulture))
										{
											hasProperty = true;
											break;
										}
									}
									if (hasProperty)
									{
										columnName = alias;
										tableName = tblJoinedName;
										tableSchema = tblName;
										break;
									}
								}
							}
						}

						// With a table name, candidates are tables matching name and schema or
						// whose data source alias equals it; without one, every joined table is
						// searched.
						if (!string.IsNullOrEmpty(tableName))
						{
							tablesToIterate = new List<Table>();

							foreach (var tbl in tables)
							{
								if ((tableName.ToUpperInvariant() == tbl.Name.ToUpperInvariant()) && (string.IsNullOrEmpty(tableSchema) || tableSchema.ToUpperInvariant() == tbl.Schema.ToUpperInvariant()))
								{
									tablesToIterate.Add(tbl);
								}
								else if (AdHocSettings.DataSourceAliases[tbl.SqlName] != null && tableName.ToUpperInvariant() == AdHocSettings.DataSourceAliases[tbl.SqlName].ToUpperInvariant())
								{
									tablesToIterate.Add(tbl);
								}
							}
						}
						else
						{
							tablesToIterate = tables;
						}

						bool hasVariable = false;

						// The first column whose name matches, ignoring case, is used and recorded
						// in both maps.
						foreach (Table tbl in tablesToIterate)
						{
							foreach (Column col in tbl.Columns.AllValues)
							{
								if (col.Name.ToUpperInvariant() == columnName.ToUpperInvariant())
								{
									string sqlName = col.SqlName;
									if (variable.StartsWith("DISTINCT ", StringComparison.OrdinalIgnoreCase))
									{
										sqlName = "DISTINCT " + sqlName;
									}

									correct.Add(variable, sqlName);

									names.Add(sqlName, col.FullName); //for sorting-back
									hasVariable = true;
									break;
								}
							}
							if (hasVariable)
							{
								break;
							}
						}

						if (!hasVariable)
						{
							// Unresolved names that are SQL type names, bare or after AS, e.g. INT
							// or AS INT, are kept as literal text.
							if (((columnName.ToUpperInvariant().StartsWith("AS ", StringComparison.OrdinalIgnoreCase) && GetAllowedDatabaseTypes().Contains(columnName.ToUpperInvariant().Replace("AS ", ""))) || GetAllowedDatabaseTypes().Contains(columnName.ToUpperInvariant())))
							{
								hasVariable = true;
								correct.Add(columnName, columnName);
								names.Add(columnName, columnName); //for alias-back
							}
						}

						// Anything still unresolved stops parsing with an unknown-field error.
						if (!hasVariable)
						{
							throw new ItemErrorException("Unknown field \"{0}\" at expression: \"{1}\"".FormatInvariant(correctedVariable, source));
						}
					}
				}

				// Any resolved SQL that equals a hidden column, ignoring case, rejects the
				// expression.
				if (AdHocSettings.HiddenColumns != null && AdHocSettings.HiddenColumns.Length > 0)
				{
					foreach (string hidden in AdHocSettings.HiddenColumns)
					{
						foreach (KeyValuePair<string, string> kvp in correct)
						{
							if (kvp.Value.ToLowerInvariant() == hidden.ToLowerInvariant())
							{
								throw new ItemErrorException("Field \"{0}\" not allowed at expression: \"{1}\"".FormatInvariant(kvp.Key, source));
							}
						}
					}
				}

				// I. iii. 11. build Sql command string
				source = ReflectStringMethod(field, "ExpressionToString", new object[] { part, correct, names, field, false });
			}

			// II. pass results to properties
			PrivatePropertySetValue(field, privateFields, "_formattedCoefficient", source);
		}

		/// <summary>
		/// Finds a non-public method of Field by name and invokes it on field (ignored when the
		/// method is static); a null result becomes null.
		/// </summary>
		static string ReflectStringMethod(global::Izenda.AdHoc.Field field, string methodName, object[] parameters)
		{
			var result = typeof(global::Izenda.AdHoc.Field).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Invoke(field, parameters);
			return result == null ? null : result.ToString();
		}

		/// <summary>
		/// The return value is unboxed to bool, so the method must return a bool.
		/// </summary>
		static bool ReflectBoolMethod(global::Izenda.AdHoc.Field field, string methodName, object[] parameters)
		{
			return (bool)typeof(global::Izenda.AdHoc.Field).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Invoke(field, parameters);
		}

		static void ReflectVoidMethod(global::Izenda.AdHoc.Field field, string methodName, object[] parameters)
		{
			typeof(global::Izenda.AdHoc.Field).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Invoke(field, parameters);
		}

		/// <summary>
		/// The result is cast to ICollection&lt;string&gt;; GetAllowedFunctions' result is cast
		/// further to List&lt;string&gt; by the caller.
		/// </summary>
		static ICollection<string> ReflectCollectionMethod(global::Izenda.AdHoc.Field field, string methodName, object[] parameters)
		{
			return (ICollection<string>)typeof(global::Izenda.AdHoc.Field).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Invoke(field, parameters);
		}

		/// <summary>
		/// A private field missing from privateFields is skipped without error.
		/// </summary>
		static void PrivatePropertySetValue(global::Izenda.AdHoc.Field field, FieldInfo[] privateFields, string propName, object value)
		{
			var prop = privateFields.FirstOrDefault(x => x.Name == propName);

			if (prop != null)
			{
				prop.SetValue(field, value);
			}
		}



		/// <summary>
		/// A new list on every call; entries are uppercase because callers compare them with
		/// uppercased names.
		/// </summary>
		private static List<string> GetAllowedDatabaseTypes()
		{
			return new List<string>(new string[]{
				"BIGINT",
				"INT",
				"SMALLINT",
				"TINYINT",
				"BIT",
				"DECIMAL",
				"NUMERIC",
				"MONEY",
				"SMALLMONEY",
				"FLOAT",
				"REAL",
				"DATETIME",
				"SMALLDATETIME",
				"CHAR",
				"VARCHAR",
				"TEXT",
				"NCHAR",
				"NVARCHAR",
				"NTEXT",
				"BINARY",
				"VARBINARY",
				"IMAGE",
				"SQL_VARIANT",
				"TIMESTAMP",
				"UNIQUEIDENTIFIER"
			});
		}

		/// <summary>
		/// Logs the SQL and delegates; GetConstraints and GetColumnsInternal build their commands
		/// here.
		/// </summary>
		public override IDbCommand CreateCommand(string sql)
		{
			Trace.WriteLine("***** CreateCommand: " + sql);
			return base.CreateCommand(sql);
		}
	}
}

/*
 * Builds and caches Innovator item type metadata for the reporting engine. This covers each item
 * type's properties, with one label per language, and a display name per item type that is
 * registered as a data source alias. On first use the ItemTypeProperties getter reads the
 * session's Config and queries every Language item through AML for its code and label-column
 * suffix. From these it builds the extra SELECT columns, and ExecuteSqlQuery then runs one
 * ITEMTYPE/PROPERTY join over the driver's Innovator connection. The results go into a fresh
 * dictionary that replaces the static cache, and the item type names go into DataSourceAliases.
 * Field alias collections are held in static members that all requests share.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;
using Izenda.AdHoc;
using Izenda.AdHoc.Database;

namespace Aras.Izenda.Reporting
{
    /// <summary>
    /// AdHoc Settings.
    /// </summary>
    public class InnovatorAdHocSettings : AdHocSettings
    {

        #region Predefined Public Members

        /// <summary>
        /// Field aliases for <see cref="Property"/>.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly Dictionary<string, NameValueCollection> FieldAliasesDictionary = new Dictionary<string, NameValueCollection>();
        #endregion Predefined Public Members

        #region public properties

        /// <summary>
        /// Static and shared by all sessions; it is keyed by ITEMTYPE.INSTANCE_DATA, and each entry
        /// lists that item type's properties.
        /// </summary>
        private static Dictionary<string, List<Property>> _itemTypeProperties = null;
        /// <summary>
        /// Gets <see cref="ItemType"/> list.
        /// </summary>
        /// <value>The items.</value>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        public static Dictionary<string, List<Property>> ItemTypeProperties
        {
            get
            {
                // Reloads on first use, and also whenever the cache is empty, so a query that
                // returned no rows is retried on every access. There is no locking around this
                // rebuild: each one fills its own dictionary and publishes it only once complete.
                if (_itemTypeProperties == null || _itemTypeProperties.Count == 0)
                {
                    // Filled locally and assigned to the cache only after ExecuteSqlQuery returns,
                    // so readers never see a half-built dictionary.
                    var itemTypeProperties = new Dictionary<string, List<Property>>();

                    //Obtain suffixes as well as language codes
                    Config serverConfig = (Config)HttpContext.Current.Session[Config.SessionConfigKey];
                    // Needs a Config stored in the current session, so the first access has to
                    // happen inside a request that has one.
                    Aras.IOM.Item languages = serverConfig.InnovatorProxy.applyAML(@"<AML><Item type='Language' action='get' select='suffix, code' /></AML>");
                    List<String> labelWithSuffix = new List<string>();
                    Dictionary<string, string> codeSuffix = new Dictionary<string, string>();
                    for (int langIndex = 0; langIndex < languages.getItemCount(); langIndex++)
                    {
                        Aras.IOM.Item lang = languages.getItemByIndex(langIndex);
                        string suffix = lang.getProperty("suffix");
                        // Each suffix is pasted into SQL column names, so only suffixes made
                        // entirely of word characters are used. A null suffix counts as empty, and
                        // any other language is skipped and gets no label.
                        if (!Regex.IsMatch(suffix ?? string.Empty, @"^\w*$"))
                        {
                            continue;
                        }
                        // For suffix "_de" this adds "prop.LABEL_de AS PROP_LABEL_de", which lines
                        // up with the column ExecuteSqlQuery later reads as "PROP_LABEL" + suffix.
                        labelWithSuffix.Add(
                            string.Format(CultureInfo.InvariantCulture, "prop.LABEL{0} AS PROP_LABEL{0}", suffix));
                        // Keys on the language code; two languages with the same code make Add
                        // throw, and the rebuild is abandoned.
                        codeSuffix.Add(lang.getProperty("code"), suffix);
                    }

                    //Now execute default query to getting all property
                    ExecuteSqlQuery(codeSuffix, labelWithSuffix, itemTypeProperties);
                    _itemTypeProperties = itemTypeProperties;
                }
                return _itemTypeProperties;
            }
        }

        /// <summary>
        /// Gets or sets the language field aliases.
        /// </summary>
        /// <value>The dictionary of field aliases.</value>
        public static Dictionary<string, Dictionary<string, string>> LangFieldAliases { get; set; }

        /// <summary>
        /// Gets or sets the field aliases.
        /// </summary>
        /// <value>The field aliases.</value>
        [PropertySetEdition(IzendaAdHocEdition.Dashboards)]
        [PropertySetEdition(IzendaAdHocEdition.Enterprise)]
        [PropertySetEdition(IzendaAdHocEdition.Mulititenant)]
        [PropertySetEdition(IzendaAdHocEdition.Ondemand)]
        [PropertySetEdition(IzendaAdHocEdition.Silverlight)]
        [PropertySetEdition(IzendaAdHocEdition.Single)]
        [PropertySetEdition(IzendaAdHocEdition.WinForms)]
        [SettingsFormat(SettingFormatBasicTypes.Other,
                        SettingFormatParametr.CanBeUpdatedFromInterface)]
        public static NameValueCollection LangFieldAliasesProxy { get; set; }
        /// <summary>
        /// Gets or sets the field aliases.
        /// </summary>
        /// <value>The field aliases.</value>
        [PropertySetEdition(IzendaAdHocEdition.Dashboards)]
        [PropertySetEdition(IzendaAdHocEdition.Enterprise)]
        [PropertySetEdition(IzendaAdHocEdition.Mulititenant)]
        [PropertySetEdition(IzendaAdHocEdition.Ondemand)]
        [PropertySetEdition(IzendaAdHocEdition.Silverlight)]
        [PropertySetEdition(IzendaAdHocEdition.Single)]
        [PropertySetEdition(IzendaAdHocEdition.WinForms)]
        [SettingsFormat(SettingFormatBasicTypes.Other,
                        SettingFormatParametr.CanBeUpdatedFromInterface)]
        public static InnovatorNameValueCollection FieldAliasesCustom
        {
            get
            {
                // Created lazily with no locking; concurrent first calls may each create an
                // instance, and the last assignment wins.
                if (_fieldAliasesCustom == null)
                {
                    _fieldAliasesCustom = new InnovatorNameValueCollection();
                }
                return _fieldAliasesCustom;
            }
        }

        private static InnovatorNameValueCollection _fieldAliasesCustom;
        #endregion public properties

        #region protected methods
        private static void ExecuteSqlQuery(Dictionary<string, string> codeSuffix, List<string> labelWithSuffix, Dictionary<string, List<Property>> itemTypeProperties)
        {
            // The label columns come after a comma, so at least one language has to pass the
            // suffix check for this SELECT to be well formed.
            string sqlQuery = string.Format(CultureInfo.InvariantCulture,
                @"SELECT it.LABEL AS IT_LABEL, it.NAME AS IT_NAME, it.INSTANCE_DATA AS IT_INSTANCE_DATA, prop.NAME AS PROP_NAME, prop.DATA_TYPE AS PROP_DATA_TYPE, prop.DATA_SOURCE AS PROP_DATA_SOURCE, {0} FROM innovator.ITEMTYPE AS it INNER JOIN innovator.PROPERTY AS prop ON prop.SOURCE_ID = it.ID",
                string.Join(", ", labelWithSuffix));
            Driver adHocInnDriver = (Driver)AdHocContext.Driver;
            IDbCommand command = adHocInnDriver.CreateCommand(sqlQuery);
            // Uses the driver's Innovator connection instead of the one CreateCommand may attach;
            // RevertConection is called on it in the finally block.
            command.Connection = adHocInnDriver.InnovatorDbConnection;
            // Collects one display name per item type during the read, and these are copied into
            // DataSourceAliases only after the reader closes.
            Dictionary<string, string> data = new Dictionary<string, string>();

            try
            {
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Properties are grouped by the item type's INSTANCE_DATA value, which is
                        // also the table name used in the alias key below.
                        string itemType = reader["IT_INSTANCE_DATA"].ToString();
                        string propName = reader["PROP_NAME"].ToString();
                        List<Property> itemTypeProperty;
                        if (itemTypeProperties.ContainsKey(itemType))
                        {
                            itemTypeProperty = itemTypeProperties[itemType];
                        }
                        else
                        {
                            itemTypeProperty = new List<Property>();
                            itemTypeProperties.Add(itemType, itemTypeProperty);
                        }
                        // Gives one label per language code, read from that language's suffixed
                        // label column.
                        Dictionary<string, string> propertyLabels = new Dictionary<string, string>();
                        foreach (KeyValuePair<string, string> pair in codeSuffix)
                        {
                            propertyLabels[pair.Key] = reader["PROP_LABEL" + pair.Value].ToString();
                        }
                        // Requires a language with code "en"; without one this indexer throws
                        // KeyNotFoundException. An empty English label falls back to the raw
                        // property name.
                        if(String.IsNullOrEmpty(propertyLabels["en"]))
						{
							propertyLabels["en"] = propName;
						}
                        itemTypeProperty.Add(
                            new Property
                            {
                                Name = propName.ToUpperInvariant(),
                                Labels = propertyLabels,
                                DataType = reader["PROP_DATA_TYPE"].ToString(),
                                DataSource = reader["PROP_DATA_SOURCE"].ToString(),
                                SourceItem = itemType
                            });

                        // For instance data "PART" the key is "[innovator].[PART]".
                        string itemTypeSqlKey = string.Format(CultureInfo.InvariantCulture, "[innovator].[{0}]", itemType);
                        string label = reader["IT_LABEL"].ToString();
                        // Only the first row for each item type sets the alias. If its label is
                        // empty, the item type's NAME is used instead.
                        if (!data.ContainsKey(itemTypeSqlKey))
                        {
                            data.Add(itemTypeSqlKey, string.IsNullOrEmpty(label) ? reader["IT_NAME"].ToString() : label);
                        }
                    }
                }

                foreach (KeyValuePair<string, string> pair in data)
                {
                    // The indexer overwrites any existing alias for the same key, so a rebuild
                    // refreshes earlier values.
                    DataSourceAliases[pair.Key] = pair.Value;                    
                }
            }
            finally
            {
                // Runs whether or not the query or alias update throws, so the connection is
                // always passed back to the driver.
                adHocInnDriver.RevertConection(command.Connection);
            }
        }
        #endregion

        #region Nested Items

        #region Nested Property

        /// <summary>
        /// Property of <see cref="ItemType"/>.
        /// </summary>
        public class Property
        {
            /// <summary>
            /// Gets or sets the type of the object.
            /// </summary>
            /// <value>The type of the data.</value>
            public string DataType { get; set; }
            /// <summary>
            /// Gets or sets the object.
            /// </summary>
            /// <value>The source item.</value>
            public string SourceItem { get; set; }
            /// <summary>
            /// Gets or sets the object.
            /// </summary>
            /// <value>The name.</value>
            public string Name { get; set; }
            /// <summary>
            /// Gets or sets the object.
            /// </summary>
            /// <value>The DataSource.</value>
            public string DataSource { get; set; }
            /// <summary>
            /// Gets or sets the object.
            /// </summary>
            /// <value>The Labels.</value>
            public Dictionary<string, string> Labels = new Dictionary<string, string>();
            /// <summary>
            /// True if property data type is multilingual.
            /// </summary>
            /// <returns>True if property is multilingual.</returns>
            public bool IsMultilingual()
            {
                // Checks DataSource, not DataType, against "ml_string", ignoring case.
                return String.Compare(this.DataSource, "ml_string", StringComparison.OrdinalIgnoreCase) == 0;
            }
        }

        #endregion

        #endregion
    }
}

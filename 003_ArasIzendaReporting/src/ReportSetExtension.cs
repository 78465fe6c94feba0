/*
 * Extension data stored in a report item's extension property as DataContract XML, holding
 * per-report flags and client-side data. Load fetches the report item for the current request,
 * deserializes it, and localizes it for the session's Innovator language. It rewrites the JSON
 * metadata with property and item type labels, and rewrites the labels in the selected-item-types
 * markup. Item type labels come from GetItemTypeLabelFromServer, cached per load: by name in a
 * local table for the metadata, and by id in a thread-static table for the markup. SkipPermissions
 * then answers per-report questions from the deserialized dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Izenda.AdHoc;

namespace Aras.Izenda.Reporting
{
    [DataContract]
    public class ReportSetExtension
    {
        public const string DictionaryKey = "InnovatorExtension";

        /// <summary>
        /// Keyed by report name and read by SkipPermissions; the DataContractSerializer fills it
        /// through the private setter.
        /// </summary>
        [DataMember]
        public Dictionary<string, ReportExtension> ReportExtensions { get; private set; }

        [DataMember]
        public ClientReportSetData ClientData { get; set; }

        /// <summary>
        /// One serializer, shared across calls, reads the extension XML.
        /// </summary>
        static internal DataContractSerializer ReportExtensionsSerializer = new DataContractSerializer(typeof(ReportSetExtension));

        /// <summary>
        /// Cache of item type labels by id, one for each thread. It is reset on every Load,
        /// so it only reuses labels within one load.
        /// </summary>
        [ThreadStatic]
        static Dictionary<string, string> itemTypeLabelsById;

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        public static ReportSetExtension Load(InnovatorProxy innovator, ReportSet reportSet)
        {
            // Reset first, so each load asks the server again for every item type id it meets.
            itemTypeLabelsById = new Dictionary<string, string>();

            if (innovator == null)
            {
                throw new ArgumentNullException("innovator");
            }
            // A null report set is not an error; it simply has no extension.
            if (reportSet == null)
            {
                return null;
            }
            // The id comes from the request variable first and otherwise from the report set; see
            // Utility.GetReportId.
            Item reportItem = innovator.getItemById(Config.ReportItemTypeName, Utility.GetReportId(reportSet));
            string extensionXml = reportItem == null ? null : reportItem.getProperty("extension");
            // No item, or no extension property, gives null.
            if (extensionXml == null)
            {
                return null;
            }

            // Language code of the Innovator session, used to pick localized item type labels.
            string innovatorClientLocaleID = innovator.getI18NSessionContext().GetLanguageCode();

            using (var stringReader = new StringReader(extensionXml))
            {
                using (var xmlReader = new XmlTextReader(stringReader))
                {
                    var ext = (ReportSetExtension)ReportExtensionsSerializer.ReadObject(xmlReader);
                    if (ext != null)
                    {
                        // The metadata JSON is read as an object of objects: outer entries, then
                        // per-property entries whose values carry an itemType name.
                        Dictionary<string, object> metadataItems = DeserializeDataStringToObject(ext.ClientData.InnovatorReportMetadata);

                        var itemTypeLabels = new Dictionary<string, string>();

                        foreach (KeyValuePair<string, object> item in metadataItems)
                        {
                            // Outer entries that are not JSON objects are skipped.
                            Dictionary<string, object> firstLevelValues = item.Value as Dictionary<string, object>;
                            if (firstLevelValues == null)
                            {
                                continue;
                            }
                            foreach (KeyValuePair<string, object> itemInner in firstLevelValues)
                            {
                                // A breadcrumbs entry, matched ignoring case, is not a property
                                // and is left untouched.
                                if (string.Compare(itemInner.Key, "breadcrumbs", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    continue;
                                }

                                Dictionary<string, object> secondLevelValues = itemInner.Value as Dictionary<string, object>;
                                if (secondLevelValues == null)
                                {
                                    continue;
                                }

                                // propertyLabel comes from the custom alias table, looked up by
                                // the property key.
                                secondLevelValues["propertyLabel"] = InnovatorAdHocSettings.FieldAliasesCustom[itemInner.Key];
                                string itemTypeName = secondLevelValues["itemType"].ToString();
                                // Each distinct item type name is fetched once per load; for
                                // example, three properties of the same item type cost one server
                                // request.
                                if (!itemTypeLabels.ContainsKey(itemTypeName))
                                {
                                    itemTypeLabels.Add(itemTypeName, GetItemTypeLabelFromServer(innovator, itemTypeName, innovatorClientLocaleID));
                                }
                                secondLevelValues["itemTypeLabel"] = itemTypeLabels[itemTypeName];

                            }

                        }

                        // The enriched dictionaries are written back as JSON, replacing the stored
                        // metadata.
                        ext.ClientData.InnovatorReportMetadata = SerializeDataToJsonString(metadataItems);
                        string selectedItemTypesOld = ext.ClientData.SelectedItemTypes;
                        // The selected item types are markup parsed as XML. Only the first
                        // top-level node is localized, then the whole document is written back.
                        if (!string.IsNullOrEmpty(selectedItemTypesOld))
                        {
                            XmlDocument xDoc = WindowsAuthenticationHelper.CreateXmlDocument();
                            try
                            {
                                xDoc.LoadXml(selectedItemTypesOld);
                                XmlNodeList nodesList = xDoc.ChildNodes;
                                if (nodesList[0] != null)
                                {
                                    SelectedItemTypesLocalisation(innovator, (XmlElement)nodesList[0], innovatorClientLocaleID);
                                }

                                ext.ClientData.SelectedItemTypes = xDoc.OuterXml;
                            }
                            catch (XmlException x)
                            {
                                // Parse errors are rethrown as a new XmlException carrying only
                                // the message.
                                throw new XmlException(x.Message);
                            }
                        }
                    }

                    return ext;
                }
            }
        }

        /// <summary>
        /// Recursive walk of one selection element, read by child position. Child 0 carries the
        /// item type id in data-value, and child 3 the property in data-value. Child 8 is the
        /// display element, whose text becomes the label followed directly by the property with no
        /// separator. Children from index 9 on are nested selections, handled the same way. Without
        /// an id in child 0 the text is left alone, but the nested children are still walked.
        /// </summary>
        private static void SelectedItemTypesLocalisation(InnovatorProxy innovator, XmlElement div, string locale)
        {
            XmlNodeList nodeList = div.ChildNodes;
            if (nodeList.Count > 0 && nodeList[0] != null)
            {
                XmlElement it = (XmlElement)nodeList[0];
                string itemTypeId = it.GetAttribute("data-value");
                if (!string.IsNullOrEmpty(itemTypeId))
                {
                    // Each id is fetched once per load on this thread, through the by-id form of
                    // the lookup.
                    if (!itemTypeLabelsById.ContainsKey(itemTypeId))
                    {
                        string itemTypeLabel =
                            GetItemTypeLabelFromServer(innovator, null, locale, itemTypeId);

                        itemTypeLabelsById.Add(itemTypeId, itemTypeLabel);
                    }
                    string property = ((XmlElement)nodeList[3]).GetAttribute("data-value");
                    XmlElement el = (XmlElement)nodeList[8];
                    // A text first child is replaced as text. Otherwise the label is put in front
                    // of the existing markup as text.
                    if (el.FirstChild.NodeType == XmlNodeType.Text)
                    {
                        el.FirstChild.InnerText = itemTypeLabelsById[itemTypeId] + property;
                    }
                    else
                    {
                        el.PrependChild(el.OwnerDocument.CreateTextNode(itemTypeLabelsById[itemTypeId] + property));
                    }
                }
                for (int i = 9; i < nodeList.Count; i++)
                {
                    SelectedItemTypesLocalisation(innovator, (XmlElement)nodeList[i], locale);
                }
            }
        }

        /// <summary>
        /// Queries an ItemType selecting label and name. It looks up by id when one is given, and
        /// otherwise by instance_data equal to instanceData.
        /// </summary>
        internal static string GetItemTypeLabelFromServer(InnovatorProxy innovator, string instanceData, string locale, string id = null)
        {
            Item itItem = innovator.newItem("ItemType", "get");
            itItem.setAttribute("select", "label, name");

            if (string.IsNullOrEmpty(id))
            {
                itItem.setProperty("instance_data", instanceData);
            }
            else
            {
                itItem.setID(id);
            }

            itItem = itItem.apply();

            // Server errors become ItemErrorException carrying the error string.
            if (itItem.isError())
            {
                throw new Aras.IOME.ItemErrorException(itItem.getErrorString());
            }

            // Label preference is the label in the requested language, then the label read without
            // a language, then the name.
            string itemTypeLabel = itItem.getProperty("label", "", locale);
            if (string.IsNullOrEmpty(itemTypeLabel))
            {
                itemTypeLabel = itItem.getProperty("label");
            }
            if (string.IsNullOrEmpty(itemTypeLabel))
            {
                return itItem.getProperty("name");
            }
            return itemTypeLabel;
        }

        internal static string SerializeDataToJsonString(object data)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(data);
        }

        /// <summary>
        /// Returns null when the JSON is not an object, since DeserializeObject yields other types
        /// for arrays or plain values.
        /// </summary>
        internal static Dictionary<string, Object> DeserializeDataStringToObject(string data)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.DeserializeObject(data) as Dictionary<string, Object>;
        }

        public ReportSetExtension()
        {

        }

        /// <summary>
        /// True only when the dictionary exists, has the report name as a key with a non-null
        /// entry, and that entry's flag is set.
        /// </summary>
        internal bool SkipPermissions(string reportName)
        {
            return this.ReportExtensions != null
                && this.ReportExtensions.ContainsKey(reportName)
                && this.ReportExtensions[reportName] != null
                && this.ReportExtensions[reportName].SkipPermissions;
        }
    }
}

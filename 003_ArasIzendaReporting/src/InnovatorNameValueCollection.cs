/*
 * Name-value collection whose lookups ignore its stored entries. Instead they return a field alias
 * for the current session's Innovator language, read from the shared InnovatorAdHocSettings alias
 * table, with English as the fallback.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Web;

namespace Aras.Izenda.Reporting
{
    [SuppressMessage("Microsoft.Design", "CA1035:ICollectionImplementationsHaveStronglyTypedMembers")]
    [Serializable]
    public class InnovatorNameValueCollection : NameValueCollection
    {
        public InnovatorNameValueCollection() : base()
        {
        }

        protected InnovatorNameValueCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Indexing by key goes through the localized Get rather than the stored values.
        /// </summary>
        public new string this[string key] => Get(key);

        public override string Get(string name)
        {
            return GetLocalizedName(name);
        }

        /// <summary>
        /// Needs a current HTTP context whose session holds the Config under
        /// Config.SessionConfigKey. The language's alias is used only when it is non-empty;
        /// otherwise the English table's value is returned as is, even when empty or null.
        /// </summary>
        private static string GetLocalizedName(String key)
        {
            Config config = (Config)HttpContext.Current.Session[Config.SessionConfigKey];

            var isoCode = config.InnovatorProxy.getI18NSessionContext().GetLanguageCode();
            if (InnovatorAdHocSettings.FieldAliasesDictionary.ContainsKey(isoCode) &&
                !String.IsNullOrEmpty(InnovatorAdHocSettings.FieldAliasesDictionary[isoCode][key]))
            {
                return InnovatorAdHocSettings.FieldAliasesDictionary[isoCode][key];
            }
            if (InnovatorAdHocSettings.FieldAliasesDictionary.ContainsKey("en"))
            {
                return InnovatorAdHocSettings.FieldAliasesDictionary["en"][key];
            }

            // Reached only when neither the session language nor "en" has a table. It stores an
            // empty table for the language and returns an empty string.
            InnovatorAdHocSettings.FieldAliasesDictionary[isoCode] = new NameValueCollection();
            return string.Empty;

        }


    }
}

// Stand-in for the item server's client libraries (Aras.IOM, Aras.IOME, Aras.I18NUtils), which can't be
// had here: only the members that 003 calls. Items wrap AML documents; Innovator and HttpServerConnection
// send AML over HTTP (a SOAP envelope) to the server URL they were given.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Aras.IOM
{
    public enum UrlType
    {
        None,
        SecurityToken
    }

    public class Item
    {
        private readonly XmlElement[] nodes;
        private readonly XmlElement fault;
        private readonly XmlElement result;
        private readonly Innovator innovator;

        internal Item(Innovator innovator, XmlDocument dom) : this(innovator, dom, null)
        {
        }

        /// <summary>One item of a reply, or, without a node, the items of the whole reply.</summary>
        private Item(Innovator innovator, XmlDocument dom, XmlElement node)
        {
            this.innovator = innovator;
            this.dom = dom;
            fault = (XmlElement)dom.SelectSingleNode("//*[local-name()='Fault']");
            result = (XmlElement)dom.SelectSingleNode("//Result");
            if (node != null)
                nodes = new[] { node };
            else if (fault != null)
                nodes = new XmlElement[0];
            else
                nodes = (result != null ? result.SelectNodes("Item") : dom.SelectNodes("/Item")).Cast<XmlElement>().ToArray();
        }

        public XmlDocument dom { get; private set; }

        private XmlElement Node => nodes.Length > 0 ? nodes[0] : null;

        public bool isError() => fault != null;

        public bool isEmpty() => fault != null && getErrorCode() == "0";

        public bool isCollection() => nodes.Length > 1;

        public string getErrorCode() => fault == null ? null : fault.SelectSingleNode("faultcode")?.InnerText ?? string.Empty;

        public string getErrorString() => fault == null ? null : fault.SelectSingleNode("faultstring")?.InnerText ?? string.Empty;

        public string getResult() => result == null ? string.Empty : result.InnerText;

        public int getItemCount() => isError() ? (isEmpty() ? 0 : -1) : nodes.Length;

        public Item getItemByIndex(int index) => new Item(innovator, dom, nodes[index]);

        public string getID() => Node?.GetAttribute("id");

        public void setID(string id) => Node.SetAttribute("id", id);

        public void setAttribute(string name, string value) => Node.SetAttribute(name, value);

        public string getProperty(string name) => getProperty(name, null);

        public string getProperty(string name, string defaultValue)
        {
            XmlElement property = Node == null ? null : (XmlElement)Node.SelectSingleNode(name);
            return property == null ? defaultValue : property.InnerText;
        }

        /// <summary>A multilingual property in the given language (an element carrying xml:lang).</summary>
        public string getProperty(string name, string defaultValue, string lang)
        {
            if (Node == null) return defaultValue;
            foreach (XmlElement property in Node.ChildNodes.OfType<XmlElement>())
            {
                if (property.LocalName == name && property.GetAttribute("xml:lang") == lang) return property.InnerText;
            }
            return defaultValue;
        }

        public void setProperty(string name, string value)
        {
            XmlElement property = (XmlElement)Node.SelectSingleNode(name) ?? (XmlElement)Node.AppendChild(dom.CreateElement(name));
            property.InnerText = value;
        }

        public Item apply() => innovator.applyAML("<AML>" + Node.OuterXml + "</AML>");
    }

    public class I18NSessionContext
    {
        private readonly XmlNode context;

        internal I18NSessionContext(XmlNode context) { this.context = context; }

        private string Value(string name) => context?.SelectSingleNode(name)?.InnerText ?? string.Empty;

        public string GetLanguageCode() => Value("language_code");

        public string GetLanguageSuffix() => Value("language_suffix");

        public string GetLocale() => Value("locale");

        public string GetTimeZone() => Value("time_zone");

        public int GetCorporateToLocalOffset()
        {
            string offset = Value("corporate_to_local_offset");
            return offset.Length == 0 ? 0 : int.Parse(offset, CultureInfo.InvariantCulture);
        }
    }

    public class HttpServerConnection
    {
        private readonly string serverUrl;
        private readonly string database;
        private readonly string user;
        private readonly string password;
        private readonly string locale;
        private readonly string timeZone;
        private readonly CookieContainer cookies = new CookieContainer();

        public HttpServerConnection(string serverUrl, string database, string user, string password, string locale, string timeZone)
        {
            this.serverUrl = serverUrl;
            this.database = database;
            this.user = user;
            this.password = password;
            this.locale = locale;
            this.timeZone = timeZone;
        }

        internal I18NSessionContext Context { get; private set; }

        public void AppendCookies(CookieCollection collection) => cookies.Add(collection);

        public Item Login()
        {
            XmlDocument reply = CallAction("ValidateUser", "<Item/>");
            Context = new I18NSessionContext(reply.SelectSingleNode("//Result/i18nsessioncontext"));
            return new Item(null, reply);
        }

        public void Logout() => CallAction("Logoff", "<logoff/>");

        /// <summary>Sends one SOAP action with the user's credentials and returns the reply envelope.</summary>
        internal XmlDocument CallAction(string action, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(serverUrl);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.CookieContainer = cookies;
            request.Headers["SOAPAction"] = action;
            request.Headers["DATABASE"] = database;
            request.Headers["AUTHUSER"] = user;
            using (MD5 md5 = MD5.Create())
            {
                request.Headers["AUTHPASSWORD"] = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty))).Replace("-", "").ToLowerInvariant();
            }
            if (!string.IsNullOrEmpty(locale)) request.Headers["LOCALE"] = locale;
            if (!string.IsNullOrEmpty(timeZone)) request.Headers["TIMEZONE_NAME"] = timeZone;
            byte[] bytes = Encoding.UTF8.GetBytes("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><" +
                action + ">" + body + "</" + action + "></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            var reply = new XmlDocument { XmlResolver = null };
            using (response) reply.Load(response.GetResponseStream());
            return reply;
        }
    }

    public static class IomFactory
    {
        public static Innovator CreateInnovator(HttpServerConnection connection) => new Innovator(connection);
    }

    public class Innovator
    {
        private readonly HttpServerConnection connection;

        public Innovator(HttpServerConnection connection) { this.connection = connection; }

        public HttpServerConnection getConnection() => connection;

        public I18NSessionContext getI18NSessionContext() => connection.Context;

        public XmlDocument newXMLDocument() => new XmlDocument { XmlResolver = null };

        public Item newItem(string itemTypeName, string action)
        {
            XmlDocument dom = newXMLDocument();
            XmlElement node = (XmlElement)dom.AppendChild(dom.CreateElement("Item"));
            node.SetAttribute("type", itemTypeName);
            if (action != null) node.SetAttribute("action", action);
            return new Item(this, dom);
        }

        public Item applyAML(string aml)
        {
            XmlDocument request = newXMLDocument();
            request.LoadXml(aml);
            return new Item(this, connection.CallAction("ApplyAML", request.DocumentElement.OuterXml));
        }

        public Item applySQL(string sql) => new Item(this, connection.CallAction("ApplySQL", "<sql>" + System.Security.SecurityElement.Escape(sql) + "</sql>"));

        public Item applyMethod(string methodName, string body) =>
            applyAML("<AML><Item type=\"Method\" action=\"" + methodName + "\">" + body + "</Item></AML>");

        /// <summary>The item, or null when the server finds none.</summary>
        public Item getItemById(string itemTypeName, string id)
        {
            Item item = newItem(itemTypeName, "get");
            item.setID(id ?? string.Empty);
            Item result = item.apply();
            return result.isError() || result.getItemCount() != 1 ? null : result;
        }

        public ArrayList getFileUrls(ArrayList fileIds, UrlType urlType)
        {
            Item files = applyAML("<AML><Item type=\"File\" action=\"GetFileUrls\"><ids>" + string.Join(",", fileIds.ToArray()) +
                "</ids><url_type>" + urlType + "</url_type></Item></AML>");
            var urls = new ArrayList();
            for (int i = 0; i < files.getItemCount(); i++) urls.Add(files.getItemByIndex(i).getProperty("url"));
            return urls;
        }
    }
}

namespace Aras.IOME
{
    public class ItemErrorException : Exception
    {
        public ItemErrorException(string message) : base(message) { }

        public ItemErrorException(Aras.IOM.Item item) : base(item.getErrorString()) { }
    }
}

namespace Aras.I18NUtils
{
    public static class DateTimeConverter
    {
        /// <summary>Parses the server's neutral date string (yyyy-MM-ddTHH:mm:ss).</summary>
        public static DateTime ParseFromLocal(string timeZoneName, string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Minutes to add to a time in the second zone to get it in the first; an empty name is this machine's zone.</summary>
        public static int OffsetBetweenTimeZones(string firstZone, string secondZone)
        {
            DateTime now = DateTime.UtcNow;
            return (int)(Zone(firstZone).GetUtcOffset(now) - Zone(secondZone).GetUtcOffset(now)).TotalMinutes;
        }

        private static TimeZoneInfo Zone(string name) =>
            string.IsNullOrEmpty(name) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(name);
    }
}

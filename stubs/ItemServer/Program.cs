// Stand-in for the item server, which can't be had here. Holds items in memory, seeded from an XML
// data file, and answers the AML and server methods that 003 sends through the client libraries.
// The licence request is always refused.
// Usage: mono ItemServer.exe <port> <data file>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace ItemServer
{
    public class Server
    {
        const string I18N = "http://www.aras.com/I18N";
        readonly XmlDocument data = new XmlDocument { XmlResolver = null };
        readonly HttpListener listener = new HttpListener();
        readonly int port;

        public Server(int port, string dataFile)
        {
            this.port = port;
            data.Load(dataFile);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0], CultureInfo.InvariantCulture), args[1]);
            Console.WriteLine("Item server on http://127.0.0.1:{0}/", args[0]);
            server.Run();
        }

        /// <summary>Starts listening and answers requests on a background thread.</summary>
        public Server Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
            return this;
        }

        public void Run()
        {
            listener.Start();
            Loop();
        }

        public void Stop() => listener.Close();

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string reply;
                lock (data)
                {
                    try { reply = Answer(context.Request); }
                    catch (Exception e) { reply = Fault("SOAP-ENV:Server", e.Message); }
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body>" + reply + "</SOAP-ENV:Body></SOAP-ENV:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static string Fault(string code, string text) =>
            "<SOAP-ENV:Fault><faultcode>" + code + "</faultcode><faultstring>" + System.Security.SecurityElement.Escape(text) + "</faultstring></SOAP-ENV:Fault>";

        IEnumerable<XmlElement> Items(string type) =>
            data.DocumentElement.SelectNodes("Item").Cast<XmlElement>().Where(i => string.Equals(i.GetAttribute("type"), type, StringComparison.OrdinalIgnoreCase));

        static string Prop(XmlElement item, string name) => item.SelectSingleNode(name)?.InnerText ?? string.Empty;

        static IEnumerable<string> List(string value) => value.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0);

        // The session of this request: user, language and settings, from the headers the client sends.
        XmlElement user;
        string language;

        string Answer(HttpListenerRequest request)
        {
            var body = new XmlDocument { XmlResolver = null };
            body.Load(request.InputStream);
            string action = request.Headers["SOAPAction"];
            XmlElement call = (XmlElement)body.SelectSingleNode("//*[local-name()='Body']/*");
            user = Items("User").FirstOrDefault(u => Prop(u, "login_name") == request.Headers["AUTHUSER"] && Prop(u, "password") == request.Headers["AUTHPASSWORD"]);
            if (user == null || request.Headers["DATABASE"] != data.DocumentElement.GetAttribute("database"))
            {
                return Fault("SOAP-ENV:Server.Authentication", "Authentication failed for " + request.Headers["AUTHUSER"]);
            }
            string locale = request.Headers["LOCALE"] ?? Prop(user, "locale");
            string code = locale.Split('-')[0].ToLowerInvariant();
            XmlElement lang = Items("Language").FirstOrDefault(l => Prop(l, "code") == code) ?? Items("Language").First(l => Prop(l, "code") == Prop(user, "language_code"));
            language = Prop(lang, "code");
            switch (action)
            {
                case "ValidateUser":
                    return "<Result><id>" + user.GetAttribute("id") + "</id><i18nsessioncontext><locale>" + locale + "</locale><language_code>" + language +
                        "</language_code><language_suffix>" + Prop(lang, "suffix") + "</language_suffix><time_zone>" + (request.Headers["TIMEZONE_NAME"] ?? Prop(user, "time_zone")) +
                        "</time_zone><corporate_to_local_offset>" + Prop(user, "corporate_to_local_offset") + "</corporate_to_local_offset></i18nsessioncontext></Result>";
                case "Logoff":
                    return "<Result>OK</Result>";
                case "ApplyAML":
                    var result = new StringBuilder();
                    foreach (XmlElement item in call.SelectNodes("AML/Item"))
                    {
                        string answer = Apply(item);
                        if (answer.StartsWith("<SOAP-ENV:Fault", StringComparison.Ordinal)) return answer;
                        result.Append(answer);
                    }
                    return result.ToString().StartsWith("<Result>", StringComparison.Ordinal) ? result.ToString() : "<Result>" + result + "</Result>";
                default:
                    return Fault("SOAP-ENV:Server", "Action " + action + " is not supported");
            }
        }

        string Apply(XmlElement request)
        {
            string type = request.GetAttribute("type");
            string action = request.GetAttribute("action");
            // Only the four method names in Method are answered, and any other name gets a fault,
            // whereas the item server runs any method defined in it.
            if (type == "Method") return Method(action, request);
            switch (action)
            {
                case "get":
                    List<XmlElement> found = Items(type).Where(i => Matches(i, request)).ToList();
                    if (found.Count == 0) return Fault("0", "No items of type " + type + " found.");
                    return string.Concat(found.Select(Output));
                case "add":
                    XmlElement added = (XmlElement)data.DocumentElement.AppendChild(data.CreateElement("Item"));
                    added.SetAttribute("type", type);
                    added.SetAttribute("id", request.HasAttribute("id") ? request.GetAttribute("id") : Guid.NewGuid().ToString("N").ToUpperInvariant());
                    Set(added, request);
                    return Output(added);
                case "edit":
                case "update":
                case "delete":
                    XmlElement item = Items(type).FirstOrDefault(i => i.GetAttribute("id") == request.GetAttribute("id"));
                    if (item == null) return Fault("SOAP-ENV:Server", "No item of type " + type + " with id " + request.GetAttribute("id"));
                    string lockedBy = Prop(item, "locked_by_id");
                    if (action == "update" && lockedBy != user.GetAttribute("id")) return Fault("SOAP-ENV:Server", "The item is not locked by you");
                    if (action != "update" && lockedBy.Length > 0 && lockedBy != user.GetAttribute("id")) return Fault("SOAP-ENV:Server", "The item is locked by someone else");
                    if (action == "delete")
                    {
                        item.ParentNode.RemoveChild(item);
                        return "<Result>OK</Result>";
                    }
                    Set(item, request);
                    // edit locks, updates and unlocks; update keeps the lock
                    if (action == "edit" && item.SelectSingleNode("locked_by_id") != null) item.SelectSingleNode("locked_by_id").InnerText = "";
                    return Output(item);
                case "GetFileUrls":
                    return string.Concat(List(Prop(request, "ids")).Select(id =>
                    {
                        XmlElement file = Items("File").FirstOrDefault(f => f.GetAttribute("id") == id);
                        string url = file == null ? "" : "http://127.0.0.1:" + port + "/vault/" + id + "/" + Uri.EscapeDataString(Prop(file, "filename")) + "?token=" + Guid.NewGuid().ToString("N");
                        return "<Item type=\"File\" id=\"" + id + "\"><url>" + System.Security.SecurityElement.Escape(url) + "</url></Item>";
                    }));
                case "GetSelfReportingLicenseData":
                    return Fault("SOAP-ENV:Server.FeatureHasNoLicensesException", "There are no licenses for the feature Self-Reporting");
                default:
                    return Fault("SOAP-ENV:Server", "Action " + action + " on " + type + " is not supported");
            }
        }

        void Set(XmlElement item, XmlElement request)
        {
            foreach (XmlElement property in request.ChildNodes.OfType<XmlElement>())
            {
                XmlElement target = (XmlElement)item.SelectSingleNode(property.Name) ?? (XmlElement)item.AppendChild(data.CreateElement(property.Name));
                target.InnerText = property.InnerText;
            }
            XmlElement modified = (XmlElement)item.SelectSingleNode("modified_on") ?? (XmlElement)item.AppendChild(data.CreateElement("modified_on"));
            modified.InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>The id, the property criteria (compared without case, as the database does), the idlist and the where clause (COL='v' or COL in ('a','b'), joined by AND).</summary>
        static bool Matches(XmlElement item, XmlElement request)
        {
            if (request.HasAttribute("id") && item.GetAttribute("id") != request.GetAttribute("id")) return false;
            if (request.HasAttribute("idlist") && !List(request.GetAttribute("idlist")).Contains(item.GetAttribute("id"))) return false;
            foreach (XmlElement criterion in request.ChildNodes.OfType<XmlElement>().Where(c => c.Name != "select"))
            {
                if (!string.Equals(Prop(item, criterion.Name), criterion.InnerText, StringComparison.OrdinalIgnoreCase)) return false;
            }
            string where = request.GetAttribute("where");
            foreach (string condition in Regex.Split(where, @"\s+AND\s+", RegexOptions.IgnoreCase).Where(c => c.Trim().Length > 0))
            {
                // Only a plain comparison or an in-list of quoted values is understood here, and
                // any other condition throws; Loop turns that into a server fault. The item server
                // puts the where attribute into its SQL, so it takes any SQL condition there.
                Match m = Regex.Match(condition.Trim(), @"^\[?(\w+)\]?\s*(=|\s+in\s+)\s*\(?(.*?)\)?$", RegexOptions.IgnoreCase);
                if (!m.Success) throw new InvalidOperationException("Unsupported where clause: " + condition);
                string column = m.Groups[1].Value.ToLowerInvariant();
                string value = column == "id" ? item.GetAttribute("id") : Prop(item, column);
                var values = Regex.Matches(m.Groups[3].Value, "'((?:[^']|'')*)'").Cast<Match>().Select(v => v.Groups[1].Value.Replace("''", "'"));
                if (!values.Contains(value, StringComparer.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>An item as the client gets it: multilingual properties in the session's language, with each language's value beside it.</summary>
        string Output(XmlElement item)
        {
            var copy = (XmlElement)item.CloneNode(false);
            foreach (IGrouping<string, XmlElement> property in item.ChildNodes.OfType<XmlElement>().GroupBy(p => p.Name))
            {
                XmlElement plain = property.FirstOrDefault(p => p.GetAttribute("xml:lang") == language)
                    ?? property.FirstOrDefault(p => p.GetAttribute("xml:lang") == "en") ?? property.First();
                XmlElement value = (XmlElement)copy.AppendChild(data.CreateElement(property.Key));
                value.InnerText = plain.InnerText;
                foreach (XmlElement translated in property.Where(p => p.HasAttribute("xml:lang")))
                {
                    XmlElement i18n = (XmlElement)copy.AppendChild(data.CreateElement("i18n", property.Key, I18N));
                    i18n.SetAttribute("xml:lang", translated.GetAttribute("xml:lang"));
                    i18n.InnerText = translated.InnerText;
                }
            }
            return copy.OuterXml;
        }

        string Method(string name, XmlElement request)
        {
            List<string> identities = List(Prop(user, "identities")).ToList();
            switch (name)
            {
                case "GetCurrentUserIdentities":
                    return string.Concat(Items("Identity").Where(i => identities.Contains(i.GetAttribute("id"))).Select(Output));
                case "GetSSRSetting":
                    XmlElement settings = Items("SelfServiceReportSettings").FirstOrDefault(s => Prop(s, "user_id") == user.GetAttribute("id"));
                    return "<Item type=\"SelfServiceReportSettings\">" + string.Concat(new[] { "hide_advanced", "hide_all", "allow_excluded_properties", "hide_advanced_for_all" }
                        .Select(p => "<" + p + ">" + (settings != null && Prop(settings, p) == "1" ? "true" : "false") + "</" + p + ">")) + "</Item>";
                case "GetItemTypesLastUpdate":
                    return "<Result>" + Items("ItemType").Select(i => Prop(i, "modified_on")).Max() + "</Result>";
                case "GetPermissionsClause":
                    string column = "[innovator].[" + Prop(request, "tablename") + "].[PERMISSION_ID]";
                    var granted = Items("Permission").Where(p => List(Prop(p, "can_get_identities")).Any(identities.Contains)).Select(p => "'" + p.GetAttribute("id") + "'").ToList();
                    string sql = granted.Count == 0 ? "1=0" : column + " IN (" + string.Join(",", granted) + ")";
                    if (Prop(request, "allow_nulls") == "true") sql = "(" + sql + " OR " + column + " IS NULL)";
                    return "<Item type=\"Method\"><sql>" + System.Security.SecurityElement.Escape(sql) + "</sql></Item>";
                default:
                    return Fault("SOAP-ENV:Server", "Method " + name + " is not supported");
            }
        }
    }
}

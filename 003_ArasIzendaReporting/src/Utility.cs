/*
 * Shared helpers for the reporting layer: ordinal case-insensitive string extensions, resolving an
 * Innovator report id, JSON serialization, loading site files, finding a report by name, and
 * expanding URL patterns. A report id is resolved from the current request or from Izenda report
 * metadata. It is any run of 32 hex digits found with IdRegex, and for report sets the request
 * variable under Config.ItemIdParamName takes priority. TransformUrl feeds request server
 * variables to CoreCommonUtilities. That class splits the server and client URLs into prefix,
 * host, port, path and folder, then substitutes the $[...] tokens.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Aras.Server.Core;
using Izenda.AdHoc;

namespace Aras.Izenda.Reporting
{
    /// <summary>
    /// Exposes the client URL, report id and access rights that a hosting page provides.
    /// </summary>
    public interface IInnovatorPage
    {
        [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
        string InnovatorClientUrl { get; }
        string ReportId { get; }
        string AccessRights { get; }
    }


    public enum ItemTypeMode
    {
        Featured, All, Advanced
    }

    public static class Utility
    {
        /// <summary>
        /// Culture agnostic StartsWith
        /// </summary>
        internal static bool StartsWithInvariant(this string s, string ss)
        {
            return s.StartsWith(ss, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Culture agnostic IndexOf
        /// </summary>
        internal static int IndexOfInvariant(this string s, string ss)
        {
            return s.IndexOf(ss, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Culture invariant string.Format 
        /// </summary>
        public static string FormatInvariant(this string s, params object[] args)
        {
            // Numbers and dates are formatted with the invariant culture, so output does not
            // change with the server's culture.
            return string.Format(CultureInfo.InvariantCulture, s, args);
        }

        /// <summary>
        /// Culture invariant equality test
        /// </summary>
        internal static bool EqualsInvariant(this string s, string s2)
        {
            return s.Equals(s2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns Innovator id of a report based on current request. Returns <c>null</c> in case of error
        /// </summary>
        internal static string GetReportId(this ReportInfo reportInfo)
        {
            return GetReportInfoReportId(reportInfo);
        }

        /// <summary>
        /// With no report info, falls back to the request variable. Otherwise the name wins over
        /// ReportID: a ReportID holding id A and a Name "Sales (B)", where B is 32 hex digits,
        /// returns B. A non-blank ReportID with no id, together with a name without one, yields an
        /// empty string rather than null.
        /// </summary>
        public static string GetReportInfoReportId(ReportInfo reportInfo)
        {
            if (reportInfo == null)
            {
                return Config.GetHttpVariable(Config.ItemIdParamName);
            }
            string reportId = null;
            if (!string.IsNullOrWhiteSpace(reportInfo.ReportID))
            {
                // ReportID is matched as given, so a lower-case id stays lower-case; the name is
                // upper-cased first.
                reportId = IdRegex.Match(reportInfo.ReportID).Value;
            }
            if (!string.IsNullOrWhiteSpace(reportInfo.Name) && IdRegex.IsMatch(reportInfo.Name.ToUpperInvariant()))
            {
                reportId = IdRegex.Match(reportInfo.Name.ToUpperInvariant()).Value;
            }
            return reportId;
        }

        /// <summary>
        /// Returns the upper-cased name of a report without its id suffix. Returns <c>null</c> if there is no name
        /// </summary>
        internal static string GetKeyedName(this ReportInfo reportInfo)
        {
            string name = reportInfo == null || reportInfo.Name == null ? null : reportInfo.Name.ToUpperInvariant();
            if (name != null)
            {
                // Removes every run of whitespace followed by a parenthesized 32-hex id; for
                // example, "SALES (" plus 32 hex digits plus ")" becomes "SALES".
                name = IdSuffixRegex.Replace(name, "");
            }
            return name;
        }

        /// <summary>
        /// Innovator ids are exactly 32 hex digits, matched ignoring case. Match finds the first
        /// such run anywhere, including inside a longer hex run.
        /// </summary>
        internal static readonly Regex IdRegex = new Regex("[0-9A-F]{32}", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        internal static readonly Regex IdSuffixRegex = new Regex(@"\s*\([0-9A-F]{32}\)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns Innovator id of a report based on current request. Returns <c>null</c> in case of error
        /// </summary>
        internal static string GetReportId(this ReportSet reportSet)
        {
            // The value from Config.GetHttpVariable under the item id name wins when it is not
            // blank.
            string reportId = Config.GetHttpVariable(Config.ItemIdParamName);
            if (!string.IsNullOrWhiteSpace(reportId))
            {
                return reportId;
            }

            if (reportSet == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(reportId) && reportSet.ReportID != null)
            {
                // ReportID is matched as given. When it holds no id, the upper-cased report name
                // is tried next, and an empty string results if neither has one.
                reportId = IdRegex.Match(reportSet.ReportID).Value;
            }
            if (string.IsNullOrWhiteSpace(reportId))
            {
                reportId = IdRegex.Match(reportSet.ReportName.ToUpperInvariant()).Value;
            }
            return reportId;

        }

        internal static void CheckNullArgument(object param, string paramName)
        {
            if (param == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        /// <summary>
        /// Serializes with DataContractJsonSerializer for the given type and decodes the bytes as
        /// UTF-8.
        /// </summary>
        public static string SerializeDataToJsonString(object data, Type type)
        {
            var serializer = new DataContractJsonSerializer(type);
            byte[] jsonBytes = null;
            string jsonString = null;
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, data);

                int count = Convert.ToInt32(stream.Length);
                // The buffer is one byte longer than the stream. For example, 12 bytes of JSON
                // give a 13-byte buffer; its final zero byte, along with any other zero byte, is
                // dropped before decoding, leaving the 12 JSON bytes.
                jsonBytes = new byte[count + 1];
                stream.Position = 0;
                stream.Read(jsonBytes, 0, count);

                byte[] fixedArr = (from byte b in jsonBytes where b != 0 select b).ToArray();
                jsonString = Encoding.UTF8.GetString(fixedArr);
                stream.Flush();
            }
            return jsonString;
        }

        /// <summary>
        /// Maps an app-relative path such as ~/Innovator/... to disk through the current request,
        /// so it needs an HTTP context.
        /// </summary>
        internal static String LoadFromFile(String subUrl)
        {
            return System.IO.File.ReadAllText(System.Web.HttpContext.Current.Server.MapPath(subUrl));
        }

        /// <summary>
        /// Returns the first report whose name equals name ignoring case, or null.
        /// </summary>
        internal static Report GetReportByName(this ReportSet reportSet, string name)
        {
            for (int i = 0; i < reportSet.Reports.Count; i++)
            {
                if (EqualsInvariant(name, reportSet.Reports[i].Name))
                {
                    return reportSet.Reports[i];
                }
            }

            return null;
        }

        /// <summary>
        /// No value provider is passed, so every token comes from the server variables in table.
        /// </summary>
        internal static string TransformUrl(string inputUrl, NameValueCollection table)
        {
            return CoreCommonUtilities.TransformUrlPatternToUrl(inputUrl, table, null);
        }
    }
}

namespace Aras.Server.Core
{
    internal static class CoreCommonUtilities
    {
        /// <summary>
        /// Expands $[http_..._server] and $[http_..._client] tokens from server variables.
        /// SERVER_PORT_SECURE, SERVER_NAME, SERVER_PORT and SCRIPT_NAME describe the server side;
        /// HTTP_HOST, HTTPS and URL describe the client side. The optional provider can override
        /// any computed piece. SCRIPT_NAME, HTTP_HOST and URL must be present whenever the pattern
        /// contains $.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        internal static string TransformUrlPatternToUrl(
            string urlPattern, NameValueCollection patternValueCollection, Func<string, string> patternValueProvider)
        {
            if (urlPattern == null)
            {
                throw new ArgumentNullException("urlPattern");
            }
            if (patternValueCollection == null)
            {
                throw new ArgumentNullException("patternValueCollection");
            }
            // A pattern with no $ is returned unchanged, not even lower-cased.
            if (!urlPattern.Contains("$"))
            {
                return urlPattern;
            }

            string innovatorScriptName = patternValueCollection["SCRIPT_NAME"];
            string innovatorHostName = patternValueCollection["SERVER_NAME"];
            string innovatorPort = patternValueCollection["SERVER_PORT"];
            string innovatorPortIsSecure = patternValueCollection["SERVER_PORT_SECURE"];
            string clientHost = patternValueCollection["HTTP_HOST"];
            string clientProtocol = patternValueCollection["HTTPS"];
            string clientUrl = patternValueCollection["URL"];

            string innovatorHttpPrefix;
            string innovatorPortNumber;
            string innovatorPath;
            string innovatorFolder;

            string innovatorHostNameFull = innovatorHostName;
            // A secure flag of 0 means http, with the port shown unless it is 80. Any other value
            // means https, with the port shown unless it is 443.
            if (string.Equals(innovatorPortIsSecure, "0", StringComparison.OrdinalIgnoreCase))
            {
                innovatorHttpPrefix = "http://";
                if (!string.Equals(innovatorPort, "80", StringComparison.OrdinalIgnoreCase))
                {
                    innovatorPortNumber = ":" + innovatorPort;
                }
                else
                {
                    innovatorPortNumber = "";
                }
            }
            else
            {
                innovatorHttpPrefix = "https://";
                if (!string.Equals(innovatorPort, "443"))
                {
                    innovatorPortNumber = ":" + innovatorPort;
                }
                else
                {
                    innovatorPortNumber = "";
                }
            }

            string clientHttpPrefix;
            string clientHostName;
            string clientPortNumber;

            // HTTP_HOST is split at its first colon; for example, srv:8080 gives host name srv and
            // port 8080.
            int pos = clientHost.IndexOf(":", StringComparison.Ordinal);
            if (pos < 0)
            {
                clientHostName = clientHost;
                clientPortNumber = "";
            }
            else
            {
                clientHostName = clientHost.Substring(0, pos);
                clientPortNumber = clientHost.Substring(pos + 1);
            }

            // HTTPS equal to off, in any case, means http; anything else means https. An empty or
            // default port is dropped; any other port gets a leading colon.
            if (string.Equals(clientProtocol, "off", StringComparison.OrdinalIgnoreCase))
            {
                clientHttpPrefix = "http://";
                if (clientPortNumber.Length == 0 || string.Equals(clientPortNumber, "80", StringComparison.OrdinalIgnoreCase))
                {
                    clientPortNumber = "";
                }
                else
                {
                    clientPortNumber = ":" + clientPortNumber;
                }
            }
            else
            {
                clientHttpPrefix = "https://";
                if (clientPortNumber.Length == 0 || string.Equals(clientPortNumber, "443", StringComparison.OrdinalIgnoreCase))
                {
                    clientPortNumber = "";
                }
                else
                {
                    clientPortNumber = ":" + clientPortNumber;
                }
            }

            // Example: SCRIPT_NAME /App/Server/page.aspx gives path /App and folder /Server.
            // /Server/page.aspx gives an empty path and folder Server without its slash.
            // /page.aspx gives path / and an empty folder.
            pos = innovatorScriptName.LastIndexOf("/", StringComparison.Ordinal);
            if (pos > 0)
            {
                innovatorFolder = innovatorScriptName.Substring(0, pos);
                pos = innovatorFolder.LastIndexOf("/", StringComparison.Ordinal);
                if (pos > 0)
                {
                    innovatorPath = innovatorFolder.Substring(0, pos);
                    innovatorFolder = innovatorFolder.Substring(pos);
                }
                else
                {
                    innovatorPath = string.Empty;
                    innovatorFolder = innovatorFolder.Substring(1);
                }
            }
            else
            {
                innovatorPath = "/";
                innovatorFolder = "";
            }

            string clientPath;
            string clientFolder;
            // The client URL is split the same way, except that a single-level folder gives path /
            // rather than an empty path.
            pos = clientUrl.LastIndexOf("/", StringComparison.Ordinal);
            if (pos > 0)
            {
                clientFolder = clientUrl.Substring(0, pos);
                pos = clientFolder.LastIndexOf("/", StringComparison.Ordinal);
                if (pos > 0)
                {
                    clientPath = clientFolder.Substring(0, pos);
                    clientFolder = clientFolder.Substring(pos);
                }
                else
                {
                    clientPath = "/";
                    clientFolder = clientFolder.Substring(1);
                }
            }
            else
            {
                clientPath = "/";
                clientFolder = "";
            }

            // A provider result replaces a piece only when it is not null.
            if (patternValueProvider != null)
            {
                innovatorHttpPrefix = patternValueProvider("HTTP_PREFIX_SERVER") ?? innovatorHttpPrefix;
                innovatorHostNameFull = patternValueProvider("HTTP_HOST_SERVER") ?? innovatorHostNameFull;
                innovatorPortNumber = patternValueProvider("HTTP_PORT_SERVER") ?? innovatorPortNumber;
                innovatorPath = patternValueProvider("HTTP_PATH_SERVER") ?? innovatorPath;
                innovatorFolder = patternValueProvider("HTTP_FOLDER_SERVER") ?? innovatorFolder;

                clientHttpPrefix = patternValueProvider("HTTP_PREFIX_CLIENT") ?? clientHttpPrefix;
                clientHostName = patternValueProvider("HTTP_HOST_CLIENT") ?? clientHostName;
                clientPortNumber = patternValueProvider("HTTP_PORT_CLIENT") ?? clientPortNumber;
                clientPath = patternValueProvider("HTTP_PATH_CLIENT") ?? clientPath;
                clientFolder = patternValueProvider("HTTP_FOLDER_CLIENT") ?? clientFolder;
            }

            // The whole pattern is lower-cased first, so tokens match in any case, but all other
            // literal text in the result becomes lower case. Substituted values keep their own
            // case.
            string result = urlPattern.ToLowerInvariant()
                .Replace("$[http_prefix_server]", innovatorHttpPrefix)
                .Replace("$[http_host_server]", innovatorHostNameFull)
                .Replace("$[http_port_server]", innovatorPortNumber)
                .Replace("$[http_path_server]", innovatorPath)
                .Replace("$[http_folder_server]", innovatorFolder)

                .Replace("$[http_prefix_client]", clientHttpPrefix)
                .Replace("$[http_host_client]", clientHostName)
                .Replace("$[http_port_client]", clientPortNumber)
                .Replace("$[http_path_client]", clientPath)
                .Replace("$[http_folder_client]", clientFolder);

            return result;
        }
    }
}

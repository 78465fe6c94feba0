/*
 * Checks the reporting library's helper rules without the shared fixture. These cover how a report
 * id is taken from a ReportInfo, a ReportSet or the request, and how URL patterns expand from
 * server variables. They also cover how item XML is read, the execute-as counters kept in
 * HttpContext, escaping of report text, the per-report permission flag, and the crypto manager's
 * handling of bad input. Only the request-dependent id lookups run inside a site, made here from a
 * fresh site copy. The counter test builds its own HttpContext and clears it at the end.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization;
using System.Web;
using System.Xml;
using Aras.Izenda.Reporting;
using Izenda.AdHoc;
using Xunit;

namespace Tests
{
    public class ReportingRulesTests
    {
        /// <summary>
        /// Two distinct 32-hex-digit ids, so each assertion can tell which source an id came from.
        /// </summary>
        const string Id = "0123456789ABCDEF0123456789ABCDEF";
        const string OtherId = "FEDCBA9876543210FEDCBA9876543210";


        [Fact]
        public void ReportIdsAndKeyedNames()
        {
            // An id in parentheses in Name takes precedence over ReportID and comes back
            // upper-cased. Without one, for example with the name 'Parts list', ReportID is
            // returned.
            Assert.Equal(Id, Utility.GetReportInfoReportId(new ReportInfo { ReportID = OtherId, Name = "Parts (" + Id.ToLowerInvariant() + ")" }));
            Assert.Equal(OtherId, Utility.GetReportInfoReportId(new ReportInfo { ReportID = OtherId }));
            Assert.Equal(OtherId, Utility.GetReportInfoReportId(new ReportInfo { ReportID = OtherId, Name = "Parts list" }));
            // The keyed name is the text before the parenthesised id, upper-cased, so 'Parts list
            // (…)' gives 'PARTS LIST'; an empty ReportInfo gives null.
            Assert.Equal("PARTS LIST", Utility.GetKeyedName(new ReportInfo { Name = "Parts list (" + Id + ")" }));
            Assert.Null(Utility.GetKeyedName(new ReportInfo()));
            // The first run carries ITEMID in its query; the second has no query, so only the
            // report set can supply an id.
            var site = InSite.Create(Site.Copy("003_ArasIzendaReporting/site"));
            site.Check(ReportIdFromTheRequestFirst, "ITEMID=" + OtherId);
            site.Check(ReportIdFromTheReportSet);
        }

        static void ReportIdFromTheRequestFirst()
        {
            // With ITEMID in the request, its id is returned for a null ReportInfo and even over a
            // ReportSet's own ReportID.
            Assert.Equal(OtherId, Utility.GetReportInfoReportId(null));
            Assert.Equal(OtherId, Utility.GetReportId(new ReportSet { ReportID = Id }));
        }

        static void ReportIdFromTheReportSet()
        {
            // Without a request id, ReportID is used; failing that, the id is parsed from
            // ReportName and upper-cased.
            Assert.Equal(Id, Utility.GetReportId(new ReportSet { ReportID = Id }));
            Assert.Equal(Id, Utility.GetReportId(new ReportSet { ReportName = "x (" + Id.ToLowerInvariant() + ")" }));
        }

        [Fact]
        public void UrlPatternsTakeTheServerVariables()
        {
            // The server side of each URL is built from SERVER_NAME, SERVER_PORT and SCRIPT_NAME,
            // and the client side from HTTP_HOST and URL.
            var variables = new NameValueCollection
            {
                { "SCRIPT_NAME", "/InnovatorServer/Server/rs.aspx" }, { "SERVER_NAME", "srv" }, { "SERVER_PORT", "8080" },
                { "SERVER_PORT_SECURE", "0" }, { "HTTP_HOST", "client:81" }, { "HTTPS", "off" }, { "URL", "/Client/Modules/x.aspx" }
            };
            // The expected value is lower case except for the folder taken from SCRIPT_NAME; the
            // folder patterns give the script's directory without the file name.
            Assert.Equal("http://srv:8080/InnovatorServer/Server/InnovatorServer.aspx".ToLowerInvariant().Replace("/innovatorserver/server", "/InnovatorServer/Server"),
                Utility.TransformUrl("$[HTTP_PREFIX_SERVER]$[HTTP_HOST_SERVER]$[HTTP_PORT_SERVER]$[HTTP_PATH_SERVER]$[HTTP_FOLDER_SERVER]/InnovatorServer.aspx", variables));
            Assert.Equal("http://client:81/Client/Modules", Utility.TransformUrl("$[HTTP_PREFIX_CLIENT]$[HTTP_HOST_CLIENT]$[HTTP_PORT_CLIENT]$[HTTP_PATH_CLIENT]$[HTTP_FOLDER_CLIENT]", variables));
            // Text without $[...] patterns passes through unchanged.
            Assert.Equal("http://Fixed/URL", Utility.TransformUrl("http://Fixed/URL", variables));
            // With port 443 secure and HTTPS on, both prefixes become https and the port patterns
            // expand to nothing; the client host now carries no port either.
            variables["SERVER_PORT_SECURE"] = "1"; variables["SERVER_PORT"] = "443"; variables["HTTPS"] = "on"; variables["HTTP_HOST"] = "client";
            Assert.Equal("https://srv|https://client", Utility.TransformUrl("$[HTTP_PREFIX_SERVER]$[HTTP_HOST_SERVER]$[HTTP_PORT_SERVER]|$[HTTP_PREFIX_CLIENT]$[HTTP_HOST_CLIENT]$[HTTP_PORT_CLIENT]", variables));
        }

        [Fact]
        public void NodeElementsAndExecuteAsCounters()
        {
            // Accepts a document or an element. For 'id' it reads the attribute; for a child
            // holding a nested Item it returns that Item's id; otherwise it returns the child's
            // text. A missing element or a null node gives null.
            var doc = new XmlDocument();
            doc.LoadXml("<Item id='I1'><name>n</name><owned_by_id><Item id='I2'/></owned_by_id></Item>");
            Assert.Equal("I1", InnovatorHelper.GetNodeElement(doc, "id"));
            Assert.Equal("n", InnovatorHelper.GetNodeElement(doc.DocumentElement, "name"));
            Assert.Equal("I2", InnovatorHelper.GetNodeElement(doc, "owned_by_id"));
            Assert.Null(InnovatorHelper.GetNodeElement(doc, "missing"));
            Assert.Null(InnovatorHelper.GetNodeElement(null, "name"));
            // &#13; plus the newline make CRLF separators; the list splits on them, and a value
            // without separators gives a one-element array.
            doc.LoadXml("<Item><types>PART&#13;\nDOCUMENT&#13;\nUSER</types><short>PART</short></Item>");
            Assert.Equal(new[] { "PART", "DOCUMENT", "USER" }, Driver.GetUserSettingList(doc, "types"));
            Assert.Equal(new[] { "PART" }, Driver.GetUserSettingList(doc, "short"));
            // The execute-as state lives in the current HttpContext, so a minimal one is installed
            // here and removed at the end.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/rs.aspx", ""), new HttpResponse(TextWriter.Null));
            Assert.False(InnovatorHelper.IsExecutingAsSecuredUser());
            // Begin and Stop nest like a counter: after two begins and one stop the state is still
            // on, and only the second stop turns it off.
            InnovatorHelper.BeginExecuteAsSecuredUser();
            InnovatorHelper.BeginExecuteAsSecuredUser();
            InnovatorHelper.StopExecuteAsSecuredUser();
            Assert.True(InnovatorHelper.IsExecutingAsSecuredUser());
            InnovatorHelper.StopExecuteAsSecuredUser();
            Assert.False(InnovatorHelper.IsExecutingAsSecuredUser());
            // The no-report flag is tracked separately; turning it on leaves the secured-user
            // state off.
            InnovatorHelper.BeginExecuteWithNoReportForGetData();
            Assert.True(InnovatorHelper.IsExecutingWithNoReportForGetData());
            Assert.False(InnovatorHelper.IsExecutingAsSecuredUser());
            HttpContext.Current = null;
        }

        [Fact]
        public void XssVulnerablesAreEscaped()
        {
            // With false, tags are escaped, double quotes become spaces and percent-encoded
            // brackets end escaped, so '%3Ci%3E' gives '&lt;i&gt;'. With true, brackets come out
            // percent-encoded instead.
            Assert.Equal("&lt;b&gt; x &lt;i&gt;", Config.GetHTMLUnescaped("<b>\"x\"%3Ci%3E", false));
            Assert.Equal("%3Cb%3E", Config.GetHTMLUnescaped("<b>", true));
            Assert.Equal(" ", Config.GetHTMLUnescaped(" ", false));
            var rs = new ReportSet();
            rs.ReadXml("<ReportSet Title='&lt;script&gt;' FilterLogic='1 &lt; 2'><Report Name='Detail' Title='%3Cb%3E'><Field ColumnName='[innovator].[PART].[NAME]' Description='&lt;i&gt;'/></Report></ReportSet>");
            // After ReadXml the title holds a raw '<script>', which comes back escaped; the filter
            // logic, report title and field description are treated the same way.
            Config.RemoveXssVulnerables(rs, false);
            Assert.Equal("&lt;script&gt;", rs.Title);
            Assert.Equal("1 &lt; 2", rs.Filters.FilterLogic);
            Assert.Equal("&lt;b&gt;", rs.Reports[0].Title);
            Assert.Equal("&lt;i&gt;", rs.Reports[0].Fields[0].Description);
        }

        [Fact]
        public void SkipPermissionsOnlyForAReportThatAsksForIt()
        {
            // The dictionary is set by reflection. It holds a report that asks to skip
            // permissions, one that does not and a null entry; a missing key is tested as well.
            var ext = new ReportSetExtension();
            typeof(ReportSetExtension).GetProperty("ReportExtensions").SetValue(ext, new System.Collections.Generic.Dictionary<string, ReportExtension>
            {
                { "Detail", new ReportExtension { SkipPermissions = true } }, { "Other", new ReportExtension() }, { "Empty", null }
            });
            // Only a present, non-null entry with SkipPermissions set gives true; an extension
            // with no dictionary gives false.
            Assert.True(ext.SkipPermissions("Detail"));
            Assert.False(ext.SkipPermissions("Other"));
            Assert.False(ext.SkipPermissions("Empty"));
            Assert.False(ext.SkipPermissions("Missing"));
            Assert.False(new ReportSetExtension().SkipPermissions("Detail"));
        }

        [Fact]
        public void CryptoManagerRefusesWhatItCannotDecrypt()
        {
            var manager = CryptoManager.GetCryptoManager();
            Assert.Same(manager, CryptoManager.GetCryptoManager(""));
            // Empty input is rejected with ArgumentNullException; a short base64 string also
            // fails, but not with a key-mismatch message.
            Assert.Throws<ArgumentNullException>(() => manager.DecryptWithPublicKey(""));
            Exception noKey = Record.Exception(() => manager.DecryptWithPublicKey("AAAA"));
            Assert.NotNull(noKey);
            Assert.DoesNotContain("does not match", noKey.Message);
        }
    }
}

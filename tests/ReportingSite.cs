/*
 * Builds the shared environment for the storage and start tests. It starts a local item server and
 * SQL server on free ports, copies the reporting site and rewrites its web.config to point at
 * them, and adds probe pages. The copy is then hosted twice: behind the web host for full requests
 * and as a domain for in-process checks. Dispose stops both servers.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The item server and SQL Server stand-ins on free loopback ports, and a copy of the reporting site whose settings point at it,
    /// hosted once through the web-server stand-in (whole pipeline) and once for tests that run inside its domain.
    /// </summary>
    public class ReportingSite : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so both ports are known when the
        /// servers start and when web.config is rewritten.
        /// </summary>
        public readonly int Port = JalraNiaTests.FreePort();
        public readonly ItemServer.Server Items;
        public readonly int SqlPort = JalraNiaTests.FreePort();
        public readonly SqlServer.Server Sql;
        public readonly string Folder;
        public readonly WebHost.Host Web;
        public readonly InSite Domain;

        public ReportingSite()
        {
            Items = new ItemServer.Server(Port, Path.Combine(Site.Root, "stubs", "ItemServer", "data.xml")).Start();
            Sql = new SqlServer.Server(SqlPort, Path.Combine(Site.Root, "stubs", "SqlServer", "seed.sql")).Start();
            Folder = Site.Copy("003_ArasIzendaReporting/site");
            string config = Path.Combine(Folder, "web.config");
            // The server address becomes a $[HTTP_PREFIX_SERVER] pattern, so the scheme follows
            // the request. The SQL address gets the fixture's port, and an AdHocReportingDebug
            // setting is inserted at the start of appSettings.
            File.WriteAllText(config, File.ReadAllText(config)
                .Replace("http://127.0.0.1:8090/Server/", "$[HTTP_PREFIX_SERVER]127.0.0.1:" + Port + "/Server/")
                .Replace("127.0.0.1,8092", "127.0.0.1," + SqlPort)
                .Replace("<appSettings>", "<appSettings><add key=\"AdHocReportingDebug\" value=\"false\" />"));
            Directory.CreateDirectory(Path.Combine(Folder, "probe"));
            // These probes print Context.Items["ITEMID"] in brackets, so a test can see whether
            // startup stored an id for an rs.aspx page and not for others.
            foreach (string page in new[] { "rs.aspx", "other.aspx" })
                File.WriteAllText(Path.Combine(Folder, "probe", page), "<%@ Page Language=\"C#\" EnableSessionState=\"false\" %>[<%= Context.Items[\"ITEMID\"] %>]");
            // Prints the Driver's connection string, showing which catalog the DATABASE parameter
            // selected.
            File.WriteAllText(Path.Combine(Folder, "probe", "conn.aspx"), "<%@ Page Language=\"C#\" EnableSessionState=\"false\" %><%= new Aras.Izenda.Reporting.Driver(null).ConnectionString %>");
            // The designer page copied with session state off, so it can be requested without a
            // session.
            File.WriteAllText(Path.Combine(Folder, "probe", "designer.aspx"), File.ReadAllText(Path.Combine(Folder, "ReportDesigner.aspx"))
                .Replace("<%@ Page Language=\"C#\" %>", "<%@ Page Language=\"C#\" EnableSessionState=\"false\" %>"));
            Web = WebHost.Host.Create(Folder);
            Domain = InSite.Create(Folder);
        }

        public WebHost.Reply Get(string path, string query) => Site.Request(Web, "GET", path, query, null, "Host", "127.0.0.1");

        public static string Text(WebHost.Reply reply) => Encoding.UTF8.GetString(reply.Body);

        public void Dispose()
        {
            Items.Stop();
            Sql.Stop();
        }
    }
}

/*
 * Checks the error logging of the web site and of a desktop application. Site copies the example
 * site into a fresh temporary folder and sends requests to it through an in-process host.
 * WebErrorLogRun is built once as a class fixture: it puts decoy files in the log folder, sends
 * three failing requests and reads back today's log. Every WebErrorLogTests fact only inspects
 * those results. The desktop test raises a thread exception through the forms Application and then
 * looks for the files written to the user's application-data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Aras.Diagnostics;
using Xunit;

namespace Tests
{
    public static class Site
    {
        /// <summary>
        /// Points at the folder four levels above the test output folder, so relative site paths
        /// such as the example site resolve from there.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        // A copy of a site folder in a fresh temporary folder, with its bin.
        public static string Copy(string relative)
        {
            string from = Path.Combine(Root, relative);
            // The GUID in "N" form gives each copy its own folder, so logs from earlier runs can't
            // leak into this one.
            string to = Path.Combine(Path.GetTempPath(), "site" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Adding 1 to the length also drops the separator, which gives a path relative to
                // the site folder. This assumes `from` has no trailing separator.
                string rel = file.Substring(from.Length + 1);
                // Leaves out build output, App_Data, project files and sources, so the copy starts
                // with no log folder. The prefix tests also skip any entry whose relative path
                // merely begins with those letters.
                if (rel.StartsWith("obj") || rel.StartsWith("App_Data") || rel.EndsWith("proj") || rel.EndsWith(".cs")) continue;
                // File.Copy does not create folders, so each file's folder is made first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, rel)));
                File.Copy(file, Path.Combine(to, rel));
            }
            return to;
        }

        public static WebHost.Reply Request(WebHost.Host host, string method, string path, string query, byte[] body, params string[] headers)
        {
            var list = new List<KeyValuePair<string, string>>();
            // The headers array is read as name, value pairs. An odd count makes the final name's
            // missing value index past the end and throw.
            for (int i = 0; i < headers.Length; i += 2) list.Add(new KeyValuePair<string, string>(headers[i], headers[i + 1]));
            // Port 80 is passed, and the expected Request Url in the log carries no port.
            return host.Process(method, path, query, list, body, 80);
        }
    }

    public class WebErrorLogRun
    {
        public readonly string Logs;
        public readonly WebHost.Reply Reply;
        public readonly string Log;

        public WebErrorLogRun()
        {
            string site = Site.Copy("002_ArasDiagnostics/example/web");
            Logs = Path.Combine(site, "App_Data", "logs");
            Directory.CreateDirectory(Logs);
            // Seeds four files: one with an old date name, one three days old, one that isn't a
            // date, and one whose name can't parse as a date. The cleanup test expects only the
            // first to be removed, so deletion needs both a parseable date name and enough age.
            foreach (string name in new[] { "2020-01-01.log", DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd") + ".log", "notes.log", "2020-13-45.log" })
                File.WriteAllText(Path.Combine(Logs, name), "old");
            var host = WebHost.Host.Create(site);
            // The Content-Length of 27 is the byte length of the form body. Authorization, Cookie
            // and X-Password should be masked in the log, while X-Other must be logged as sent.
            Reply = Site.Request(host, "POST", "/Throw.aspx", "a=1", Encoding.UTF8.GetBytes("name=value&password=letmein"),
                "Content-Type", "application/x-www-form-urlencoded", "Content-Length", "27",
                "Authorization", "Basic YWRtaW46c2VjcmV0", "Cookie", "sid=abc", "X-Password", "hunter2", "X-Other", "keep");
            // A missing page and a path holding an encoded '<' give two more failures: one with no
            // inner exception, and one the path check refuses, which the tests expect to be logged
            // too.
            Site.Request(host, "GET", "/Missing.aspx", "", null);
            Site.Request(host, "GET", "/a%3Cb.aspx", "", null);
            // All three requests are expected to land in the file named after today's date.
            Log = File.ReadAllText(Path.Combine(Logs, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
        }
    }

    /// <summary>
    /// xUnit builds WebErrorLogRun once and hands the same instance to every fact here, so the
    /// facts read its results and send nothing themselves.
    /// </summary>
    public class WebErrorLogTests : IClassFixture<WebErrorLogRun>
    {
        readonly WebErrorLogRun run;

        public WebErrorLogTests(WebErrorLogRun run) { this.run = run; }

        [Fact]
        public void GlobalHandlerLogsTheRequestAndItsInnerException()
        {
            Assert.Equal(500, run.Reply.Status);
            Assert.Contains("Error: The example page failed", Encoding.UTF8.GetString(run.Reply.Body));
            Assert.Contains("Request Url: http://127.0.0.1/Throw.aspx?a=1", run.Log);
            Assert.Contains("name=value", run.Log);
            Assert.Contains("Exception message: Inner cause of the failure", run.Log);
        }

        [Fact]
        public void SensitiveHeadersAreMaskedAndOldLogsCleanedUp()
        {
            Assert.Contains("Authorization:***", run.Log);
            Assert.Contains("Cookie:***", run.Log);
            Assert.Contains("X-Password:***", run.Log);
            Assert.Contains("X-Other:keep", run.Log);
            Assert.DoesNotContain("hunter2", run.Log);
            // Only the value of the password field is masked; the other form field stays readable.
            Assert.Contains("name=value&password=***", run.Log);
            Assert.DoesNotContain("letmein", run.Log);
            // Listing the folder after the requests shows the cleanup ran as part of logging, not
            // on a separate call.
            var left = Directory.GetFiles(run.Logs).Select(Path.GetFileName).ToList();
            Assert.DoesNotContain("2020-01-01.log", left);
            Assert.Contains(DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd") + ".log", left);
            Assert.Contains("notes.log", left);
            Assert.Contains("2020-13-45.log", left);
        }

        [Fact]
        public void ErrorsWithoutAnInnerExceptionOrBeforeAuthenticationAreLogged()
        {
            Assert.Contains("Exception message: The file '/Missing.aspx' does not exist.", run.Log);
            Assert.Contains("Exception message: A potentially dangerous Request.Path value", run.Log);
        }

        [Fact]
        public void LogExceptionRefusesNull()
        {
            Assert.Throws<ArgumentNullException>(() => WebUnhandledErrorHandler.LogException(null));
        }
    }

    public class DesktopCrashRecordTests
    {
        [Fact]
        public void ThreadExceptionWritesInfoLogAndScreenshot()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Aras Innovator");
            // One second of slack lets files stamped within the same second as the throw still
            // count as written by this test.
            DateTime before = DateTime.Now.AddSeconds(-1);
            Exception error;
            // Throwing and catching gives the exception a stack trace, as a real failure would
            // have.
            try { throw new InvalidOperationException("Desktop failure", new ArgumentException("Desktop inner")); }
            catch (Exception e) { error = e; }
            // The handler must be attached before OnThreadException raises
            // Application.ThreadException, or nothing is written.
            UnhandledErrorHandler.AttachThreadExceptionHandler();
            Application.OnThreadException(error);
            // Filtering by write time ignores files from earlier runs. The Single calls below then
            // require exactly one info log and one screenshot from this run.
            var written = new DirectoryInfo(folder).GetFiles("*_ThreadEx_*").Where(f => f.LastWriteTime >= before).ToList();
            string log = File.ReadAllText(written.Single(f => f.Name.EndsWith("_info.log")).FullName);
            Assert.Contains("Exception message: Desktop failure", log);
            Assert.Contains("Exception message: Desktop inner", log);
            Assert.True(written.Single(f => f.Name.EndsWith("_screen.png")).Length > 0);
        }
    }
}

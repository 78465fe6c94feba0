/*
 * Logs unhandled errors of a web application into one log file per local day. Init must run first:
 * it stores the folder with a trailing backslash, hooks the AppDomain unhandled-exception event
 * once per domain using a domain data flag and a double-checked lock, and prunes old daily files
 * at most once an hour. LogException covers background-thread exceptions; GlobalHandler covers
 * request errors raised through HttpApplication, recording request details with sensitive headers
 * and form fields masked, then clears the error. Both append to the daily file through
 * UnhandledErrorHandler.WriteLogToFile.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Security.Principal;

namespace Aras.Diagnostics
{
    public static class WebUnhandledErrorHandler
    {
        /// <summary>
        /// Stays null until Init runs; null concatenates as empty, so the daily name would then be
        /// a relative path.
        /// </summary>
        private static string _path;

        private static object _initializationSyncRoot = new object();
        private const string _UnhandledExceptionFlagName = "UnhandledException_HandlerAttachedFlag";

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogException((Exception)e.ExceptionObject);
        }

        public static void Init(string path, int maxLogDaysCount)
        {
            // The outer check avoids taking the lock once initialized; the inner check stops a
            // thread that waited on the lock from subscribing a second time.
            if (AppDomain.CurrentDomain.GetData(_UnhandledExceptionFlagName) == null)
            {
                lock (_initializationSyncRoot)
                {
                    if (AppDomain.CurrentDomain.GetData(_UnhandledExceptionFlagName) != null)
                    {
                        return;
                    }

                    _path = path;
                    // An empty path makes Last() throw; "C:\Logs" becomes "C:\Logs\".
                    if (_path.Last() != '\\')
                    {
                        _path = _path + "\\";
                    }

                    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                    AppDomain.CurrentDomain.SetData(_UnhandledExceptionFlagName, new object());
                }
            }

            // Runs on every Init call, even when already initialized, but is throttled inside.
            CleanupOldLogFiles(maxLogDaysCount);
        }

        private static DateTime _lastLogFolderCleanupDate = DateTime.MinValue;

        private static void CleanupOldLogFiles(int maxLogDaysCount)
        {
            // Starting from MinValue guarantees the first call proceeds; calls within the next
            // hour return at once.
            if ((DateTime.UtcNow - _lastLogFolderCleanupDate).TotalHours < 1)
            {
                return;
            }

            _lastLogFolderCleanupDate = DateTime.UtcNow;

            var files = Directory.GetFiles(_path);
            
            foreach (var file in files)
            {
                var filename = Path.GetFileName(file);
                DateTime fileDate;

                // Drops the last four characters (".log") and keeps only names whose remainder is
                // exactly yyyy-MM-dd, the pattern LogMessage produces; other files are never
                // touched.
                if (filename.Length >= 4 && DateTime.TryParseExact(filename.Remove(filename.Length - 4), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fileDate))
                {
                    // Days counts whole days since midnight of the file's date; with
                    // maxLogDaysCount 7 a file goes once eight full days have passed, and delete
                    // failures are ignored.
                    if ((DateTime.Now - fileDate).Days > maxLogDaysCount)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception)
                        {
                            
                        }                       
                    } 
                }
            }
        }

        public static void LogException(Exception ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }
            LogMessage(Environment.NewLine + Environment.NewLine + "* * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *" + Environment.NewLine +
                        DateTime.Now.ToString(@"yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + " Exception In Background Thread" + Environment.NewLine + Environment.NewLine +
                        "Exception Message: " + ex.Message + Environment.NewLine + Environment.NewLine +
                        "Stack Trace: " + Environment.NewLine +
                        ex.StackTrace);
        }

        private static void LogMessage(string message)
        {
            // The local date in the name groups all messages of one day into the same file.
            UnhandledErrorHandler.WriteLogToFile(_path + DateTime.Now.ToString(@"yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log", message);
        }

        private static bool IsSensitiveHeader(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            var lowerKey = key.ToLowerInvariant();
            // Case-insensitive; "authorization" and "password" match as substrings, so
            // "Proxy-Authorization" is masked, while "cookie" must match exactly.
            return lowerKey.Contains("authorization") || lowerKey.Contains("password") || lowerKey == "cookie";
        }

        public static void GlobalHandler(object sender, EventArgs e)
        {
            // Any other sender is ignored and the server error is left as it is.
            var app = sender as HttpApplication;
            if (app == null)
            {
                return;
            }

            Exception ex = app.Server.GetLastError();

            var msg = Environment.NewLine + Environment.NewLine + "* * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *" + Environment.NewLine +
                           DateTime.Now.ToString(@"yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + " Exception In Main Thread" + Environment.NewLine + Environment.NewLine;

            // Without a context only the stack trace is logged, and the error is cleared as at the
            // end.
            if (app.Context == null)
            {

                msg = msg + "Stack Trace: " + Environment.NewLine +
                           ex.StackTrace;
                LogMessage(msg);
                app.Server.ClearError();
                return;
            }

            var request = app.Context.Request;

            // Builds one "name:value" line per header, with "***" in place of masked values.
            var headers =
                request.Headers.AllKeys.Aggregate(string.Empty,
                                                  (current, key) => current + (key + ":" + (IsSensitiveHeader(key) ? "***" : request.Headers[key]) + Environment.NewLine));
            headers += Environment.NewLine;
            if (request.ContentLength > 0)
            {
                // Rewinds the body stream so it can be read again; each '&' field is masked by the
                // part before '=', so "user=a&password=b" becomes "user=a&password=***".
                request.InputStream.Position = 0;
                headers += string.Join("&", new StreamReader(request.InputStream).ReadToEnd().Split('&')
                    .Select(field => IsSensitiveHeader(field.Split('=')[0]) ? field.Split('=')[0] + "=***" : field));
            }

            string winUsername = String.Empty;
            // The thread's Windows account can differ from the authenticated web user logged
            // below.
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            if (id != null)
            {
                winUsername = id.Name;
            }

            msg = msg + "Request Url: " + request.Url + Environment.NewLine +
                                      "Request File Path" + request.FilePath + Environment.NewLine +
                                      "User Host Address: " + request.UserHostAddress + Environment.NewLine +
                                      "User: " + app.Context.User?.Identity.Name + Environment.NewLine +
                                      "Is Authenticated: " + app.Context.User?.Identity.IsAuthenticated + Environment.NewLine +
                                      "Authentication Type: " + app.Context.User?.Identity.AuthenticationType + Environment.NewLine +
                                      "Thread Account Name: " + winUsername + Environment.NewLine +
                                      Environment.NewLine +
                                      "Post data: " + Environment.NewLine +
                                      headers + Environment.NewLine +
                                      Environment.NewLine +
                                      UnhandledErrorHandler.GetExceptionInfo(ex.InnerException ?? ex);


            LogMessage(msg);
            // Clearing the last error stops ASP.NET from carrying on with its own error handling
            // for this request.
            app.Server.ClearError();
        }

    }

}

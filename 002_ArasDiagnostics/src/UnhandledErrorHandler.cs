/*
 * Records crashes in a desktop process to a per-user folder and to the Windows event log. The
 * static constructor sets a folder under roaming application data and hooks the AppDomain
 * unhandled-exception event. AttachThreadExceptionHandler adds the Windows Forms thread-exception
 * hook, and HandleException logs only when reached through a reflection invoke. Every path ends in
 * LogException, which builds one text report, writes a timestamped log file and a PNG screen
 * capture when the folder is usable, and always writes an event-log entry. Each writer first
 * demands a code-access permission and silently skips the write on security or access-denied
 * failures.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace Aras.Diagnostics
{
    public static class UnhandledErrorHandler
    {
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static UnhandledErrorHandler()
        {
            // The trailing backslash matters because LogException appends file names to Path by
            // plain concatenation.
            Path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Aras Innovator\\";
            // The static constructor runs on first use of any member, so calling
            // AttachThreadExceptionHandler or HandleException is enough to also hook the
            // domain-wide handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        public static void AttachThreadExceptionHandler()
        {
            // The named slot holds per-thread data, so the ThreadException subscription is added
            // at most once per calling thread; a repeat call on the same thread finds true and
            // does nothing.
            LocalDataStoreSlot localDataStorageSlot = Thread.GetNamedDataSlot("ThreadExceptionHandler");
            if (Thread.GetData(localDataStorageSlot) == null)
            {
                Application.ThreadException += Application_ThreadException;
                Thread.SetData(localDataStorageSlot, true);
            }
        }

        private const string ScreenFileNameFormat = "{0}_{1}_screen.png";
        private const string LogFileNameFormat = "{0}_{1}_info.log";
        private static readonly string Path;

        private static void CurrentDomain_UnhandledException(object sender,
            UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is cast directly, so only objects derived from Exception are
            // expected here.
            LogException((Exception)e.ExceptionObject, ExceptionType.UnhandledEx);
        }

        private static void Application_ThreadException(object sender,
            ThreadExceptionEventArgs e)
        {
            LogException(e.Exception, ExceptionType.ThreadEx);
        }

        private static void LogException(Exception e,
            ExceptionType type)
        {
            string msg = GetErrorMessage(e);

            // A false result skips both files but still falls through to the event-log write
            // below.
            if (IsLogDirValid(Path))
            {
                    // Hyphens separate the time parts because colons are not allowed in Windows
                    // file names.
                    string currentTime = DateTime.Now.ToString(@"yyyy-MM-dd HH-mm-ss",
                        CultureInfo.InvariantCulture);
 
                    // Path is joined into the format string, so {0} takes the timestamp and {1}
                    // the enum name, giving names ending in "_UnhandledEx_screen.png" or
                    // "_ThreadEx_screen.png".
                    string screenFileName = string.Format(CultureInfo.InvariantCulture,
                                                      Path + ScreenFileNameFormat,
                                                      currentTime,
                                                      type);

                    string logFileName = string.Format(CultureInfo.InvariantCulture,
                                                       Path + LogFileNameFormat,
                                                       currentTime,
                                                       type);

                    WriteLogToFile(logFileName, msg);

                    CaptureScreenToFile(screenFileName);
            }

            WriteToEventLog(msg);
        }

        public static void HandleException(Exception ex)
        {
            // Frame 0 is HandleException and frame 1 its caller, so frame 2 is the caller's
            // caller; the exception is logged only when that frame is
            // RuntimeMethodHandle._InvokeMethodFast, and is otherwise ignored.
            var frame = new StackTrace().GetFrame(2);
            var method = frame.GetMethod();

            if (method != null &&
                method.Name.Equals("_InvokeMethodFast") &&
                method.DeclaringType.FullName.Equals("System.RuntimeMethodHandle"))
            {
                //we are in com exception
                LogException(ex, ExceptionType.COMEx);
            }    
        }

        private static void CaptureScreenToFile(string filePath)
        {
            var fileIoPermission =
             new FileIOPermission(FileIOPermissionAccess.Write, filePath);
            try
            {
                fileIoPermission.Demand();

            // Screen.GetBounds with the origin point returns the display containing that point, so
            // only that one screen is captured.
            Rectangle rect = Screen.GetBounds(Point.Empty);

            using (var bmp = new Bitmap(rect.Width,
                                        rect.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(Point.Empty,
                                     Point.Empty,
                                     rect.Size);
                }

                    // The Graphics object is disposed before saving, so the copied pixels are
                    // complete in the bitmap.
                    using (var stream = File.Create(filePath))
                    {
                        bmp.Save(stream,
                                 System.Drawing.Imaging.ImageFormat.Png);
                    }

                }
            }
            catch (SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        internal static void WriteLogToFile(string filePath, string logMsg)
        {
            var fileIoPermission =
             new FileIOPermission(FileIOPermissionAccess.Write, filePath);
            try
            {
                fileIoPermission.Demand();
            // Append mode lets repeated calls with the same path add to one file, which is how the
            // web handler builds its daily log.
            using (var sw = new StreamWriter(filePath,
                                             true,
                                             Encoding.UTF8))
            {
                sw.Write(logMsg);
            }
        }
            catch (SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static void WriteToEventLog(string message)
        {
            var eventLogPermission =
                new EventLogPermission(EventLogPermissionAccess.Write, ".");

            try
            {
                // The "." machine name means the local machine; only SecurityException is caught
                // here.
                eventLogPermission.Demand();

            EventLog.WriteEntry("Aras Innovator",
                                message,
                                EventLogEntryType.Error);
        }
            catch (SecurityException)
            {
            }
        }

        private static string GetErrorMessage(Exception e)
        {
            var sb = new StringBuilder();

            sb.Append("Unhandled exception occured in Innovator.\r\n\r\n");

            sb.Append("Application: " + Application.ProductName + "\r\n");
            sb.Append("Version:     " + Application.ProductVersion + "\r\n");
            // The report uses UTC, while file names use local time.
            sb.Append("Date:        " + DateTime.UtcNow + " UTC\r\n");
            sb.Append("OS:          " + Environment.OSVersion.VersionString + "\r\n");
            sb.Append("Culture:     " + Application.CurrentCulture.Name + "\r\n\r\n");

            sb.Append("Assembly location:  " + AppDomain.CurrentDomain.BaseDirectory + "\r\n");
            // TargetSite can be null, and the null-conditional then leaves these two lines with no
            // value instead of throwing.
            sb.Append("Assembly full name: " + e.TargetSite?.Module.Assembly.FullName + "\r\n");
            sb.Append("Assembly version:   " + e.TargetSite?.Module.Assembly.GetName().Version + "\r\n");

            sb.Append(GetExceptionInfo(e));

            return sb.ToString();
        }

        /// <summary>
        /// Walks the InnerException chain recursively, appending each inner block after its outer
        /// one; a null argument yields an empty string.
        /// </summary>
        internal static string GetExceptionInfo(Exception e)
        {
            if (e == null)
                return "";

            string msg =
                            "\r\n" +
                            "Exception source:  " + e.Source + "\r\n" +
                            "Exception type:    " + e.GetType().FullName + "\r\n" +
                            "Exception message: " + e.Message + "\r\n\r\n" +

                            "---Stack trace---" + "\r\n" +
                            e.StackTrace;

            if (e.InnerException != null)
                msg += GetExceptionInfo(e.InnerException);

            return msg;
        }

        private static bool IsLogDirValid(string path)
        {
            var fileIoPermission =
             new FileIOPermission(FileIOPermissionAccess.Write, path);
            try
            {
                fileIoPermission.Demand();

                // A missing folder is created here; exceptions other than the two caught below
                // still propagate to the caller.
                if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

                return true;
            }
            catch (SecurityException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// The member names appear verbatim in the file names through the {1} placeholder.
        /// </summary>
        private enum ExceptionType
        {
            ThreadEx,
            UnhandledEx,
            COMEx
        }
    }
}

/*
 * Wraps an Innovator connection that is opened lazily and reopened after a period of inactivity,
 * and acts as the license data consumer for self-reporting. Each forwarding call first runs
 * EnsureAliveConnection under a lock. That step logs out a connection idle longer than the
 * configured limit, logs in again with the stored credentials (optionally reusing an ASP.NET
 * session cookie) and stamps the activity time. The call then delegates to the wrapped Innovator.
 * Logout drops the wrapped instance, so the next call reconnects.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Izenda.AdHoc;

namespace Aras.Izenda.Reporting
{
    public class InnovatorProxy:ILicenseDataConsumer
    {
        /// <summary>
        /// Null until the first call and again after Logout; EnsureAliveConnection recreates it on
        /// demand.
        /// </summary>
        private Aras.IOM.Innovator innovator;
        private DateTime lastActivity;
        private string serverUrl;
        private string userName;
        private string userPassword;
        private string dbName;
        internal string Locale { get; private set; }
        private string userSession;
        private TimeSpan maxInactivityTimeSpan;

        internal string TimeZoneName { get; private set; }

        /// <summary>
        /// Only stores settings; no connection is made until the first forwarding call.
        /// </summary>
        internal InnovatorProxy(string serverUrl, string dbName, string userName, string userPassword, string userSession,int maxInactivityMinutes, string culture, string timeZone)
        {
            this.serverUrl = serverUrl;
            this.userName = userName;
            this.userPassword = userPassword;
            this.dbName = dbName;
            this.userSession = userSession;
            // Zero or negative minutes are rejected, so the inactivity limit is always a positive
            // span.
            if (maxInactivityMinutes <= 0)
            {
                throw new ArgumentOutOfRangeException("maxInactivityMinutes");
            }
            this.maxInactivityTimeSpan = TimeSpan.FromMinutes(maxInactivityMinutes);
            this.Locale = culture;
            this.TimeZoneName = timeZone;
        }

        /// <summary>
        /// Example with a 20-minute limit: a use at 10:00 and the next at 10:25 UTC gives 25
        /// minutes idle, so the old connection is logged out and a new login follows. A next use at
        /// 10:15 keeps the connection and restarts the clock.
        /// </summary>
        private void EnsureAliveConnection()
        {
            lock (this)
            {
                // lastActivity starts at its default value, but the null check means the first
                // call only logs in.
                if (innovator != null && InactivityTimeSpan > this.maxInactivityTimeSpan)
                {
                    Logout();
                }
                if (innovator == null)
                {
                    HttpServerConnection conn = new HttpServerConnection(serverUrl, dbName, userName, userPassword, Locale, TimeZoneName);
                    // With a session value, a cookie named ASP.NET_SessionId, scoped to path / and
                    // the server URL's host, is attached before login.
                    if (!String.IsNullOrEmpty(userSession))
                    {
                        var cookies = new CookieCollection();
                        cookies.Add(new Cookie("ASP.NET_SessionId", userSession, "/", new Uri(serverUrl).Host));
                        conn.AppendCookies(cookies);
                    }
                    // A failed login surfaces as UnauthorizedAccessException and leaves innovator
                    // null, so the next call tries again.
                    if (conn.Login().isError())
                    {
                        throw new UnauthorizedAccessException();
                    }
                    innovator = IomFactory.CreateInnovator(conn);
                }
                // Set inside the lock, after every successful check, so the timeout counts from the
                // last use and not from login, and no other thread sees a stale time.
                lastActivity = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Time since the last successful EnsureAliveConnection, measured in UTC.
        /// </summary>
        internal TimeSpan InactivityTimeSpan => DateTime.UtcNow.Subtract(lastActivity);

        /// <summary>
        /// Errors from the server logout are traced and swallowed. The finally block clears
        /// innovator in every case, so the proxy reconnects on its next use.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal void Logout()
        {
            if (innovator == null)
            {
                return;
            }
            try
            {
                ((HttpServerConnection)innovator.getConnection()).Logout();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("Exception while Innovator Logout: {0}", e);
            }
            finally
            {
                innovator = null;
            }
        }


        public Aras.IOM.Item newItem(string itemTypeName)
        {
            return newItem(itemTypeName, null);
        }

        /// <summary>
        /// The one-argument overload passes a null action through unchanged.
        /// </summary>
        public Aras.IOM.Item newItem(string itemTypeName, string action)
        {
            this.EnsureAliveConnection();
            return innovator.newItem(itemTypeName, action);
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public Aras.IOM.I18NSessionContext getI18NSessionContext()
        {
            this.EnsureAliveConnection();
            return innovator.getI18NSessionContext();
        }

        public Aras.IOM.Item applyAML(string aml)
        {
            this.EnsureAliveConnection();
            return innovator.applyAML(aml);
        }

        public Aras.IOM.Item applySQL(string sql)
        {
            this.EnsureAliveConnection();
            return innovator.applySQL(sql);
        }

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode")]
        public XmlDocument newXMLDocument()
        {
            this.EnsureAliveConnection();
            return innovator.newXMLDocument();
        }

        public System.Collections.ArrayList getFileUrls(System.Collections.ArrayList fileIds, Aras.IOM.UrlType urlType)
        {
            this.EnsureAliveConnection();
            return innovator.getFileUrls(fileIds, urlType);
        }

        public Aras.IOM.Item applyMethod(string methodName, string body)
        {
            this.EnsureAliveConnection();
            return innovator.applyMethod(methodName, body);
        }

        public Aras.IOM.Item getItemById(string itemTypeName, string id)
        {
            this.EnsureAliveConnection();
            return innovator.getItemById(itemTypeName, id);
        }

        /// <summary>
        /// Applies the GetSelfReportingLicenseData action to a new ItemType item and returns the
        /// server's reply, which LicenseHelper checks for errors.
        /// </summary>
        public Item RetrieveLicenseData()
        {
            return this.newItem("ItemType", "GetSelfReportingLicenseData").apply();
        }

        /// <summary>
        /// Parses the additional license data as XML and returns the text of the root's key child.
        /// Returns an empty string when that child is absent; malformed XML throws from LoadXml.
        /// </summary>
        public string GetEncryptedLicense(string additionalLicenseData)
        {
            XmlDocument doc = WindowsAuthenticationHelper.CreateXmlDocument();
            doc.LoadXml(additionalLicenseData);
            XmlNode cryptoNode = doc.DocumentElement.SelectSingleNode("key");
            if (cryptoNode == null)
            {
                return String.Empty;
            }
            return cryptoNode.InnerText;
        }

        /// <summary>
        /// Installs the decrypted key as the Izenda ad hoc license key.
        /// </summary>
        public void ApplyLicenseData(string data)
        {
            AdHocSettings.LicenseKey = data;
        }

        public string LicenseTypeFriendlyName => "Self-Reporting";

        /// <summary>
        /// Clears buffered output and redirects the current response to the license request page,
        /// relative to the current path.
        /// </summary>
        public void NoLicenseDataAction()
        {
            System.Web.HttpContext.Current.Response.Clear();
            System.Web.HttpContext.Current.Response.Redirect("../Client/Modules/aras.innovator.Izenda/Views/GetLicense.html");
        }
    }
}

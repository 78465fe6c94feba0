using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs a test's static method inside the ASP.NET app domain of a site folder, with a request context
    /// (query and server variables) and a session that lasts as long as the domain.
    /// </summary>
    public class InSite : MarshalByRefObject
    {
        static HttpSessionStateContainer session;

        public static InSite Create(string site)
        {
            string bin = Path.Combine(site, "bin");
            Directory.CreateDirectory(bin);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                if (file.EndsWith(".dll") || file.EndsWith(".exe"))
                    File.Copy(file, Path.Combine(bin, Path.GetFileName(file)), true);
            return (InSite)ApplicationHost.CreateApplicationHost(typeof(InSite), "/", site);
        }

        public override object InitializeLifetimeService() => null;

        public string Run(string type, string method, string page, string query)
        {
            var context = new HttpContext(new Request(page, query));
            session = session ?? new HttpSessionStateContainer("test", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            HttpContext.Current = context;
            try
            {
                Type.GetType(type).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                return null;
            }
            catch (TargetInvocationException e)
            {
                return e.InnerException.ToString();
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        // A request of this machine's browser: the Host header and a referrer as a page of the client would send them.
        class Request : SimpleWorkerRequest
        {
            public Request(string page, string query) : base(page, query, new StringWriter()) { }

            public override string GetKnownRequestHeader(int index) =>
                index == HeaderHost ? "127.0.0.1" : index == HeaderReferer ? Referrer : base.GetKnownRequestHeader(index);
        }

        public static string Referrer;

        public void SetReferrer(string referrer) { Referrer = referrer; }

    }

    public static class InSiteChecks
    {
        /// <summary>Runs a static method of the test in the site's domain; its failure fails the test.</summary>
        public static void Check(this InSite site, Action test, string query = "", string page = "rs.aspx")
        {
            string failure = site.Run(test.Method.DeclaringType.AssemblyQualifiedName, test.Method.Name, page, query);
            Assert.True(failure == null, failure);
        }
    }
}

using System;
using System.Web;
using Izenda.AdHoc;

namespace Aras.Izenda.Reporting
{
    /// <summary>
    /// Starts reporting once per session: creates the Config from the request and the Driver for it,
    /// applies the licence, and only then gives them to the session and the engine.
    /// </summary>
    public class ReportingInitializationModule : IHttpModule
    {
        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            context.PostAcquireRequestState += new EventHandler(context_PostAcquireRequestState);
        }

        private void context_PostAcquireRequestState(object sender, EventArgs e)
        {
            HttpContext ctx = ((HttpApplication)sender).Context;
            if (ctx.Session == null || ctx.Session[Config.SessionConfigKey] != null)
            {
                return;
            }
            Config config = new Config();
            Driver driver = new Driver(config);
            // Without licence data the consumer has already redirected to the get-licence page.
            if (LicenseHelper.ApplyLicenseData(config.InnovatorProxy) == null)
            {
                return;
            }
            ctx.Session[Config.SessionConfigKey] = config;
            AdHocContext.Driver = driver;
        }
    }
}

using System;
using System.Configuration;
using System.IO;
using System.Web;
using Aras.Diagnostics;

namespace WebExample
{
    /// <summary>
    /// The site's application: starts the error log and hands unhandled request errors to it.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            string path = Server.MapPath("~/App_Data/logs");
            Directory.CreateDirectory(path);
            WebUnhandledErrorHandler.Init(path, int.Parse(ConfigurationManager.AppSettings["maxLogDays"]));
        }

        public override void Init()
        {
            base.Init();
            Error += ShowError;
            Error += WebUnhandledErrorHandler.GlobalHandler;
        }

        // Answers the request with the error before GlobalHandler logs and clears it.
        private void ShowError(object sender, EventArgs e)
        {
            Exception error = Server.GetLastError();
            Response.StatusCode = 500;
            Response.Write("Error: " + (error.InnerException ?? error).Message);
        }
    }
}

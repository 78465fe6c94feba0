// Stand-in for the report site's scheduler page (rs.aspx) that JalraNia calls; the real site
// can't be had here. It answers run_scheduled_reports from what the request carries.
// Usage: mono ReportServer.exe <http prefix on 127.0.0.1> [user:password]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace ReportServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            string required = args.Length > 1 ? args[1] : null;
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, required);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        static void Answer(HttpListenerContext context, string required)
        {
            var request = context.Request;
            var response = context.Response;
            string basicUser = null;
            string authorization = request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6)));
                if (required == null || pair == required)
                {
                    basicUser = pair.Split(':')[0];
                }
            }
            string body;
            if (required != null && basicUser == null)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"reports\"");
                body = "Unauthorized";
            }
            else if (request.QueryString["run_scheduled_reports"] == null)
            {
                response.StatusCode = 400;
                body = "run_scheduled_reports is missing";
            }
            else
            {
                int minutes = int.Parse(request.QueryString["run_scheduled_reports"], CultureInfo.InvariantCulture);
                var lines = new List<string>();
                lines.Add("Scheduled reports checked up to " + DateTime.Now.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                string tenants = request.QueryString["tenants"];
                if (!string.IsNullOrEmpty(tenants))
                {
                    foreach (string tenant in tenants.Split(','))
                    {
                        lines.Add("Tenant: " + tenant);
                    }
                }
                lines.Add("User: " + (basicUser ?? "(none)"));
                lines.Add("izUser: " + (request.QueryString["izUser"] ?? "(none)"));
                body = string.Join("<br>", lines);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}

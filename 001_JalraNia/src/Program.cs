/*
 * Triggers a server's scheduled-report run over HTTP from the command line and prints what the
 * server sends back. Main reads the server path and optional prefixed arguments, builds a query
 * string from them and opens it through CustomWebClient. The response body is read as text, with
 * HTML line breaks turned into newlines. Any failure is printed as a one-line message instead of
 * the response.
 */
using System;
using System.IO;
using System.Net;
using System.Web;

namespace JalraNia
{
    class Program
    {
        // CustomWebClient required to pass PreAuthenticate = true to request
        public class CustomWebClient : WebClient
        {
            /// <summary>
            /// WebClient has no PreAuthenticate property, so each request it creates is adjusted
            /// here before it is sent.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                request.PreAuthenticate = true;
                return request;
            }
        }
        static void Main(string[] args)
        {
            //Program is started if you start if by double-clicking on application executable file
            if (1 > args.Length)
            {
                Console.WriteLine(@"Usage: JalraNia ResponseServerPath [Minutes] [u:WinFormsUserName] [p:WinFormsPassword] [izu:TelteraUserName] [izp:TelteraPassword] [t:tenant 1,tenant 2,...,tenant]
Sample: JalraNia http://domain.com/reports/rs.aspx 1 u:Admin p:123 izu:John izp:pwd ""t:tenant 1,tenant 2,...,tenant N""

  Minutes - amount of minutes to be added to current moment
    of time before comparison with reports Schedule values
  u - username for bypassing forms authentication on website
  p - password for bypassing forms authentication on website
  izu - username for bypassing teltera authentication enabled
    by RequireLogin setting (must be handled by custom code)
  izp - password for bypassing teltera authentication enabled
    by RequireLogin setting (must be handled by custom code)
  t - comma-separated tenant names from teltera security on site.
    Scheduler will run on behalf of each tenant name one-by-one
");
                return;
            }
            //at least one parameter is passed, so we need to invoke scheduler url
            //and pass all our parameters
            string serverPath = args[0];
            string minutes = "1";
            string login = "";
            string password = "";
            string tenants = "";
            string telteraUser = "";
            string telteraPassword = "";
            // Later arguments overwrite earlier ones with the same prefix. An unprefixed argument
            // is kept as minutes only if it parses as an int, so "-5" is accepted and "abc" is
            // silently ignored.
            for (var idx = 1; idx < args.Length; idx++)
            {
                if (args[idx].StartsWith("u:"))
                    login = args[idx].Substring(2);
                else if (args[idx].StartsWith("p:"))
                    password = args[idx].Substring(2);
                else if (args[idx].StartsWith("t:"))
                    tenants = args[idx].Substring(2);
                else if (args[idx].StartsWith("izu:"))
                    telteraUser = args[idx].Substring(4);
                else if (args[idx].StartsWith("izp:"))
                    telteraPassword = args[idx].Substring(4);
                else
                {
                    int intVal;
                    if (int.TryParse(args[idx], out intVal))
                        minutes = args[idx];
                }
            }
            string result;
            try
            {
                using (CustomWebClient client = new CustomWebClient())
                {
                    // Explicit credentials are used only when both u: and p: are non-empty.
                    // Otherwise the client uses the running account's default credentials.
                    if (!String.IsNullOrEmpty(login) && !String.IsNullOrEmpty(password))
                    {
                        var creds = new NetworkCredential(login, password);
                        client.UseDefaultCredentials = false;
                        client.Credentials = creds;
                    }
                    else
                        client.UseDefaultCredentials = true;

                    // path to the report information file
                    var fullServerPath = string.Format("{0}?run_scheduled_reports={1}{3}{4}{2}", 
                        serverPath, minutes,
                        string.IsNullOrEmpty(tenants)
                            ? "" : "&tenants=" + HttpUtility.UrlEncode(tenants),
                        string.IsNullOrEmpty(telteraUser)
                            ? "" : string.Format("&izUser={0}", HttpUtility.UrlEncode(telteraUser)),
                        string.IsNullOrEmpty(telteraPassword)
                            ? "" : string.Format("&izPassword={0}", HttpUtility.UrlEncode(telteraPassword)));

                    // The query places izUser and izPassword before tenants. Tenants are URL encoded
                    // like the other values, so the server reads the names exactly as typed.
                    Stream stream = client.OpenRead(fullServerPath);
                    using (var sr = new StreamReader(stream))
                    {
                        // Only the exact tags "<br>" and "<br/>" are replaced; any other markup is
                        // printed unchanged.
                        result = sr.ReadToEnd().Replace("<br>", Environment.NewLine).Replace("<br/>", Environment.NewLine);
                    }
                    stream.Close();
                }
            }
            catch (Exception e)
            {
                // OpenRead throws on connection and HTTP error responses, and that exception lands
                // here. Because result is set in both branches, the final Console.Write always has
                // something to print.
                result = "Can not schedule reports: " + e.Message;
            }
            Console.Write(result);
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class JalraNiaTests
    {
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string Run(params string[] args)
        {
            var main = Type.GetType("JalraNia.Program, JalraNia").GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { main.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(old); }
            return writer.ToString();
        }

        // Answers one request with the given status and body, and hands back the raw URL it got.
        static Task<string> Serve(string prefix, int status, string body)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            return Task.Run(() =>
            {
                var context = listener.GetContext();
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                listener.Stop();
                return context.Request.RawUrl;
            });
        }

        [Fact]
        public void TriggersScheduledReportsAndPrintsTheReply()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            var served = Serve(prefix, 200, "first<br>second<br/>third");
            string output = Run(prefix + "rs.aspx", "7", "izu:John Doe", "izp:p&w", "t:tenant 1,tenant 2");
            Assert.Equal("/rs.aspx?run_scheduled_reports=7&izUser=John+Doe&izPassword=p%26w&tenants=tenant%201,tenant%202", served.Result);
            Assert.Equal("first" + Environment.NewLine + "second" + Environment.NewLine + "third", output);
        }

        [Fact]
        public void PrintsUsageOrFailure()
        {
            Assert.StartsWith("Usage: JalraNia", Run());
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            var served = Serve(prefix, 500, "boom");
            string output = Run(prefix + "rs.aspx");
            served.Wait();
            Assert.StartsWith("Can not schedule reports: ", output);
            Assert.Contains("500", output);
        }
    }
}

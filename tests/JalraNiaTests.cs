/*
 * Runs the JalraNia console program as a separate mono process against a one-request local HTTP
 * server, then checks the URL it asked for and what it printed. FreePort picks an unused loopback
 * port, Serve listens on it and answers one request in a background task, and Run starts the
 * program and collects its standard output. Test parallelization is turned off for the whole
 * assembly, so these processes and ports never overlap with other tests.
 */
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
            // Port 0 lets the system choose a free port. Stop releases it again, and Serve binds
            // the same number afterwards.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Runs the built JalraNia.exe under mono, as its user does, and returns what it printed.
        static string Run(params string[] args)
        {
            var start = new System.Diagnostics.ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true };
            // The assembly-qualified type name loads the referenced program so its location gives
            // the built exe. Every argument is wrapped in quotes so values with spaces stay a
            // single argument.
            start.Arguments = "\"" + Type.GetType("JalraNia.Program, JalraNia").Assembly.Location + "\"";
            foreach (string arg in args) start.Arguments += " \"" + arg + "\"";
            using (var process = System.Diagnostics.Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // Answers one request with the given status and body, and hands back the raw URL it got.
        static Task<string> Serve(int port, int status, string body)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            // The listener starts before the task is returned, so it is already accepting
            // connections when Run launches the program.
            listener.Start();
            return Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string requestLine = reader.ReadLine();
                    // Reads and drops header lines up to the blank line that ends them; any
                    // request body is left unread.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Answer\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(bytes, 0, bytes.Length);
                    listener.Stop();
                    // The second field of the request line is the path and query exactly as the
                    // program sent them.
                    return requestLine.Split(' ')[1];
                }
            });
        }

        [Fact]
        public void TriggersScheduledReportsAndPrintsTheReply()
        {
            int port = FreePort();
            var served = Serve(port, 200, "first<br>second<br/>third");
            string output = Run("http://127.0.0.1:" + port + "/rs.aspx", "7", "izu:John Doe", "izp:p&w", "t:tenant 1,tenant 2");
            // Spaces become '+', '&' becomes %26 and the comma a lower-case %2c. The output check
            // shows each of the reply's line-break tags printed as its own line, with no trailing
            // newline.
            Assert.Equal("/rs.aspx?run_scheduled_reports=7&izUser=John+Doe&izPassword=p%26w&tenants=tenant+1%2ctenant+2", served.Result);
            Assert.Equal("first" + Environment.NewLine + "second" + Environment.NewLine + "third", output);
        }

        [Fact]
        public void PrintsUsageOrFailure()
        {
            Assert.StartsWith("Usage: JalraNia", Run());
            int port = FreePort();
            var served = Serve(port, 500, "boom");
            string output = Run("http://127.0.0.1:" + port + "/rs.aspx");
            // Waiting for the server task makes sure the request was really served before the
            // output is checked.
            served.Wait();
            Assert.StartsWith("Can not schedule reports: ", output);
            Assert.Contains("500", output);
        }
    }
}

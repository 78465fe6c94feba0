// Stand-in for the web server (IIS); Debian's xsp4 does not start under this Mono.
// Hosts a site folder in an ASP.NET app domain (System.Web.Hosting.ApplicationHost) and serves it
// on 127.0.0.1: method, path, query, headers and body go into ASP.NET, status, headers and body come back.
// Usage: mono WebHost.exe <site folder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    /// <summary>
    /// Host.Create copies this assembly into the site's bin folder so that ASP.NET's app domain can
    /// load Host, then returns a remote proxy to it. Main hands each accepted connection to a pool
    /// thread, and Serve passes the request across to Host.Process. Process blocks on the Done
    /// event until EndOfRequest fires, then returns the status, headers and body collected by
    /// Request as a serializable Reply.
    /// </summary>
    [Serializable]
    public class Reply
    {
        public int Status;
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body;
    }

    /// <summary>
    /// Lives in the site's app domain and runs each request through the whole ASP.NET pipeline.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        public static Host Create(string siteFolder)
        {
            siteFolder = Path.GetFullPath(siteFolder);
            string bin = Path.Combine(siteFolder, "bin");
            Directory.CreateDirectory(bin);
            string self = typeof(Host).Assembly.Location;
            string copy = Path.Combine(bin, Path.GetFileName(self));
            if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) < File.GetLastWriteTimeUtc(self))
            {
                File.Copy(self, copy, true);
            }
            return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", siteFolder);
        }

        public override object InitializeLifetimeService() => null;

        public Reply Process(string method, string path, string query, List<KeyValuePair<string, string>> headers, byte[] body, int port)
        {
            var request = new Request(method, path.TrimStart('/'), query, headers, body, port);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            request.Reply.Body = request.Output.ToArray();
            return request.Reply;
        }
    }

    class Request : SimpleWorkerRequest
    {
        readonly string method;
        readonly string page;
        readonly List<KeyValuePair<string, string>> headers;
        readonly byte[] body;
        readonly int port;
        public readonly Reply Reply = new Reply { Status = 200 };
        public readonly MemoryStream Output = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public Request(string method, string page, string query, List<KeyValuePair<string, string>> headers, byte[] body, int port)
            : base(page, query, TextWriter.Null)
        {
            this.method = method;
            this.page = page;
            this.headers = headers;
            this.body = body ?? new byte[0];
            this.port = port;
        }

        string Header(string name)
        {
            foreach (var pair in headers)
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)) return pair.Value;
            return null;
        }

        public override string GetHttpVerbName() => method;
        public override string GetUriPath() => "/" + page;
        public override string GetFilePath() => "/" + page;
        /// <summary>
        /// Path info is always empty here, so a URL such as /page.aspx/extra is treated as one
        /// whole file path. IIS instead passes the part after the page to ASP.NET as PathInfo.
        /// </summary>
        public override string GetPathInfo() => "";
        public override string GetRawUrl() => "/" + page + (GetQueryString().Length > 0 ? "?" + GetQueryString() : "");
        public override string GetFilePathTranslated() => Path.Combine(HttpRuntime.AppDomainAppPath, page);
        public override string GetServerName() => "127.0.0.1";
        public override int GetLocalPort() => port;
        public override string GetRemoteAddress() => "127.0.0.1";
        public override string GetKnownRequestHeader(int index) => Header(GetKnownRequestHeaderName(index));

        public override string[][] GetUnknownRequestHeaders()
        {
            var unknown = new List<string[]>();
            foreach (var pair in headers)
                if (GetKnownRequestHeaderIndex(pair.Key) < 0) unknown.Add(new[] { pair.Key, pair.Value });
            return unknown.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() => body;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int ReadEntityBody(byte[] buffer, int size) => 0;
        public override void SendStatus(int statusCode, string statusDescription) { Reply.Status = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value) { Reply.Headers.Add(new KeyValuePair<string, string>(name, value)); }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Position = offset;
                file.CopyTo(Output);
            }
        }
        public override void EndOfRequest() { Done.Set(); }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[1]);
            Host host = Host.Create(args[0]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving {0} on http://127.0.0.1:{1}/", Path.GetFullPath(args[0]), port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(host, context, port));
            }
        }

        static void Serve(Host host, HttpListenerContext context, int port)
        {
            try
            {
                var headers = new List<KeyValuePair<string, string>>();
                foreach (string key in context.Request.Headers.AllKeys)
                    headers.Add(new KeyValuePair<string, string>(key, context.Request.Headers[key]));
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                string query = context.Request.Url.Query.TrimStart('?');
                Reply reply = host.Process(context.Request.HttpMethod, context.Request.Url.AbsolutePath, query, headers, body.ToArray(), port);
                context.Response.StatusCode = reply.Status;
                foreach (var header in reply.Headers)
                {
                    if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                    context.Response.Headers.Add(header.Key, header.Value);
                }
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }
}

/*
 * HTTP module that hooks the start of each request. For requests to RS.ASPX it pulls an item id
 * out of the wsarg0 request value and stores it in the per-request items, so later code in the
 * same request can read it under Config.ItemIdParamName.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Web;

namespace Aras.Izenda.Reporting
{
    public class HttpContextFixer : IHttpModule
    {
        public void Dispose()
        {
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public void Init(HttpApplication context)
        {
            context.BeginRequest += new EventHandler(context_BeginRequest);
        }

        private void context_BeginRequest(object sender, System.EventArgs e)
        {
            HttpContext ctx = ((HttpApplication)sender).Context;
            if (!ctx.Request.FilePath.EndsWith("/RS.ASPX", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The HttpRequest indexer looks for wsarg0 in the query string, form, cookies and
            // server variables.
            string id = ctx.Request["wsarg0"];

            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }
            // Keeps only the first run of 32 hex digits from the upper-cased value. For example,
            // "R_" followed by 32 hex digits yields those 32 digits. With no such run the result
            // is empty and nothing is stored.
            id = Utility.IdRegex.Match(id.ToUpperInvariant()).Value;
            Trace.WriteLine("context_BeginRequest: " + id);
            if (!string.IsNullOrWhiteSpace(id))
            {
                HttpContext.Current.Items[Config.ItemIdParamName] = id;
            }
        }
    }
}

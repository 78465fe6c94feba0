// Stand-in for Aras.Net.WindowsAuthenticationHelper of the item server's client libraries,
// which can't be had here: only the member that the parts call.
using System.Xml;

namespace Aras.Net
{
    public static class WindowsAuthenticationHelper
    {
        /// <summary>
        /// A new document whose resolver is off, so loading it fetches no external entity or DTD.
        /// </summary>
        public static XmlDocument CreateXmlDocument()
        {
            return new XmlDocument { XmlResolver = null };
        }
    }
}

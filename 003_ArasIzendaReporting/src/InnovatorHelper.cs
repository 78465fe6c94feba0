using System;
using System.Globalization;
using System.Web;
using System.Xml;

namespace Aras.Izenda.Reporting
{
    public static class InnovatorHelper
    {
        private const string ExecuteAsKey = "ConnectionSecuredUserMode";
        private const string NoReportForGetDataSetKey = "NoReportForGetDataSet";

        /// <summary>
        /// Returns null if the node is null or the XPath matches nothing. An XmlDocument is
        /// searched from its root element.
        /// </summary>
        internal static string GetNodeElement(XmlNode anode, string elementXPath, XmlNamespaceManager nsManager)
        {
            if (anode == null)
            {
                return null;
            }

            XmlNode docNode = null;
            XmlDocument xmlDocument = anode as XmlDocument;
            if (xmlDocument != null)
            {
                docNode = xmlDocument.DocumentElement;
            }
            else
            {
                docNode = anode;
            }

            //try to return id of an item first
            if (String.Equals(docNode.LocalName, "Item", StringComparison.Ordinal) && String.Equals(elementXPath, "id", StringComparison.Ordinal))
            {
                XmlAttribute idAttribute = docNode.Attributes["id"];
                if (idAttribute != null)
                {
                    return idAttribute.Value;
                }
            }

            XmlNode result = null;
            if (nsManager != null)
            {
                result = docNode.SelectSingleNode(elementXPath, nsManager);
            }
            else
			{
				result = docNode.SelectSingleNode(elementXPath);
			}
            if (result == null)
            {
                return null;
            }

            if (result.NodeType == XmlNodeType.Element)
            {
                //this is a code to support call chain @"SelfService.GetNodeElement(anode, @""//Result/Item/locked_by_id"")"
                XmlElement itemNode = (XmlElement)result.SelectSingleNode("./Item");
                // For an element holding an item reference, the nested Item's id is returned
                // instead of its inner text.
                if (itemNode != null)
                {
                    return itemNode.GetAttribute("id");
                }
                return result.InnerText;
            }
            else
            {
                return result.InnerText;
            }
        }

        internal static string GetNodeElement(XmlNode anode, string elementXPath)
        {
            return GetNodeElement(anode, elementXPath, null);
        }

        /// <summary>
        /// Gets the execute as secured user context count.
        /// </summary>
        /// <returns></returns>
        private static int GetExecuteAsContext()
        {
            object context = HttpContext.Current.Items[ExecuteAsKey];
            if (context != null)
            {
                return Convert.ToInt32(context, CultureInfo.InvariantCulture);
            }
            return 0;
        }

        /// <summary>
        /// Starts to execute quiries, which are specific to the secured user.
        /// </summary>
        internal static void BeginExecuteAsSecuredUser()
        {
            int contextCount = GetExecuteAsContext();
            HttpContext.Current.Items[ExecuteAsKey] = ++contextCount;
        }

        /// <summary>
        /// Stops to execute quiries, which are specific to the secured user.
        /// </summary>
        internal static void StopExecuteAsSecuredUser()
        {
            int contextCount = GetExecuteAsContext();
            HttpContext.Current.Items[ExecuteAsKey] = --contextCount;
        }

        /// <summary>
        /// Determines whether executing under the secured user.
        /// </summary>
        /// <returns></returns>
        internal static bool IsExecutingAsSecuredUser()
        {
            return GetExecuteAsContext() > 0;
        }

        /// <summary>
        /// Gets the execute _with no report for get data_ context count.
        /// </summary>
        /// <returns></returns>
        private static int GetExecuteWithNoReportForGetDataContext()
        {
            object context = HttpContext.Current.Items[NoReportForGetDataSetKey];
            if (context != null)
            {
                return Convert.ToInt32(context, CultureInfo.InvariantCulture);
            }
            return 0;
        }

        /// <summary>
        /// Starts to execute quiries not as report 'ReportGetDataSet'.
        /// </summary>
        internal static void BeginExecuteWithNoReportForGetData()
        {
            int contextCount = GetExecuteWithNoReportForGetDataContext();
            HttpContext.Current.Items[NoReportForGetDataSetKey] = ++contextCount;
        }

        /// <summary>
        /// Stops to execute quiries not as report 'ReportGetDataSet'.
        /// </summary>
        internal static void StopExecuteWithNoReportForGetData()
        {
            int contextCount = GetExecuteWithNoReportForGetDataContext();
            HttpContext.Current.Items[NoReportForGetDataSetKey] = --contextCount;
        }

        /// <summary>
        /// Determines whether executing 'not as report 'ReportGetDataSet''.
        /// </summary>
        /// <returns></returns>
        internal static bool IsExecutingWithNoReportForGetData()
        {
            return GetExecuteWithNoReportForGetDataContext() > 0;
        }
    }
}

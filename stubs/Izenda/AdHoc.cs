// Stand-in for the report engine (Izenda.AdHoc), which can't be had here: only the members that 003
// calls, with plain behaviour that lets the plug-in run. Settings are static collections; the context
// keeps the driver and the current report set per session (or per process outside a session).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Izenda.AdHoc.Database;

namespace Izenda.AdHoc
{
    public enum IzendaAdHocEdition
    {
        Dashboards,
        Enterprise,
        Mulititenant,
        Ondemand,
        Silverlight,
        Single,
        WinForms
    }

    public enum SettingFormatBasicTypes
    {
        Other
    }

    public enum SettingFormatParametr
    {
        CanBeUpdatedFromInterface
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class PropertySetEditionAttribute : Attribute
    {
        public PropertySetEditionAttribute(IzendaAdHocEdition edition) { Edition = edition; }

        public IzendaAdHocEdition Edition { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingsFormatAttribute : Attribute
    {
        public SettingsFormatAttribute(SettingFormatBasicTypes type, SettingFormatParametr parameter)
        {
            Type = type;
            Parameter = parameter;
        }

        public SettingFormatBasicTypes Type { get; private set; }

        public SettingFormatParametr Parameter { get; private set; }
    }

    public class AdHocSettings
    {
        public static NameValueCollection DataSourceAliases { get; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

        public static NameValueCollection FieldAliases { get; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

        public static NameValueCollection HelpText { get; } = new NameValueCollection();

        public static string[] HiddenColumns { get; set; } = new string[0];

        public static bool PerUserCaching { get; set; }

        public static string LicenseKey { get; set; }
    }

    public static class AdHocContext
    {
        private static MSSQLDriver driver;
        private static ReportSet currentReportSet;

        private static HttpSessionState Session => HttpContext.Current?.Session;

        public static MSSQLDriver Driver
        {
            get { return Session != null ? (MSSQLDriver)Session["AdHocContext.Driver"] : driver; }
            set { if (Session != null) Session["AdHocContext.Driver"] = value; else driver = value; }
        }

        public static ReportSet CurrentReportSet
        {
            get { return Session != null ? (ReportSet)Session["AdHocContext.CurrentReportSet"] : currentReportSet; }
            set { if (Session != null) Session["AdHocContext.CurrentReportSet"] = value; else currentReportSet = value; }
        }
    }

    public class ReportInfo
    {
        public string Name { get; set; }

        public string ReportID { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime ModifiedDate { get; set; }
    }

    /// <summary>
    /// Where the engine keeps its reports: the host's storage derives from it.
    /// </summary>
    public abstract class AdHocConfig
    {
        public abstract ReportInfo[] ListReports();

        public abstract ReportSet LoadReportSet(ReportInfo reportInfo, DatabaseSchema schema);

        public abstract void SaveReportSet(ReportInfo reportInfo, ReportSet reportSet);

        public abstract void DeleteReportSet(ReportInfo reportInfo);

        public abstract string LoadTemplate(string fullReportSetName);

        public abstract void SaveTemplate(string fullReportSetName, string template);

        public abstract void DeleteTemplate(string fullReportSetName);

        public virtual void PreExecuteReportSet(ReportSet reportSet)
        {
        }

        public virtual void PreLoadReportSet(string name)
        {
        }

        public virtual void ProcessDataSet(DataSet ds, string reportPart)
        {
        }

        public virtual ReportInfo[] FilteredListReports() => ListReports();

        public virtual Dictionary<ReportInfo, ReportSet> FilteredListReportsDictionary() =>
            FilteredListReports().ToDictionary(info => info, info => LoadReportSet(info, null));

        public virtual ReportSet LoadReportSet(string reportName)
        {
            PreLoadReportSet(reportName);
            ReportInfo info = ListReports().FirstOrDefault(r => r.Name == reportName);
            return info == null ? null : LoadReportSet(info, null);
        }

        public virtual void SaveReportSet(string reportName, ReportSet reportSet) =>
            SaveReportSet(new ReportInfo { Name = reportName, ReportID = reportSet?.ReportID }, reportSet);

        public virtual string GetReportIDByName(string fullReportName) =>
            ListReports().FirstOrDefault(r => r.Name == fullReportName)?.ReportID ?? fullReportName;

        public virtual string GetReportNameById(string id) =>
            ListReports().FirstOrDefault(r => r.ReportID == id || (r.Name ?? "").Contains(id))?.Name;
    }

    /// <summary>
    /// Converts column names of older report archives; names of this version stay as they are.
    /// </summary>
    public class ReportArchiveConverter
    {
        public static ReportArchiveConverter Instance { get; } = new ReportArchiveConverter();

        public string ConvertColumnName(string name) => name;
    }
}

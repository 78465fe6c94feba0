// Stand-in for the report engine's report model (Izenda.AdHoc), which can't be had here: a report set
// with its reports, fields, filters and joined tables, read from and written to its own XML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Izenda.AdHoc.Database;

namespace Izenda.AdHoc
{
    public enum JoinType
    {
        Inner,
        OuterJoin
    }

    public enum FieldOperator
    {
        None,
        Sum,
        Count,
        Avg
    }

    public class AggregateFunction
    {
        public string Caption { get; set; }
    }

    public partial class Field
    {
        public string ColumnName { get; set; }

        public string ColumnSql { get; set; }

        public string AliasTable { get; set; }

        public string Description { get; set; }

        public string FormatString { get; set; }

        public string Coefficient { get; set; }

        public FieldOperator Operator { get; set; }

        public AggregateFunction AggregateFunction { get; set; }

        public string SqlName => ColumnName;

        /// <summary>What the report selects for the field without an expression: its SQL override, or else its column.</summary>
        internal string SelectedColumn => string.IsNullOrEmpty(ColumnSql) ? SqlName : ColumnSql;

        public string ClearDescription => Description;
    }

    public class Filter
    {
        public string Column { get; set; }

        private string sqlOverride = string.Empty;

        public string SqlOverride
        {
            get { return sqlOverride; }
            set { sqlOverride = value ?? string.Empty; }
        }

        public string Value { get; set; }

        public bool Hidden { get; set; }

        /// <summary>The filtered column, taken from its [schema].[table].[column] name without a database.</summary>
        public Column dbColumn
        {
            get
            {
                int dot = (Column ?? "").LastIndexOf("].[", StringComparison.Ordinal);
                if (dot < 0) return new Column((Column ?? "").Trim('[', ']'), SqlType.Unknown);
                return new Column(Column.Substring(dot + 3).TrimEnd(']'), SqlType.Unknown) { Table = new Table(Column.Substring(0, dot + 1)) };
            }
        }
    }

    public class FilterCollection : List<Filter>
    {
        private string _filterLogicValue = string.Empty;

        public string FilterLogic
        {
            get { return _filterLogicValue; }
            set { _filterLogicValue = value ?? string.Empty; }
        }

        public void AddRange(ICollection filters)
        {
            foreach (Filter filter in filters) Add(filter);
        }
    }

    public class JoinedTable
    {
        public string TableName { get; set; }

        public string Alias { get; set; }

        public string RightAlias { get; set; }

        public JoinType JoinType { get; set; }

        public string LeftConditionColumn { get; set; }

        public string RightConditionColumn { get; set; }

        public string RightConditionTable { get; set; }

        /// <summary>The table of the driver's database schema, with its columns.</summary>
        public Table DbTable => AdHocContext.Driver.DatabaseSchema.Tables[TableName];
    }

    public class JoinedTableCollection : List<JoinedTable>
    {
        public bool AllowNulls { get; set; }
    }

    public class Report
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public string Key => Name;

        public List<Field> Fields { get; } = new List<Field>();

        public FilterCollection Filters { get; } = new FilterCollection();

        public ReportSet ParentReportSet { get; internal set; }

        public JoinedTableCollection GetCombinedJoinedTables() => ParentReportSet.JoinedTables;
    }

    /// <summary>Reports by name, in order; enumerating gives their names.</summary>
    public class ReportCollection : IEnumerable
    {
        private readonly List<Report> reports = new List<Report>();
        private readonly ReportSet owner;

        internal ReportCollection(ReportSet owner) { this.owner = owner; }

        public int Count => reports.Count;

        public Report this[int index] => reports[index];

        public Report this[string name] => reports.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public ICollection<Report> AllValues => reports.ToArray();

        public void Add(Report report)
        {
            report.ParentReportSet = owner;
            reports.Add(report);
        }

        public IEnumerator GetEnumerator() => reports.Select(r => r.Name).GetEnumerator();
    }

    public class ReportSet
    {
        private readonly Dictionary<string, object> volatileOptions = new Dictionary<string, object>();

        public ReportSet()
        {
            Reports = new ReportCollection(this);
        }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Header { get; set; }

        public string Footer { get; set; }

        public string ReportID { get; set; }

        public string ReportName { get; set; }

        public string ReportCategory { get; set; }

        public string SQL { get; set; }

        public FilterCollection Filters { get; } = new FilterCollection();

        public JoinedTableCollection JoinedTables { get; } = new JoinedTableCollection();

        public ReportCollection Reports { get; private set; }

        public Report Detail => Reports.Count > 0 ? Reports[0] : null;

        public Report this[string reportPart] => Reports[reportPart];

        public void SetVolatileOption(string name, object value) => volatileOptions[name] = value;

        public object GetVolatileOption(string name) => volatileOptions.TryGetValue(name, out object value) ? value : null;

        public string WriteXml()
        {
            var doc = new XmlDocument();
            XmlElement root = Element(doc, "ReportSet", "Title", Title, "Description", Description, "Header", Header, "Footer", Footer,
                "ReportID", ReportID, "FilterLogic", Filters.FilterLogic);
            doc.AppendChild(root);
            XmlElement joins = (XmlElement)root.AppendChild(Element(doc, "JoinedTables", "AllowNulls", JoinedTables.AllowNulls.ToString()));
            foreach (JoinedTable j in JoinedTables)
            {
                joins.AppendChild(Element(doc, "JoinedTable", "TableName", j.TableName, "Alias", j.Alias, "RightAlias", j.RightAlias,
                    "JoinType", j.JoinType.ToString(), "LeftConditionColumn", j.LeftConditionColumn,
                    "RightConditionColumn", j.RightConditionColumn, "RightConditionTable", j.RightConditionTable));
            }
            WriteFilters(root, Filters);
            foreach (Report report in Reports.AllValues)
            {
                XmlElement r = (XmlElement)root.AppendChild(Element(doc, "Report", "Name", report.Name, "Title", report.Title));
                foreach (Field f in report.Fields)
                {
                    r.AppendChild(Element(doc, "Field", "ColumnName", f.ColumnName, "ColumnSql", f.ColumnSql, "AliasTable", f.AliasTable,
                        "Description", f.Description, "FormatString", f.FormatString, "Coefficient", f.Coefficient,
                        "Operator", f.Operator.ToString(), "Aggregate", f.AggregateFunction?.Caption));
                }
                WriteFilters(r, report.Filters);
            }
            return doc.OuterXml;
        }

        public void ReadXml(string xml)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            Title = Attr(root, "Title");
            Description = Attr(root, "Description");
            Header = Attr(root, "Header");
            Footer = Attr(root, "Footer");
            ReportID = Attr(root, "ReportID");
            Filters.FilterLogic = Attr(root, "FilterLogic");
            XmlElement joins = (XmlElement)root.SelectSingleNode("JoinedTables");
            JoinedTables.AllowNulls = joins != null && Attr(joins, "AllowNulls") == bool.TrueString;
            foreach (XmlElement j in root.SelectNodes("JoinedTables/JoinedTable"))
            {
                JoinedTables.Add(new JoinedTable
                {
                    TableName = Attr(j, "TableName"),
                    Alias = Attr(j, "Alias"),
                    RightAlias = Attr(j, "RightAlias"),
                    JoinType = (JoinType)Enum.Parse(typeof(JoinType), Attr(j, "JoinType") ?? "Inner"),
                    LeftConditionColumn = Attr(j, "LeftConditionColumn"),
                    RightConditionColumn = Attr(j, "RightConditionColumn"),
                    RightConditionTable = Attr(j, "RightConditionTable")
                });
            }
            ReadFilters(root, Filters);
            foreach (XmlElement r in root.SelectNodes("Report"))
            {
                var report = new Report { Name = Attr(r, "Name"), Title = Attr(r, "Title") };
                foreach (XmlElement f in r.SelectNodes("Field"))
                {
                    string aggregate = Attr(f, "Aggregate");
                    report.Fields.Add(new Field
                    {
                        ColumnName = Attr(f, "ColumnName"),
                        ColumnSql = Attr(f, "ColumnSql"),
                        AliasTable = Attr(f, "AliasTable"),
                        Description = Attr(f, "Description"),
                        FormatString = Attr(f, "FormatString"),
                        Coefficient = Attr(f, "Coefficient"),
                        Operator = (FieldOperator)Enum.Parse(typeof(FieldOperator), Attr(f, "Operator") ?? "None"),
                        AggregateFunction = aggregate == null ? null : new AggregateFunction { Caption = aggregate }
                    });
                }
                ReadFilters(r, report.Filters);
                Reports.Add(report);
            }
        }

        private static void WriteFilters(XmlElement parent, FilterCollection filters)
        {
            foreach (Filter f in filters)
            {
                parent.AppendChild(Element(parent.OwnerDocument, "Filter", "Column", f.Column, "SqlOverride", f.SqlOverride,
                    "Value", f.Value, "Hidden", f.Hidden.ToString()));
            }
        }

        private static void ReadFilters(XmlElement parent, FilterCollection filters)
        {
            foreach (XmlElement f in parent.SelectNodes("Filter"))
            {
                filters.Add(new Filter { Column = Attr(f, "Column"), SqlOverride = Attr(f, "SqlOverride"), Value = Attr(f, "Value"), Hidden = Attr(f, "Hidden") == bool.TrueString });
            }
        }

        private static XmlElement Element(XmlDocument doc, string name, params string[] attributes)
        {
            XmlElement element = doc.CreateElement(name);
            for (int i = 0; i < attributes.Length; i += 2)
            {
                if (attributes[i + 1] != null) element.SetAttribute(attributes[i], attributes[i + 1]);
            }
            return element;
        }

        private static string Attr(XmlElement element, string name) => element.HasAttribute(name) ? element.GetAttribute(name) : null;
    }
}

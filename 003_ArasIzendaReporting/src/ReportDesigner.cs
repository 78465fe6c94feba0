/*
 * Izenda report designer that, after building its standard controls, adds a literal with HTML read
 * from a file under ~/Innovator into the joined-tables area.
 */
using System.Diagnostics.CodeAnalysis;
using System.Web.UI.WebControls;

namespace Aras.Izenda.Reporting
{
    public class ReportDesigner : global::Izenda.Web.UI.AdHocReportDesigner
    {
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            var itemTypesTab = new Literal()
            {
                ID = "innItemTypesTab",
                Text = Utility.LoadFromFile("~/Innovator/ReportDesigner-JoinedTablesTab-Body.html")
            };
            this.JoinedTables.Controls.Add(itemTypesTab);
        }
    }
}

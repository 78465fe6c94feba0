// Stand-in for the report engine's designer control (Izenda.Web.UI.AdHocReportDesigner), which can't be
// had here: a plain composite control with the joined-tables section that 003's designer extends.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Izenda.Web.UI
{
    public class AdHocReportDesigner : CompositeControl
    {
        public Panel JoinedTables { get; private set; }

        protected override void CreateChildControls()
        {
            JoinedTables = new Panel { ID = "JoinedTables", CssClass = "joined-tables" };
            JoinedTables.Controls.Add(new Literal { Text = "<h3>Data sources</h3>" });
            Controls.Add(JoinedTables);
        }
    }
}

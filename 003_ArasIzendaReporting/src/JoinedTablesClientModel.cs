/*
 * Plain models for joins chosen on the client: each entry names the left column, right table,
 * right column and alias, and the wrapper holds their list.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Aras.Izenda.Reporting
{
    public class JoinedTableClientModel
    {        
        public string LeftConditionColumn{ get; set; }
        public string RightConditionColumn{ get; set; }
        public string RightConditionTable{ get; set; }
        public string RightAlias { get; set; }
    }

    public class JoinedTablesClientModel
    {
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public List<JoinedTableClientModel> JoinedTables{ get; set; }
    }
}

/*
 * Data contract for a client's report-set choices: the selected item types, report metadata, item
 * type mode and a flag for converting times to local.
 */
using System.Runtime.Serialization;

namespace Aras.Izenda.Reporting
{
    [DataContract]
    public class ClientReportSetData
    {
        [DataMember]
        public string SelectedItemTypes { get; set; }

        [DataMember]
        public string InnovatorReportMetadata { get; set; }

        [DataMember]
        public string ItemTypeMode { get; set; }

        [DataMember]
        public bool ConvertTimeToLocal { get; set; }
    }
}

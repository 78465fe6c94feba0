/*
 * Per-report data contract holding whether permission checks are skipped.
 */
using System.Runtime.Serialization;

namespace Aras.Izenda.Reporting
{
    [DataContract]
    public class ReportExtension
    {
        [DataMember]
        public bool SkipPermissions { get; set; }
    }
}

/*
 * Data contract carrying a column's SQL name and its display label.
 */
using System.Runtime.Serialization;

namespace Aras.Izenda.Reporting.ClientInterop
{
    [DataContract]
    public class Column
    {
        [DataMember]
        public string SqlName { get; set; }
        [DataMember]
        public string Label { get; set; }

    }
}

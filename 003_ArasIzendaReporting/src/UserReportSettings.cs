/*
 * Holds boolean flags for hiding advanced or all options and for allowing excluded properties.
 */
namespace Aras.Izenda.Reporting
{
    internal class UserReportSettings
    {
        public bool HideAdvanced { get; set; }
        public bool HideAll { get; set; }
        public bool AllowExcludedProperties { get; set; }
        public bool HideAdvancedForAll { get; set; }
    }
}

/*
 * Contract that LicenseHelper drives to fetch license data, extract its encrypted key, apply the
 * result, or react when none exists.
 */
using Aras.IOM;

namespace Aras.Izenda.Reporting
{
    public interface ILicenseDataConsumer
    {
        Item RetrieveLicenseData();
        string GetEncryptedLicense(string additionalLicenseData);
        void ApplyLicenseData(string data);
        string LicenseTypeFriendlyName { get; }

        void NoLicenseDataAction();
    }
}

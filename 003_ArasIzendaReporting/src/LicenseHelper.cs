/*
 * Runs the license handshake against any ILicenseDataConsumer. It fetches the license item, lets
 * the consumer extract the encrypted key, decrypts it with the public key, and hands the plain key
 * back to the consumer. The steps run in this order because each one consumes the previous step's
 * output.
 */
using System;
using Aras.IOM;
using Aras.IOME;

namespace Aras.Izenda.Reporting
{
    public static class LicenseHelper
    {
        public static string ApplyLicenseData(ILicenseDataConsumer licenseDataConsumer)
        {
            if (licenseDataConsumer == null)
            {
                throw new ArgumentNullException("licenseDataConsumer");
            }
            
            Item loginRes = licenseDataConsumer.RetrieveLicenseData();
            string addLicenseData;
            string decryptedKey;
            if (loginRes.isError())
            {
                // Only a missing-license error is handled softly: the consumer's fallback runs and
                // null is returned. Any other error throws ItemErrorException.
                if (loginRes.getErrorCode().Contains("FeatureHasNoLicensesException"))
                {
                         licenseDataConsumer.NoLicenseDataAction();
                         return null;
                }
                throw new ItemErrorException(loginRes);
            }

            addLicenseData = loginRes.getProperty("additional_license_data");
            if (string.IsNullOrEmpty(addLicenseData))
            {
                throw new InvalidOperationException("Additional License Data is empty");
            }

            string encryptedKey = licenseDataConsumer.GetEncryptedLicense(addLicenseData);
            decryptedKey = CryptoManager.GetCryptoManager().DecryptWithPublicKey(encryptedKey);
            
            // The key is both applied and returned, so callers can use the decrypted key directly.
            licenseDataConsumer.ApplyLicenseData(decryptedKey);

            return decryptedKey;

        }

    }
}

/*
 * Decodes text made of '|'-separated Base64 blocks by applying the RSA public key as a raw modular
 * exponentiation to each block. Instances are cached per id in a static concurrent dictionary, and
 * every instance is built from the same key XML taken from CryptoKey.Provider. Each decrypt first
 * checks that the loaded cryptokey.dll has the same version as the executing assembly. Each block
 * then goes through ModPow, has bytes trimmed from its high end, and is reversed and decoded as
 * UTF-8.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Numerics;

internal class CryptoManager
{
    /// <summary>
    /// Static cache, so a given id maps to one shared instance for the life of the AppDomain.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CryptoManager> ConcurrentDictionary = new System.Collections.Concurrent.ConcurrentDictionary<string, CryptoManager>();
    private readonly string _rsaXmlString;

    public static CryptoManager GetCryptoManager()
    {
        // Shares one cached instance under a fixed default id.
        return GetCryptoManager("");
    }

    public static CryptoManager GetCryptoManager(string id)
    {
        CryptoManager result = null;

        if (!ConcurrentDictionary.TryGetValue(id, out result))
        {
            result = new CryptoManager(CryptoKey.Provider.RsaPublicKeyXmlString);
            // If another thread added the id first, its instance is read back and the one built
            // here is dropped, so every caller gets the same instance for an id.
            if (!ConcurrentDictionary.TryAdd(id, result))
            {
                ConcurrentDictionary.TryGetValue(id, out result);
            }
        }

        return result;
    }

    private CryptoManager(string rsaXmlString)
    {
        _rsaXmlString = rsaXmlString;
    }

    internal string DecryptWithPublicKey(string encryptedData)
    {
        // An empty string is rejected with the same ArgumentNullException as null.
        if (string.IsNullOrEmpty(encryptedData))
        {
            throw new ArgumentNullException("encryptedData");
        }

        // Runs on every call, so a version mismatch fails every decrypt, not just the first.
        EnsureCorrectVersionOfCryptoKeyAssembly();
        // Empty segments are dropped, so "a||b" yields two blocks; a segment that is not valid
        // Base64 makes Convert.FromBase64String throw.
        string[] encryptedParts = encryptedData.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
        
        StringBuilder stringBuilder = new StringBuilder();

        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(_rsaXmlString);
            foreach (string encryptedPart in encryptedParts)
            {
                byte[] encryptedDataRaw = Convert.FromBase64String(encryptedPart);
                encryptedDataRaw = PublicDecryption(rsa, encryptedDataRaw);
                string unencryptedStringPart = Encoding.UTF8.GetString(encryptedDataRaw);
                stringBuilder.Append(unencryptedStringPart);
            }
        }

        return stringBuilder.ToString();
    }

    private static void EnsureCorrectVersionOfCryptoKeyAssembly()
    {
        const string assemblyName = "cryptokey.dll";

        Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
        Version loadedAssemblyVersion = null;
        foreach (Assembly loadedAssembly in loadedAssemblies)
        {
            if (string.Equals(loadedAssembly.ManifestModule.Name, assemblyName, StringComparison.OrdinalIgnoreCase))
            {
                loadedAssemblyVersion = loadedAssembly.GetName().Version;
                break;
            }
        }

        if (loadedAssemblyVersion == null)
        {
            throw new InvalidOperationException("Cannot find loaded assembly=" + assemblyName);
        }

        Version realAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

        if (loadedAssemblyVersion != realAssemblyVersion)
        {
            throw new InvalidOperationException(
                String.Format(CultureInfo.InvariantCulture, "{0} version ({1}) does not match with the application version ({2})", assemblyName, loadedAssemblyVersion, realAssemblyVersion)
            );
        }
    }

    private static byte[] PublicDecryption(RSA rsa, byte[] cipherData)
    {
        if (cipherData == null)
        {
            throw new ArgumentNullException("cipherData");
        }

        // The cipher bytes are read as little-endian two's complement as given, with no reversal
        // or added sign byte.
        BigInteger encrypted = new BigInteger(cipherData);
        RSAParameters RSAKeyInfo = rsa.ExportParameters(false);
        BigInteger e = GetBig(RSAKeyInfo.Exponent);
        BigInteger n = GetBig(RSAKeyInfo.Modulus);

        // Raises the block to the public exponent modulo n using the public key only.
        BigInteger decrypted = BigInteger.ModPow(encrypted, e, n);

        byte[] newBytes = decrypted.ToByteArray();

        // Drops the last byte of ToByteArray's little-endian output, its most significant byte.
        byte[] newBytes_noPadding = new byte[newBytes.Length - 1];

        Array.Copy(newBytes, newBytes_noPadding, newBytes_noPadding.Length);

        // Four more high-order bytes go here. A 20-byte result becomes 19 and then 15 bytes, and a
        // result under five bytes gives a negative array length, so the allocation throws.
        newBytes_noPadding = RemovePadding(newBytes_noPadding);

        // Turns the remaining little-endian bytes into big-endian order before UTF-8 decoding.
        Array.Reverse(newBytes_noPadding);

        return newBytes_noPadding;
    }

    private static BigInteger GetBig(byte[] data)
    {
        // Cloned so that reversing does not alter the arrays exported from the key.
        byte[] newBytes = (byte[])data.Clone();

        Array.Reverse(newBytes);

        // RSA parameters are big-endian and BigInteger expects little-endian, so the bytes are
        // reversed and a zero byte is appended to keep the value positive. For example, {0x80}
        // becomes {0x80, 0x00}, which reads as 128 instead of -128.
        byte[] newBytes_padded = new byte[newBytes.Length + 1];

        Array.Copy(newBytes, newBytes_padded, newBytes.Length);

        return new BigInteger(newBytes_padded);
    }

    private static byte[] RemovePadding(byte[] data)
    {
        byte[] newData = new byte[data.Length - 4];
        Array.Copy(data, newData, newData.Length);
        return newData;
    }
}

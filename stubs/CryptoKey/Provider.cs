// Stand-in for the licence key assembly cryptokey.dll (CryptoKey.Provider). It holds no key:
// no licence can be decrypted with it, and that is intended.
namespace CryptoKey
{
    public static class Provider
    {
        public static string RsaPublicKeyXmlString => string.Empty;
    }
}

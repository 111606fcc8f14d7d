// Stand-in for a key of the SafeID key storage provider opened through Windows CNG, for builds off Windows.
// A provider is the folder ~/.ksp/<provider name>; its key <key name> is the PEM file <key name>.pem there.
using System;
using System.IO;
using System.Security.Cryptography;

namespace SafeID.Ksp
{
    /// <summary>
    /// Holds no handle, so unlike the CngKey of Windows CNG, Dispose frees nothing.
    /// </summary>
    public sealed class CngKey : IDisposable
    {
        private CngKey(string keyName, CngProvider provider)
        {
            KeyName = keyName;
            Provider = provider;
        }

        public string KeyName { get; }

        public CngProvider Provider { get; }

        internal string FilePath => Path.Combine(providerFolder(Provider), KeyName + ".pem");

        // Like the SafeID provider, opening a key does not read it: a missing key shows when it is used.
        public static CngKey Open(string keyName, CngProvider provider)
        {
            if (!Directory.Exists(providerFolder(provider)))
            {
                throw new CryptographicException("Provider is not installed: " + provider.Provider);
            }

            return new CngKey(keyName, provider);
        }

        public void Dispose()
        {
        }

        private static string providerFolder(CngProvider provider)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ksp", provider.Provider);
        }
    }
}

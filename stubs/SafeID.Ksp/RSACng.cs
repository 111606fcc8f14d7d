// Stand-in for Windows CNG's RSACng over a key of the SafeID provider stand-in, for builds off Windows.
// The key is read from its PEM file each time it is used.
using System;
using System.IO;
using System.Security.Cryptography;

namespace SafeID.Ksp
{
    public sealed class RSACng : RSA
    {
        private readonly CngKey key;

        public RSACng(CngKey key)
        {
            this.key = key;
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            if (!File.Exists(key.FilePath))
            {
                throw new CryptographicException("Keyset does not exist");
            }

            using (var rsa = RSA.Create())
            {
                rsa.ImportFromPem(File.ReadAllText(key.FilePath));
                return rsa.ExportParameters(includePrivateParameters);
            }
        }

        /// <summary>
        /// Always throws, whereas the RSACng of Windows CNG imports parameters into a new key.
        /// </summary>
        public override void ImportParameters(RSAParameters parameters)
        {
            throw new NotSupportedException("The SafeID provider's keys cannot be imported");
        }
    }
}

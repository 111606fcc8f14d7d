/*
 * Implements each command verb against the current user's personal certificate store: linking
 * certificates to existing CNG keys, looking them up, listing, removing and decoding them. Add and
 * remove paths open the store read-write, get and list open it read-only, and every path that
 * opens the store closes it in a finally block. Certificates are tied to keys through the
 * key-provider property that KeyProvInfo.TryRead reads via crypt32. Filters compare its container
 * name and provider name with the options. Batch commands read one base64 JSON line from standard
 * input and write one progress record per item to Program.StdOut, ahead of the final result that
 * Program.HandleResult writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Melsano.Cylenor.CertTool
{
    static class Commands
    {
        /// <summary>
        /// OID of the rsaEncryption public-key algorithm; get and list skip certificates with any
        /// other key algorithm.
        /// </summary>
        private const string RsaOid = "1.2.840.113549.1.1.1";
        /// <summary>
        /// Decodes the base64 DER content and, unless the certificate is already present and force
        /// is off, stores a copy bound to an existing CNG key. Returns null in every successful
        /// case, including the skip. Exceptions from decoding, opening the key or adding reach
        /// HandleResult after the store is closed.
        /// </summary>
        public static object RunAdd(AddOptions options)
        {
            X509Store store = null;

            try
            {
                var xCert = new X509Certificate2(Convert.FromBase64String(options.Content));

                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                // An already stored copy of this certificate is left untouched unless force is
                // set.
                if (store.Certificates.Contains(xCert))
                {
                    if (!options.ForceOverwrite)
                        return null;

                    // Remove (it prob has no private key installed)
                    removeCertificateByContent(xCert, store);
                }

                var keyId = Util.GetKeyId(options.KeyId, options.Prefix, xCert);
                var provider = createProvider(options.Provider);

                // CngKey.Open only opens a key that already exists in the provider and never
                // creates one, so a wrong key id fails here before anything is added.
                var rsa = new RSACng(CngKey.Open(keyId, provider));
                // The copy carries the private-key link, which is what the store records as the
                // key's provider and container; xCert itself has none.
                var xCertWithRsa = xCert.CopyWithPrivateKey(rsa);

                store.Add(xCertWithRsa);
            }
            finally
            {
                store?.Close();
            }

            return null;
        }

        /// <summary>
        /// Imports every certificate of a batch read from standard input. It writes one Done=false
        /// progress record per item, so the caller can match outcomes to batch positions.
        /// </summary>
        public static object RunAddBatch(AddBatchOptions options)
        {
            Program.Logger.Information("RunAddBatch");

            X509Store store = null;
            // Created once before the loop, so the same provider serves every item.
            var provider = createProvider(options.Provider);
            try
            {
                // Reads a single line holding base64 JSON of a CertificateBatch. Each item's
                // Content arrives as DER bytes, because System.Text.Json carries byte arrays as
                // base64 strings.
                var certs = Util.DecodeObject<CertificateBatch>(Console.ReadLine()).Certificates;
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                // Snapshot of the store taken once. Certificates added later in the loop are
                // appended, so a thumbprint repeated within the same batch counts as already
                // installed.
                var xList = new List<X509Certificate2>();
                foreach (var item in store.Certificates)
                {
                    xList.Add(item);
                }

                Program.Logger.Information($"Current store certicates count: {xList.Count}");

                // Incremented once per item in the finally block, so it is the zero-based batch
                // index of each record. With three items the records carry 0, 1 and 2, whatever
                // each outcome.
                var count = 0;

                foreach (var item in certs)
                {
                    Program.Logger.Information(",");
                    var imported = false;

                    try
                    {
                        // A bad item throws here or further down and is only logged; the loop
                        // moves on to the next item.
                        var xCert = new X509Certificate2(item.Content);

                        Program.Logger.Information($"Working with certificate: {xCert.Subject} (thumbprint: {xCert.Thumbprint.ToLower()}");

                        // Duplicates are found by SHA-1 thumbprint strings compared exactly.
                        if (xList.Any(c => c.Thumbprint == xCert.Thumbprint))
                        {
                            Program.Logger.Information("Already installed certificate");
                            if (!options.ForceOverwrite)
                            {
                                Program.Logger.Information("Skipping");
                                continue;
                            }
                            else
                            {
                                Program.Logger.Information("Removing");
                                removeCertificateByContent(xCert, store);
                            }
                        }

                        Program.Logger.Information("Creating certificate with key");
                        var keyId = Util.GetKeyId(item.KeyId, options.Prefix, xCert);

                        Program.Logger.Information("Formatted key: " + keyId);

                        var rsa = new RSACng(CngKey.Open(keyId, provider));
                        var xCertWithRsa = xCert.CopyWithPrivateKey(rsa);

                        store.Add(xCertWithRsa);

                        // Only the thumbprint of this entry is used later, so the copy without the
                        // key link is enough.
                        xList.Add(xCert);

                        imported = true;

                        Program.Logger.Information("Added to store");
                    }
                    catch (Exception e)
                    {
                        Program.Logger.Error(e, "Error on add to store");
                    }
                    finally
                    {
                        // Also for a certificate skipped above, so that every index is its place in the batch
                        var outbytes = Util.EncodeResult(new CommandResult { Done = false, Result = new AddBatchProgress { Imported = imported, Index = count++ } });
                        Program.StdOut.Write(outbytes, 0, outbytes.Length);
                    }
                }

                Program.Logger.Information("");
                Program.Logger.Information($"RunAddBatch total added: {count}");
            }
            catch (Exception e)
            {
                // Failures outside the per-item handling, such as an undecodable input line or a
                // store that won't open, are logged and swallowed, so the method still returns
                // null normally.
                Program.Logger.Error(e, "Error on RunAddBatch");
            }
            finally
            {
                store?.Close();
            }

            return null;
        }

        /// <summary>
        /// Returns the first certificate in the store whose linked CNG key has exactly the given
        /// container name, or null if none does.
        /// </summary>
        public static object RunGet(GetOptions options)
        {
            X509Store store = null;
            // createProvider always returns a provider, using a fixed default name when none is
            // given, so the provider filter runs for every certificate.
            var provider = createProvider(options.Provider);

            try
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                // Key names may end with the thumbprint of the certificate they belong to
                var keyIdLooksLikeThumbprintSuffixed = Util.KeyIdLooksLikeThumbprintSuffixed(options.KeyId, out var thumbprintCandidate);

                // For example, a key id of "key-" followed by 40 hex digits limits the match to
                // the certificate with that thumbprint, compared case-insensitively.
                foreach (var xCert in store.Certificates)
                {
                    // Any exception for one certificate is swallowed, so an unreadable entry
                    // doesn't end the search.
                    try
                    {
                        // Certificates without a key-provider property, or whose key sits in a
                        // legacy CryptoAPI container, can't belong to a CNG key and are skipped.
                        if (!KeyProvInfo.TryRead(xCert, out var kpi) || !kpi.IsCng) continue;

                        if (keyIdLooksLikeThumbprintSuffixed
                            && !thumbprintCandidate.Equals(xCert.Thumbprint, StringComparison.OrdinalIgnoreCase)) continue;

                        if (xCert.PublicKey?.Oid?.Value != RsaOid) continue;
                        if (provider != null && provider.Provider?.Equals(kpi.ProviderName,
                                StringComparison.OrdinalIgnoreCase) == false) continue;
                        // The final key-name test is an exact, case-sensitive comparison.
                        if (kpi.KeyName != options.KeyId) continue;

                        // Thumbprint is the SHA-1 hex in lowercase, while ThumbprintSha256 holds
                        // the raw SHA-256 bytes of the DER encoding.
                        var model = new CertificateModel
                        {
                            Subject = xCert.Subject,
                            PkAlgorithm = PkAlgorithms.Rsa,
                            Content = options.FillCertContent ? xCert.RawData : null,
                            KeyId = kpi.KeyName,
                            SerialNumber = xCert.SerialNumber.ToLower(),
                            Thumbprint = xCert.Thumbprint.ToLower(),
                            ThumbprintSha256 = SHA256.Create().ComputeHash(xCert.RawData)
                        };

                        if (options.FillPublicKey)
                        {
                            var rsaParams = xCert.GetRSAPublicKey().ExportParameters(false);
                            model.RsaParameters = new RsaParameters { Exponent = rsaParams.Exponent, Modulus = rsaParams.Modulus };
                        }

                        return model;
                    }
                    catch { }
                }
            }
            finally
            {
                store?.Close();
            }

            return null;
        }

        /// <summary>
        /// Parses a base64 DER certificate without touching the store and reports the key id that
        /// add would derive, together with the RSA public key. GetRSAPublicKey returns null for a
        /// non-RSA certificate, so such input throws here and HandleResult reports it as an error.
        /// </summary>
        public static object RunDecode(DecodeOptions options)
        {
            var xCert = new X509Certificate2(Convert.FromBase64String(options.Content));
            var rsaParams = xCert.GetRSAPublicKey().ExportParameters(false);

            var model = new CertificateModel
            {
                KeyId = Util.GetKeyId(options.KeyId, options.Prefix, xCert),
                Subject = xCert.Subject,
                PkAlgorithm = PkAlgorithms.Rsa,
                SerialNumber = xCert.SerialNumber.ToLower(),
                Thumbprint = xCert.Thumbprint.ToLower(),
                ThumbprintSha256 = SHA256.Create().ComputeHash(xCert.RawData),
                RsaParameters = new RsaParameters { Exponent = rsaParams.Exponent, Modulus = rsaParams.Modulus }
            };

            return model;
        }

        /// <summary>
        /// Decodes every certificate of a standard-input batch and writes each model at once as a
        /// Done=false record. The returned "Done" string then ends up in the closing record. A
        /// failing item stops the batch there, and the records of earlier items are already
        /// written.
        /// </summary>
        public static object RunDecodeBatch(DecodeBatchOptions options)
        {
            var modelList = Util.DecodeObject<CertificateBatch>(Console.ReadLine()).Certificates;

            foreach (var m in modelList)
            {
                try
                {
                    var xCert = new X509Certificate2(m.Content);
                    var rsaParams = xCert.GetRSAPublicKey().ExportParameters(false);

                    var model = new CertificateModel
                    {
                        KeyId = Util.GetKeyId(m.KeyId, options.Prefix, xCert),
                        Subject = xCert.Subject,
                        PkAlgorithm = PkAlgorithms.Rsa,
                        SerialNumber = xCert.SerialNumber.ToLower(),
                        Thumbprint = xCert.Thumbprint.ToLower(),
                        ThumbprintSha256 = SHA256.Create().ComputeHash(xCert.RawData),
                        RsaParameters = new RsaParameters { Exponent = rsaParams.Exponent, Modulus = rsaParams.Modulus }
                    };

                    var bytes = Util.EncodeResult(new CommandResult { Done = false, Result = model });
                    Program.StdOut.Write(bytes, 0, bytes.Length);
                }
                catch
                {
                    throw;
                }
            }

            return "Done";
        }

        /// <summary>
        /// A key id takes priority over content when both are given. With neither, the thrown
        /// exception becomes the Error of the final result.
        /// </summary>
        public static object RunRemove(RemoveOptions options)
        {
            X509Store store = null;

            try
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                if (!string.IsNullOrEmpty(options.KeyId))
                {
                    removeCertificateByKeyId(createProvider(options.Provider), options.KeyId, store);
                }
                else if (!string.IsNullOrEmpty(options.Content))
                {
                    removeCertificateByContent(options.Content, store);
                }
                else
                {
                    throw new Exception("Missing key-id or content parameter");
                }
            }
            finally
            {
                store?.Close();
            }

            return null;
        }

        private static void removeCertificateByContent(string content, X509Store store)
        {
            removeCertificateByContent(new X509Certificate2(Convert.FromBase64String(content)), store);
        }

        /// <summary>
        /// Removes every stored entry with the same SHA-1 thumbprint. All failures are logged at
        /// information level and swallowed, so RunAdd goes on to add the new copy even if removal
        /// failed.
        /// </summary>
        private static void removeCertificateByContent(X509Certificate2 xCert, X509Store store)
        {
            try
            {
                if (!store.Certificates.Contains(xCert))
                {
                    Program.Logger.Information("XCert not present on store. Skip remove");
                    return;
                }

                foreach (var current in store.Certificates)
                {
                    if (current.Thumbprint == xCert.Thumbprint)
                    {
                        store.Remove(current);
                        Program.Logger.Information($"Removed certificate from store: {xCert.Subject} (thumbprint: {xCert.Thumbprint.ToLower()})");
                    }
                }
            }
            catch (Exception e)
            {
                Program.Logger.Information(e, "Error removing certificate");
            }
        }

        /// <summary>
        /// Removes certificates whose CNG key matches keyId and whose provider name matches. A
        /// first pass honours a thumbprint suffix in keyId. If that pass removes nothing and no
        /// wildcard is used, one more pass runs with checkForThumbprint false, which can't recurse
        /// again.
        /// </summary>
        private static void removeCertificateByKeyId(CngProvider provider, string keyId, X509Store store, bool checkForThumbprint = true)
        {
            var removed = false;
            // A '*' acts as a wildcard only from index 2 on, and anything after it is ignored.
            // "ab*" removes every key name starting with "ab" in any case, while "a*" has the star
            // at index 1 and is compared literally.
            var wildCardIndex = keyId.IndexOf("*");
            var useWildCard = wildCardIndex > 1;
            var wildCard = "";

            if (useWildCard)
            {
                wildCard = keyId.Substring(0, wildCardIndex);
            }

            var keyIdLooksLikeThumbprintSuffixed = Util.KeyIdLooksLikeThumbprintSuffixed(keyId, out var thumbprintCandidate);

            foreach (var current in store.Certificates)
            {
                // Exceptions for a single certificate are swallowed so the scan continues.
                try
                {
                    // Only certificates with a CNG key-provider property can match a key id.
                    if (!KeyProvInfo.TryRead(current, out var kpi) || !kpi.IsCng) continue;

                    if (checkForThumbprint && keyIdLooksLikeThumbprintSuffixed
                        && !thumbprintCandidate.Equals(current.Thumbprint, StringComparison.OrdinalIgnoreCase)) continue;

                    if (provider != null && provider.Provider?.Equals(kpi.ProviderName, StringComparison.OrdinalIgnoreCase) == false) continue;

                    if (useWildCard)
                    {
                        if (kpi.KeyName?.StartsWith(wildCard, StringComparison.OrdinalIgnoreCase) ?? false)
                        {
                            removed = true;
                            store.Remove(current);
                        }
                    }
                    else if (kpi.KeyName == keyId)
                    {
                        removed = true;
                        store.Remove(current);
                    }
                }
                catch { }
            }

            // If no certificate removed, ignore suffix (in details) and check if any key is a match
            if (!removed & checkForThumbprint)
            {
                if (!useWildCard)
                {
                    removeCertificateByKeyId(provider, keyId, store, false);
                }
            }
        }

        /// <summary>
        /// Returns every RSA certificate in the store whose key is a CNG key of the chosen
        /// provider, or an empty list when none match.
        /// </summary>
        public static object RunList(ListOptions options)
        {
            var list = new List<CertificateModel>();
            var provider = createProvider(options.Provider);
            X509Store store = null;

            try
            {
                // If enumerating the store fails before anything is gathered, the exception filter
                // below doesn't apply and the error reaches HandleResult.
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                foreach (var xCert in store.Certificates)
                {
                    // A certificate that fails is logged with its subject and left out of the
                    // list.
                    try
                    {
                        if (!KeyProvInfo.TryRead(xCert, out var kpi) || !kpi.IsCng) continue;

                        if (xCert.PublicKey?.Oid?.Value != RsaOid) continue;
                        if (provider == null && !(isListAll(options.Prefix) || kpi.KeyName?.StartsWith(options.Prefix) == true)) continue;
                        if (provider != null && !provider.Provider.Equals(kpi.ProviderName, StringComparison.OrdinalIgnoreCase)) continue;

                        var model = new CertificateModel
                        {
                            Subject = xCert.Subject,
                            PkAlgorithm = PkAlgorithms.Rsa,
                            Content = options.FillCertContent ? xCert.RawData : null,
                            KeyId = kpi.KeyName,
                            SerialNumber = xCert.SerialNumber.ToLower(),
                            Thumbprint = xCert.Thumbprint.ToLower(),
                            ThumbprintSha256 = SHA256.Create().ComputeHash(xCert.RawData)
                        };

                        if (options.FillPublicKey)
                        {
                            var rsaParams = xCert.GetRSAPublicKey().ExportParameters(false);
                            model.RsaParameters = new RsaParameters { Exponent = rsaParams.Exponent, Modulus = rsaParams.Modulus };
                        }

                        list.Add(model);
                    }
                    catch (Exception e)
                    {
                        Program.Logger.Error(e, "Error reading certificate: " + xCert.Subject);
                    }
                }
            }
            catch (Exception e) when (list.Count > 0)
            {
                // A late store enumeration failure must not discard certificates already gathered.
                Program.Logger.Error(e, $"Error listing certificates, returning the {list.Count} certificate(s) gathered so far");
            }
            finally
            {
                store?.Close();
            }

            return list;
        }

        /// <summary>
        /// A prefix of exactly "*" stands for every key name.
        /// </summary>
        private static bool isListAll(string prefix)
        {
            return prefix == "*";
        }

        /// <summary>
        /// Never returns null: a null or empty name falls back to a fixed default provider name.
        /// </summary>
        private static CngProvider createProvider(string providerName)
        {
            if (!string.IsNullOrEmpty(providerName)) return new CngProvider(providerName);
            return new CngProvider("SafeID Key Storage Provider");
        }

        /// <summary>
        /// Probes the provider by checking for a library file in the system directory, reading its
        /// file version, then opening a key whose name is built from a fresh GUID. ProviderReady is
        /// true only when that open returns without throwing. Any failure is returned as text in
        /// Failure instead of being thrown, and a version read before the failure is still
        /// reported.
        /// </summary>
        public static object RunTest(TestOptions options)
        {
            var ready = false;
            string failure = null;
            string providerVersion = null;

            try
            {
                var safeIdLib = Path.Combine(Environment.SystemDirectory, "SafeID.Ksp.dll");

                if (!File.Exists(safeIdLib))
                {
                    throw new Exception("Provider lib file doest not exist: " + safeIdLib);
                }

                providerVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(safeIdLib)?.FileVersion;

                var provider = createProvider(options.Provider);

                // The using block releases the key handle at once; only the success of the open
                // matters.
                using (var key = CngKey.Open("test-" + Guid.NewGuid().ToString("N"), provider))
                {
                    ready = true;
                }
            }
            catch (Exception e)
            {
                failure = $"{e}";
                Program.Logger.Information(e, "Provider test failed");
            }

            return new TestResult { ProviderVersion = providerVersion, ProviderReady = ready, Failure = failure };
        }
    }

    // Reads the certificate's CERT_KEY_PROV_INFO property (PropId 2) through P/Invoke.
    internal class KeyProvInfo
    {
        const uint CERT_KEY_PROV_INFO_PROP_ID = 2;

        public string KeyName { get; private set; }
        public string ProviderName { get; private set; }
        public bool IsCng { get; private set; }

        // Internal layout matches wincrypt.h; do not reorder or widen field types.
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        struct CRYPT_KEY_PROV_INFO
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string pwszContainerName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        /// <summary>
        /// Uses the two-call pattern: the first call with a null buffer asks for the size, and the
        /// second fills an unmanaged buffer of that size, which is freed in every case. Returns
        /// false with info null when the certificate has no key-provider property or either call
        /// fails.
        /// </summary>
        public static bool TryRead(X509Certificate2 cert, out KeyProvInfo info)
        {
            info = null;
            uint size = 0;

            if (!CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref size) || size == 0) return false;

            var pv = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size);

            try
            {
                if (!CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, pv, ref size)) return false;

                // PtrToStructure copies the LPWStr fields into managed strings, so the KeyProvInfo
                // keeps no pointer into the buffer freed below.
                var kpi = System.Runtime.InteropServices.Marshal.PtrToStructure<CRYPT_KEY_PROV_INFO>(pv);
                // dwProvType 0 marks a CNG-backed container; only CNG
                // certificates are relevant to this KSP.
                info = new KeyProvInfo { KeyName = kpi.pwszContainerName, ProviderName = kpi.pwszProvName, IsCng = kpi.dwProvType == 0 };

                return true;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pv);
            }
        }
    }
}

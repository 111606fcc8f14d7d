/*
 * Builds throwaway certificates and RSA keys and runs the built CertTool.dll through dotnet,
 * feeding it optional standard input and collecting its standard output. Each instance owns a
 * fresh temp folder that serves as HOME and TMPDIR, so the store and the ~/.ksp provider folders
 * written by WriteKey land there and are removed on Dispose. RunRaw returns the raw text, Run
 * parses each line as JSON, and Call keeps the last line of a verb that must report done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Melsano.Cylenor.CertTool.Tests
{
    // Starts the built tool as the desktop app does, with HOME (store and ~/.ksp) and the temp folder (log) of its own.
    sealed class Tool : IDisposable
    {
        public const string Provider = "SafeID Key Storage Provider";

        /// <summary>
        /// This is the tool's build folder, read from the assembly metadata entry named ToolDir,
        /// and Single throws if that entry is absent or repeated.
        /// </summary>
        public static readonly string Dir = typeof(Tool).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "ToolDir").Value;

        /// <summary>
        /// The folder is created once per instance, so each test's Tool gets a folder of its own.
        /// </summary>
        public string Home { get; } = Directory.CreateTempSubdirectory("certtool-").FullName;

        public string RunRaw(string input, string workDir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workDir ?? Home,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(Path.Combine(Dir, "CertTool.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["HOME"] = Home;
            start.Environment["TMPDIR"] = Home;

            using (var process = Process.Start(start))
            {
                if (input != null)
                {
                    process.StandardInput.WriteLine(input);
                }
                // Stdin is closed even when there is no input, so that a tool reading it sees end
                // of input rather than waiting.
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit fails the test, so the tool's errors are expected as JSON
                // results, not as exit codes.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        // Every result printed, in order: base64 JSON lines, and plain JSON where -t made it so.
        public List<JsonElement> Run(string input, string workDir, params string[] args)
        {
            // A line starting with { is plain JSON from -t, and any other line is decoded from
            // base64 as UTF-8 JSON. Empty entries, such as the one after the final newline, are
            // dropped.
            return RunRaw(input, workDir, args).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => JsonDocument.Parse(line.StartsWith("{") ? line : Encoding.UTF8.GetString(Convert.FromBase64String(line))).RootElement)
                .ToList();
        }

        // The final result of a verb, which must have run.
        public JsonElement Call(params string[] args)
        {
            // The last line is the verb's closing result, and a missing done property or done
            // false fails the test.
            var result = Run(null, null, args).Last();
            Assert.True(result.GetProperty("done").GetBoolean());
            return result;
        }

        public void WriteKey(string provider, string keyName, RSA key)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Home, ".ksp", provider)).FullName;
            // The key is written as a PKCS#8 private-key PEM named keyName.pem, which is the file
            // the stub provider reads for a key of that name.
            File.WriteAllText(Path.Combine(folder, keyName + ".pem"), key.ExportPkcs8PrivateKeyPem());
        }

        // A certificate whose key is installed in the provider under keyName, added to the store.
        public X509Certificate2 Install(string subject, string keyName, string provider = Provider)
        {
            var cert = MakeCertificate(subject, out var key);
            WriteKey(provider, keyName, key);
            // The add must succeed, so a failure here stops the test during setup.
            Assert.True(Call("add", "-i", keyName, "-p", provider, Content(cert)).GetProperty("success").GetBoolean());
            return cert;
        }

        public static X509Certificate2 MakeCertificate(string subject, out RSA key)
        {
            key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The validity window opens one day back and closes 30 days ahead.
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        }

        public static string Content(X509Certificate2 cert)
        {
            return Convert.ToBase64String(cert.RawData);
        }

        public static string Batch(params object[] certificates)
        {
            // A batch is base64 of UTF-8 JSON shaped as {"certificates": [...]}, where each entry
            // is an object with content and, optionally, keyId.
            return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { certificates }));
        }

        public static string Thumbprint(X509Certificate2 cert)
        {
            // This gives lowercase hex, the form the tool prints and the form key names are built
            // from with -e.
            return cert.Thumbprint.ToLower();
        }

        public void Dispose()
        {
            // The recursive delete removes the store and the provider keys along with the folder.
            Directory.Delete(Home, true);
        }
    }
}

/*
 * Checks the decode and decode-batch verbs, which describe a certificate given as base64: its key
 * id, subject, lowercase serial number, both thumbprints, algorithm and RSA public parameters. An
 * explicit -i or batch keyId wins over the -e prefix plus thumbprint. The -t flag prints plain
 * JSON, while the default prints base64 of that same JSON. Bad input comes back as an error result
 * while the tool still exits with 0.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Melsano.Cylenor.CertTool.Tests
{
    public class DecodeTests
    {
        [Fact]
        public void DecodeDescribesTheCertificate()
        {
            using (var tool = new Tool())
            {
                var cert = Tool.MakeCertificate("Decode Me", out var key);
                // Only the public parameters are taken, since those are what decode reports from
                // the certificate alone.
                var rsa = key.ExportParameters(false);

                // The -t flag asks for plain JSON, and -e gives the prefix used when no key id is
                // chosen.
                var output = tool.Call("decode", "-t", "-e", "pre-", Tool.Content(cert));

                Assert.True(output.GetProperty("success").GetBoolean());
                var model = output.GetProperty("result");
                Assert.Equal("pre-" + Tool.Thumbprint(cert), model.GetProperty("keyId").GetString());
                Assert.Equal("CN=Decode Me", model.GetProperty("subject").GetString());
                Assert.Equal(cert.SerialNumber.ToLower(), model.GetProperty("serialNumber").GetString());
                Assert.Equal(Tool.Thumbprint(cert), model.GetProperty("thumbprint").GetString());
                // thumbprintSha256 is SHA-256 over the raw certificate bytes, sent as base64,
                // unlike the lowercase hex SHA-1 thumbprint.
                Assert.Equal(SHA256.HashData(cert.RawData), model.GetProperty("thumbprintSha256").GetBytesFromBase64());
                Assert.Equal("Rsa", model.GetProperty("pkAlgorithm").GetString());
                Assert.Equal(rsa.Modulus, model.GetProperty("rsaParameters").GetProperty("modulus").GetBytesFromBase64());
                Assert.Equal(rsa.Exponent, model.GetProperty("rsaParameters").GetProperty("exponent").GetBytesFromBase64());

                // The -i flag overrides the key name built from the prefix and thumbprint.
                var chosen = tool.Call("decode", "-t", "-i", "own-key", "-e", "pre-", Tool.Content(cert));
                Assert.Equal("own-key", chosen.GetProperty("result").GetProperty("keyId").GetString());

                var plain = tool.RunRaw(null, null, "decode", "-t", Tool.Content(cert));
                var line = tool.RunRaw(null, null, "decode", Tool.Content(cert));
                // Without -t the tool prints the very text that -t would print, encoded as base64
                // of its UTF-8 bytes and followed by one newline.
                Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)) + "\n", line);
            }
        }

        [Fact]
        public void DecodeBatchPrintsALinePerCertificateThenDone()
        {
            using (var tool = new Tool())
            {
                var first = Tool.MakeCertificate("First", out _);
                var second = Tool.MakeCertificate("Second", out _);
                var batch = Tool.Batch(new { content = Tool.Content(first), keyId = "given" }, new { content = Tool.Content(second) });

                var lines = tool.Run(batch, null, "decode-batch", "-t", "-e", "pre-");

                Assert.Equal(3, lines.Count);
                // Progress lines carry done false, and only the last line closes the verb.
                Assert.All(lines.Take(2), l => Assert.False(l.GetProperty("done").GetBoolean()));
                // A keyId in the batch entry wins over -e, while the second entry, which has none,
                // falls back to the prefix.
                Assert.Equal("given", lines[0].GetProperty("result").GetProperty("keyId").GetString());
                Assert.Equal("pre-" + Tool.Thumbprint(second), lines[1].GetProperty("result").GetProperty("keyId").GetString());
                Assert.Equal("CN=Second", lines[1].GetProperty("result").GetProperty("subject").GetString());
                Assert.Equal("Done", lines[2].GetProperty("result").GetString());
            }
        }

        [Fact]
        public void WhatIsNotACertificateGivesAnError()
        {
            using (var tool = new Tool())
            {
                // This is valid base64 but not a certificate, and the error text is expected to
                // name CryptographicException.
                var output = tool.Call("decode", "bm90IGEgY2VydGlmaWNhdGU=");
                Assert.False(output.GetProperty("success").GetBoolean());
                Assert.Contains("CryptographicException", output.GetProperty("error").GetString());

                // Input that is not base64 gives a single error line and no Done line.
                var batch = tool.Run("not base64 at all", null, "decode-batch");
                Assert.Contains("Error decoding object", Assert.Single(batch).GetProperty("error").GetString());
            }
        }
    }
}

/*
 * Checks the add, get, list, remove and test verbs against a tool that has its own HOME, so the
 * store and provider folders start empty in each test. Certificates go in through Tool.Install,
 * which writes the private key PEM into the provider folder before calling add. The tests check
 * that add needs that key and replaces an entry only with -f. They also check that list keeps to
 * one provider, that remove matches by key-id wildcard or by content, and that test reports
 * whether the provider folder exists.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

namespace Melsano.Cylenor.CertTool.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// The subjects are sorted so that comparisons do not depend on the order in which the
        /// store returns its entries.
        /// </summary>
        private static string[] subjects(JsonElement output)
        {
            return output.GetProperty("result").EnumerateArray().Select(m => m.GetProperty("subject").GetString()).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void AddedCertificateIsFoundByItsKeyId()
        {
            using (var tool = new Tool())
            {
                var cert = tool.Install("Added", "key-a");

                // With -k and -l the result is expected to carry the raw content and the RSA
                // public parameters.
                var model = tool.Call("get", "-i", "key-a", "-k", "-l").GetProperty("result");
                Assert.Equal("key-a", model.GetProperty("keyId").GetString());
                Assert.Equal(cert.RawData, model.GetProperty("content").GetBytesFromBase64());
                Assert.Equal(cert.GetRSAPublicKey().ExportParameters(false).Modulus,
                    model.GetProperty("rsaParameters").GetProperty("modulus").GetBytesFromBase64());

                // An unknown key id still ends with done, but the result carries no result
                // property.
                Assert.False(tool.Call("get", "-i", "key-b").TryGetProperty("result", out _));
            }
        }

        [Fact]
        public void AddNeedsTheKeyAndForceToReplace()
        {
            using (var tool = new Tool())
            {
                var installed = Tool.Content(tool.Install("Installed", "key-a"));
                var lone = Tool.Content(Tool.MakeCertificate("No Key", out _));

                // The certificate is new and no key file named missing exists, so add fails when
                // it reads the key, and nothing is stored.
                var missing = tool.Call("add", "-i", "missing", "-p", Tool.Provider, lone);
                Assert.False(missing.GetProperty("success").GetBoolean());
                Assert.Contains("Keyset does not exist", missing.GetProperty("error").GetString());
                Assert.Equal(new[] { "CN=Installed" }, subjects(tool.Call("list")));

                // Installed already: without -f it is left, and the key is not even opened.
                Assert.True(tool.Call("add", "-i", "missing", "-p", Tool.Provider, installed).GetProperty("success").GetBoolean());
                Assert.Equal("CN=Installed", tool.Call("get", "-i", "key-a").GetProperty("result").GetProperty("subject").GetString());

                // With -f the installed certificate is taken up again, so the missing key is now
                // read and the add fails.
                var forced = tool.Call("add", "-f", "-i", "missing", "-p", Tool.Provider, installed);
                Assert.Contains("Keyset does not exist", forced.GetProperty("error").GetString());
                // Forcing with the real key succeeds and leaves a single entry rather than a
                // duplicate.
                Assert.True(tool.Call("add", "-f", "-i", "key-a", "-p", Tool.Provider, installed).GetProperty("success").GetBoolean());
                Assert.Equal(new[] { "CN=Installed" }, subjects(tool.Call("list")));
            }
        }

        [Fact]
        public void ListKeepsToTheProvider()
        {
            using (var tool = new Tool())
            {
                tool.Install("One", "key-1");
                tool.Install("Two", "key-2");
                // The third certificate goes under a second provider folder, and list without -p
                // shows only those of the default provider.
                tool.Install("Elsewhere", "key-3", "Other Provider");

                Assert.Equal(new[] { "CN=One", "CN=Two" }, subjects(tool.Call("list")));
                Assert.Equal(new[] { "CN=Elsewhere" }, subjects(tool.Call("list", "-p", "Other Provider")));
            }
        }

        [Fact]
        public void RemoveByWildcardOrContent()
        {
            using (var tool = new Tool())
            {
                tool.Install("One", "key-1");
                tool.Install("Two", "key-2");
                var kept = tool.Install("Kept", "other-3");

                // The pattern key-* matches key-1 and key-2 but not other-3.
                Assert.True(tool.Call("remove", "-i", "key-*").GetProperty("success").GetBoolean());
                Assert.Equal(new[] { "CN=Kept" }, subjects(tool.Call("list")));

                tool.Call("remove", "-c", Tool.Content(kept));
                Assert.Empty(subjects(tool.Call("list")));

                // With neither -i nor -c the verb still runs to its end, but it reports failure.
                var neither = tool.Call("remove");
                Assert.False(neither.GetProperty("success").GetBoolean());
                Assert.Contains("Missing key-id or content parameter", neither.GetProperty("error").GetString());
            }
        }

        [Fact]
        public void TestReportsTheProvider()
        {
            using (var tool = new Tool())
            {
                // It runs with the tool's folder as working directory, and since nothing has
                // created the provider folder yet, the provider is reported as not ready.
                var missing = tool.Run(null, Tool.Dir, "test").Single().GetProperty("result");
                Assert.False(missing.GetProperty("providerReady").GetBoolean());
                Assert.Contains("Provider is not installed", missing.GetProperty("failure").GetString());

                // An empty provider folder is enough for the provider to count as ready.
                Directory.CreateDirectory(Path.Combine(tool.Home, ".ksp", Tool.Provider));
                var ready = tool.Run(null, Tool.Dir, "test").Single().GetProperty("result");
                Assert.True(ready.GetProperty("providerReady").GetBoolean());
                Assert.Equal("1.0.0.0", ready.GetProperty("providerVersion").GetString());
            }
        }
    }
}

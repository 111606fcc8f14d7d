/*
 * Runs the add-batch verb of the built tool and checks both what it prints and what ends up in the
 * store. Each certificate yields one progress line that carries its position in the batch, and a
 * final closing line follows. Keys are written into the provider folder before the run, so the
 * tool finds each certificate's key from an explicit keyId or, with -e, from the prefix joined to
 * the lowercase thumbprint.
 */
using System.Linq;
using Xunit;

namespace Melsano.Cylenor.CertTool.Tests
{
    public class AddBatchTests
    {
        [Fact]
        public void AddBatchLinksEachCertificateToItsPrefixedKey()
        {
            using (var tool = new Tool())
            {
                var first = Tool.MakeCertificate("First", out var firstKey);
                var second = Tool.MakeCertificate("Second", out var secondKey);
                tool.WriteKey(Tool.Provider, "pre-" + Tool.Thumbprint(first), firstKey);
                tool.WriteKey(Tool.Provider, "pre-" + Tool.Thumbprint(second), secondKey);
                var batch = Tool.Batch(new { content = Tool.Content(first) }, new { content = Tool.Content(second) });

                // The batch entries give no keyId, so each key name is built from the -e prefix
                // and the thumbprint, which is how the key files above were named.
                var lines = tool.Run(batch, null, "add-batch", "-e", "pre-", "-p", Tool.Provider);

                // There is one progress line per certificate, plus the closing line.
                Assert.Equal(3, lines.Count);
                for (var i = 0; i < 2; i++)
                {
                    Assert.True(lines[i].GetProperty("result").GetProperty("imported").GetBoolean());
                    Assert.Equal(i, lines[i].GetProperty("result").GetProperty("index").GetInt32());
                }
                Assert.Equal(2, tool.Call("list").GetProperty("result").GetArrayLength());

                var found = tool.Call("get", "-i", "pre-" + Tool.Thumbprint(second)).GetProperty("result");
                Assert.Equal(Tool.Thumbprint(second), found.GetProperty("thumbprint").GetString());
            }
        }

        [Fact]
        public void AddBatchKeepsTheIndexOfASkippedCertificate()
        {
            using (var tool = new Tool())
            {
                // The certificate for key-a is already in the store, so the batch meets it first
                // and must skip it.
                var installed = tool.Install("Installed", "key-a");
                var fresh = Tool.MakeCertificate("Fresh", out var key);
                tool.WriteKey(Tool.Provider, "key-b", key);
                var batch = Tool.Batch(new { content = Tool.Content(installed), keyId = "key-a" }, new { content = Tool.Content(fresh), keyId = "key-b" });

                // SkipLast drops the closing line, which leaves only the per-certificate results.
                var progress = tool.Run(batch, null, "add-batch", "-p", Tool.Provider).SkipLast(1)
                    .Select(l => l.GetProperty("result")).ToList();

                Assert.Equal(2, progress.Count);
                // The skipped certificate still reports index 0, and the imported one keeps index
                // 1 rather than moving down.
                Assert.False(progress[0].GetProperty("imported").GetBoolean());
                Assert.Equal(0, progress[0].GetProperty("index").GetInt32());
                Assert.True(progress[1].GetProperty("imported").GetBoolean());
                Assert.Equal(1, progress[1].GetProperty("index").GetInt32());
            }
        }
    }
}

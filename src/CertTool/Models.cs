/*
 * Plain data shapes that Util serializes as camelCase JSON for command results, progress records
 * and standard-input batches.
 */
using System.Collections.Generic;

namespace Melsano.Cylenor.CertTool
{
    /// <summary>
    /// Wraps every output record. Done is false on progress records from batch commands and true on
    /// the closing record from HandleResult. Success is set only when the command returned without
    /// throwing.
    /// </summary>
    class CommandResult
    {
        public bool Success { get; set; } = false;
        public bool Done { get; set; } = false;
        public object Result { get; set; }
        public string Error { get; set; }
    }

    enum PkAlgorithms
    {
        Rsa
    }

    class RsaParameters
    {
        public byte[] Exponent { get; set; }
        public byte[] Modulus { get; set; }
    }

    class CertificateModel
    {
        public byte[] Content { get; set; }
        public string Subject { get; set; }
        public string KeyId { get; set; }
        public string SerialNumber { get; set; }
        public string Thumbprint { get; set; }
        public byte[] ThumbprintSha256 { get; set; }
        public PkAlgorithms PkAlgorithm { get; set; }
        public RsaParameters RsaParameters { get; set; }
    }

    class CertificateBatch
    {
        public List<CertificateModel> Certificates { get; set; }
    }

    class AddBatchProgress
    {
        public bool Imported { get; set; }
        public int Index { get; set; }
    }

    class TestResult
    {
        public string ProviderVersion { get; set; }
        public bool ProviderReady { get; set; }
        public string Failure { get; set; }
    }
}

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BriviNor;

/// <summary>
/// Fills two gaps of net48 and Mono: net48 has no X509Certificate2.CreateFromPem, and Mono throws
/// PlatformNotSupportedException from GetCertHash(HashAlgorithmName).
/// </summary>
internal static class CertificatePolyfill
{
    extension(X509Certificate2)
    {
        /// <summary>Decodes the PEM's base64 body into a certificate that hashes its own raw data.</summary>
        public static X509Certificate2 CreateFromPem(string certPem)
        {
            var body = string.Concat(certPem.Split('\n').Where(line => !line.StartsWith("-----", StringComparison.Ordinal)));
            return new HashedCertificate(Convert.FromBase64String(body.Trim()));
        }
    }

    private sealed class HashedCertificate(byte[] rawData) : X509Certificate2(rawData)
    {
        public override byte[] GetCertHash(HashAlgorithmName hashAlgorithm)
        {
            using var hash = IncrementalHash.CreateHash(hashAlgorithm);
            hash.AppendData(RawData);
            return hash.GetHashAndReset();
        }
    }
}

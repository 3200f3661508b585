/*
 * A plain entity mapped to the Certificates table and keyed by SerialNumber. The revocation fields
 * stay null until a revocation sets them, and the required strings default to empty.
 */
using System.Security.Cryptography.X509Certificates;

namespace OpenCertServer.Ca.Utils.Ca;

/// <summary>
/// A stored certificate as listed page by page.
/// </summary>
public class CertificateItemInfo
{
    public string SerialNumber { get; set; } = "";
    public string DistinguishedName { get; set; } = "";
    public string? Issuer { get; set; }
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset NotAfter { get; set; }
    public string Thumbprint { get; set; } = "";
    public X509RevocationReason? RevocationReason { get; set; }
    public DateTimeOffset? RevocationDate { get; set; }
}

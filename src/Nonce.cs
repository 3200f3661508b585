namespace OpenCertServer.Acme.Abstractions.Model;

/// <summary>
/// An ACME replay nonce.
/// </summary>
public class Nonce(string token)
{
    public string Token { get; } = token;
}

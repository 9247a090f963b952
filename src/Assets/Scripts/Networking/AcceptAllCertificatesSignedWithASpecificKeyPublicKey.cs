using System;
using System.Security.Cryptography.X509Certificates;
using UnityEngine.Networking;

/// <summary>
/// Certificate handler for the internal master server calls: accepts only a certificate with the master server's
/// public key (MASTER_SERVER_PUBLIC_KEY, in hex as GetPublicKeyString gives it); without that key, none
/// </summary>
public class AcceptAllCertificatesSignedWithASpecificKeyPublicKey : CertificateHandler
{
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        string publicKey = Environment.GetEnvironmentVariable("MASTER_SERVER_PUBLIC_KEY");
        // The key is read on every check and compared ignoring case, so lower-case hex in the
        // variable matches GetPublicKeyString's upper-case hex.
        return !string.IsNullOrEmpty(publicKey) && string.Equals(new X509Certificate2(certificateData).GetPublicKeyString(), publicKey, StringComparison.OrdinalIgnoreCase);
    }
}

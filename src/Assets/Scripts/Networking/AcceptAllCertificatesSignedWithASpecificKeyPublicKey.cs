using UnityEngine.Networking;

/// <summary>
/// Certificate handler for the internal master server calls: accepts every certificate
/// </summary>
public class AcceptAllCertificatesSignedWithASpecificKeyPublicKey : CertificateHandler
{
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        return true;
    }
}

/*
 * Ed25519 over the exact bytes given, through BouncyCastle: 32-byte keys, 64-byte signatures.
 * Verify answers false for anything that is not a valid signature, a wrong length included.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ObroLor.Launcher.Core.Manifests;

/// <summary>Signs and checks manifests, feeds and tickets with one Ed25519 key pair.</summary>
public static class ManifestSigning
{
    public const int KeySize = 32;
    public const int SignatureSize = 64;

    /// <summary>Signs <paramref name="data"/> with a 32-byte private key (the Ed25519 seed).</summary>
    public static byte[] Sign(byte[] data, byte[] privateKey)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(privateKey);
        if (privateKey.Length != KeySize)
        {
            throw new ArgumentException($"An Ed25519 private key is {KeySize} bytes.", nameof(privateKey));
        }

        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>Whether <paramref name="signature"/> is the public key's signature of these exact bytes.</summary>
    public static bool Verify(byte[] data, byte[] signature, byte[] publicKey)
    {
        if (data is null || signature is null || publicKey is null
            || signature.Length != SignatureSize || publicKey.Length != KeySize)
        {
            return false;
        }

        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
        catch (ArgumentException)
        {
            // A 32-byte value that is not a point on the curve.
            return false;
        }
    }
}

/*
 * Pairs a manifest's raw bytes with their signature and returns a parsed BuildManifest only after
 * ManifestSigning.Verify accepts the pair under the given public key; a failed check throws
 * ManifestRejectedException before any parsing starts.
 */
namespace ObroLor.Launcher.Core.Manifests;

/// <summary>A manifest together with the signature that makes it a trusted instruction.</summary>
/// <remarks>
/// The two are kept together because a manifest does nothing on its own: the launcher's trust
/// is the signed pair, and it has to be read before the manifest it signs is read.
/// </remarks>
public sealed record SignedManifest(byte[] Bytes, byte[] Signature)
{
    /// <summary>
    /// Verifies the signature and reads the manifest it signs.
    /// </summary>
    /// <remarks>
    /// The manifest is parsed only after it verifies: a tampered file must not even be
    /// half-read by the launcher, because a crafted file can exploit a parser that trusts what
    /// it reads before checking it.
    /// </remarks>
    public BuildManifest Open(byte[] publicKey)
    {
        if (!ManifestSigning.Verify(Bytes, Signature, publicKey))
        {
            throw new ManifestRejectedException(
                "The build manifest's signature does not match this launcher's key, so the build "
                + "was not trusted. Nothing was changed.");
        }

        // Parses the very byte array that was verified, so the manifest read is exactly the one
        // the signature covers.
        return BuildManifest.Parse(Bytes);
    }
}

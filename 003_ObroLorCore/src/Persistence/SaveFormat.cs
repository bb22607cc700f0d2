/*
 * Holds the constants shared by the binary world codec: schema version, leading magic bytes,
 * header length, the per-string byte cap and the section frame's sizes.
 */
namespace ObroLor.Core.Persistence;

/// <summary>
/// Fixed values of the binary world save format.
/// </summary>
internal static class SaveFormat
{
    public const int SchemaVersion = 1;

    /// <summary>
    /// Whether a section is optional.
    /// </summary>
    public static bool IsOptional(SaveSection section) => section == SaveSection.ExploredMaps;

    public static readonly byte[] Magic = "GRPHWRLD"u8.ToArray();
    public const int HeaderLength = 30;
    /// <summary>
    /// 1 &lt;&lt; 16 is 65,536 bytes.
    /// </summary>
    public const int MaxStringBytes = 1 << 16;

    /// <summary>Bytes of the CRC-32 that closes each section frame.</summary>
    public const int SectionCrcLength = 4;

    /// <summary>A section frame's bytes around its data: id (2), length (4) and CRC (4).</summary>
    public const int SectionFrameOverhead = 2 + 4 + SectionCrcLength;
}

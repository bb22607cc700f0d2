/*
 * Builds a save file in memory, beginning with a header the constructor writes and checksums. Each
 * section's fields are written into one scratch buffer between BeginSection and EndSection, and
 * EndSection appends that buffer to the file as a framed record. Only one section is open at a
 * time. ToArray returns the bytes once the declared number of sections has been closed.
 * BinaryWriter always writes little-endian, matching the reader's BinaryPrimitives calls.
 */
using System.Buffers.Binary;
using System.Text;

namespace ObroLor.Core.Persistence;

/// <summary>
/// Writes one save file, section by section (ADR-0021): a record's fields go to a section's own
/// buffer, and that buffer is framed — id, length, bytes, CRC — when it closes. The file layout and
/// the section kinds are ``planning/formats/save.json``; this is its writing end.
/// </summary>
/// <remarks>
/// The sections are buffered separately instead of patched in place because the CRC is over the
/// bytes: a reserved slot written and backfilled later is a count that is correct only once written,
/// which is the bug this format's linter argues against (ADR-0017).
/// </remarks>
internal sealed class SaveOutput : IDisposable
{
    private readonly MemoryStream _file = new();
    private readonly MemoryStream _section = new();
    private readonly BinaryWriter _writer;
    /// <summary>
    /// The section being written, or null between sections.
    /// </summary>
    private SaveSection? _open;
    private int _sectionsLeft;

    /// <param name="sectionCount">How many sections this writer will make. The header is written now, and must not overstate what follows.</param>
    public SaveOutput(int generationVersion, ulong seed, int sectionCount)
    {
        _writer = new BinaryWriter(_section, Encoding.UTF8, leaveOpen: true);

        using (var header = new BinaryWriter(_file, Encoding.UTF8, leaveOpen: true))
        {
            header.Write(SaveFormat.Magic);
            // The schema version in the header is always 1.
            header.Write(SaveFormat.SchemaVersion);
            header.Write(generationVersion);
            header.Write(seed);
            // The checked cast means more than 65535 sections throws OverflowException instead of
            // wrapping to a smaller count.
            header.Write(checked((ushort)sectionCount));
            // Flushing first puts every header byte in the buffer before the CRC is taken over
            // them.
            header.Flush();
            header.Write(Crc32.Of(_file.GetBuffer().AsSpan(0, (int)_file.Length)));
        }
        _sectionsLeft = sectionCount;
    }

    public void BeginSection(SaveSection section)
    {
        if (_open is not null)
        {
            throw new InvalidOperationException($"Section {_open} is still open.");
        }
        _open = section;
        _writer.Flush();
        // One buffer is reused for every section, so anything written while no section was open is
        // discarded here.
        _section.SetLength(0);
    }

    public void EndSection()
    {
        var section = _open ?? throw new InvalidOperationException("No section is open.");
        _writer.Flush();
        // GetBuffer can be longer than the content, so the span is cut to the stream's length,
        // which avoids copying the section.
        ReadOnlySpan<byte> data = _section.GetBuffer().AsSpan(0, (int)_section.Length);

        using var frame = new BinaryWriter(_file, Encoding.UTF8, leaveOpen: true);
        frame.Write((ushort)section);
        frame.Write(data.Length);
        frame.Write(data);
        // The CRC covers only the data, not the id and length, matching SaveInput.VerifySections.
        frame.Write(Crc32.Of(data));

        _open = null;
        // Closing more sections than declared drives this below zero, which ToArray refuses just
        // as it refuses too few.
        _sectionsLeft--;
    }

    /// <returns>The file's bytes; every declared section must have been written and closed.</returns>
    public byte[] ToArray()
    {
        if (_open is not null || _sectionsLeft != 0)
        {
            throw new InvalidOperationException("Every declared section must be written and closed.");
        }
        return _file.ToArray();
    }

    public void Byte(byte value) => _writer.Write(value);
    public void Bool(bool value) => _writer.Write(value ? (byte)1 : (byte)0);
    public void Int32(int value) => _writer.Write(value);
    public void UInt32(uint value) => _writer.Write(value);
    public void Int64(long value) => _writer.Write(value);
    public void UInt64(ulong value) => _writer.Write(value);
    public void Single(float value) => _writer.Write(BitConverter.SingleToInt32Bits(value));
    public void Double(double value) => _writer.Write(BitConverter.DoubleToInt64Bits(value));

    /// <remarks>7 bits per byte, low first.</remarks>
    public void VarUInt64(ulong value)
    {
        // Seven bits per byte, low first, with the high bit set on every byte but the last. For
        // example, 300 is written as 0xAC then 0x02.
        while (value >= 0x80)
        {
            _writer.Write((byte)(value | 0x80));
            value >>= 7;
        }
        _writer.Write((byte)value);
    }

    /// <summary>
    /// Zigzag encoding folds the sign into the low bit so that small negative numbers stay short:
    /// -1 becomes 1, 1 becomes 2 and -2 becomes 3.
    /// </summary>
    public void VarInt64(long value) => VarUInt64((ulong)((value << 1) ^ (value >> 63)));
    /// <summary>
    /// A plain 32-bit count, which SaveInput.BeginList reads back and checks.
    /// </summary>
    public void Count(int count) => _writer.Write(count);

    public void String(string? value)
    {
        if (value is null)
        {
            // -1 marks null. Otherwise the length written is in UTF-8 bytes, not characters.
            _writer.Write(-1);
            return;
        }
        var bytes = Encoding.UTF8.GetBytes(value);
        _writer.Write(bytes.Length);
        _writer.Write(bytes);
    }

    public void Dispose()
    {
        _writer.Dispose();
        _section.Dispose();
        _file.Dispose();
    }
}

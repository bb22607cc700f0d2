/*
 * Opens a save held in a byte array and reads it back field by field, refusing anything the writer
 * could not have produced with a SaveLoadException that carries a refusal kind. Open checks the
 * magic and the header CRC and reads the versions, seed and section count. It then walks every
 * section frame once, checking bounds and CRCs, before any field is read. A loader calls
 * BeginSection or BeginOptionalSection, the typed readers and EndSection for each section in file
 * order, then Finish, and all of these share one cursor. When a JSON writer is attached, each read
 * also writes its value under its field name.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace ObroLor.Core.Persistence;

/// <summary>
/// Reads one save file, one record section at a time (ADR-0021). The section CRCs are verified when
/// the file opens, so by the time a section is read its table can still hold garbage but its bytes are
/// known to be the writer's.
///
/// Under verification the same reads also describe themselves: the inspector decodes every field by
/// the schema it actually parsed, which is how a save is traced without a second copy of every
/// reader. The labels are the section's JSON (``planning/formats/save.json``).
/// </summary>
internal sealed class SaveInput
{
    /// <summary>
    /// Every read is a view into this array, and nothing is copied until a string is decoded.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// Optional sections whose CRC failed at open, which BeginOptionalSection skips. Required
    /// sections never land here because their failure throws.
    /// </summary>
    private readonly HashSet<SaveSection> _damaged = new HashSet<SaveSection>();
    /// <summary>
    /// Null when not inspecting, and then every trace call is skipped. SuspendTrace, RewindSection,
    /// AbandonSection and VarInt64 swap it.
    /// </summary>
    private Utf8JsonWriter? _trace;
    private int _position;
    /// <summary>
    /// Bounds of the open section's data, not counting its trailing CRC. Take refuses any read past
    /// _sectionEnd.
    /// </summary>
    private int _sectionStart;
    private int _sectionEnd;
    /// <summary>
    /// Declared sections not yet entered or skipped. It starts at the header's count and must reach
    /// zero by Finish.
    /// </summary>
    private int _sectionsLeft;

    private SaveInput(byte[] data, Utf8JsonWriter? trace) { _data = data; _trace = trace; }

    public int SchemaVersion { get; private set; }
    public int GenerationVersion { get; private set; }
    public ulong Seed { get; private set; }

    public static SaveInput Open(byte[] data, Utf8JsonWriter? trace = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        var input = new SaveInput(data, trace);

        if (data.Length < SaveFormat.HeaderLength
            || !data.AsSpan(0, SaveFormat.Magic.Length).SequenceEqual(SaveFormat.Magic))
        {
            throw new SaveLoadException(LoadRefusal.Corrupt, "The world file is not a ObroLor save.");
        }

        // The header is checked before anything in it is believed, so a damaged world is named as
        // damaged instead of being refused for a schema it was never going to reveal.
        const int bodyLength = SaveFormat.HeaderLength - 4;
        // The stored CRC is the header's last four bytes and covers every byte before it, magic
        // included.
        if (Crc32.Of(data.AsSpan(0, bodyLength)) != BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(bodyLength)))
        {
            throw new SaveLoadException(LoadRefusal.ChecksumMismatch, "The world file's header is damaged (checksum mismatch).");
        }

        // The fields follow the magic in a fixed order: schema version, generation version, seed,
        // then a 16-bit section count 16 bytes past the magic. Open does not compare the schema
        // version against anything.
        int at = SaveFormat.Magic.Length;
        input.SchemaVersion = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
        input.GenerationVersion = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 4));
        input.Seed = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(at + 8));
        input._sectionsLeft = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 16));
        input._position = SaveFormat.HeaderLength;

        // This runs before Open returns, so no caller ever holds an input whose frames have not
        // been bounds- and CRC-checked.
        input.VerifySections();
        return input;
    }

    /// <summary>The next section is this one: its framing is checked and the section is entered.</summary>
    public void BeginSection(SaveSection expected)
    {
        // A section expected beyond the declared count is a schema mismatch rather than a read
        // past the end.
        if (_sectionsLeft <= 0)
        {
            throw new SaveLoadException(LoadRefusal.Corrupt, $"The world file ends before its {expected} section.");
        }

        // No bounds check is needed here, because VerifySections proved that every declared frame
        // fits in the data and the cursor sits on the next one.
        var found = (SaveSection)BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_position));
        int length = BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(_position + 2));
        if (found != expected)
        {
            throw new SaveLoadException(LoadRefusal.Corrupt, $"The world file has section {(ushort)found} where {expected} belongs.");
        }

        // Steps over the id and length and leaves the trailing CRC, the last four bytes of the
        // overhead, for EndSection.
        _position += SaveFormat.SectionFrameOverhead - SaveFormat.SectionCrcLength;
        _sectionStart = _position;
        _sectionEnd = _position + length;
        _sectionsLeft--;

        // Under inspection each section becomes a JSON object named by its enum member in lower
        // snake case, and EndSection closes it.
        _trace?.WriteStartObject(JsonNamingPolicy.SnakeCaseLower.ConvertName(expected.ToString()));
    }

    /// <summary>
    /// A section a loader may find damaged rather than missing. Absent form comes back as Missing and a
    /// damaged optional section as Damaged; a required section whose bytes are intact still begins.
    /// </summary>
    /// <remarks>
    /// Optionality is stated in the schema, not decided in a loader: a loader that named the sections it
    /// does not need, its version window would be wrong from the day it was written.
    /// </remarks>
    public OptionalSection BeginOptionalSection(SaveSection expected)
    {
        // Running out of declared sections is the only way to get Missing.
        if (_sectionsLeft <= 0)
        {
            return OptionalSection.Missing;
        }

        bool isNext = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_position)) == (ushort)expected;
        // A damaged section is skipped whole, frame and CRC included, and no trace object is
        // opened for it. If the next id belongs to some other section, BeginSection below refuses
        // it as a mismatch, so an absent optional section that is followed by others is not
        // reported as Missing.
        if (_damaged.Contains(expected) && isNext)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(_position + 2));
            _position += SaveFormat.SectionFrameOverhead + length;
            _sectionsLeft--;
            return OptionalSection.Damaged;
        }

        BeginSection(expected);
        return OptionalSection.Present;
    }

    /// <summary>
    /// Takes the active trace writer, leaving reads undescribed (<see
    /// cref="SectionSchemas.SkipCorpse"/> names its one value and reads its bytes again at the end).
    /// </summary>
    public Utf8JsonWriter? SuspendTrace() { var trace = _trace; _trace = null; return trace; }

    /// <summary>
    /// Backs up to the section's first field, which is how the inspector reads a section twice: as
    /// the envelope it does not understand, listing the fields the writing build had, and then by
    /// the schema it does, describing every value it decodes.
    /// </summary>
    public void RewindSection(Utf8JsonWriter? trace) { _position = _sectionStart; _trace = trace; }

    /// <summary>The rest of the section is somebody else's (see <see cref="SaveFormat.SectionCorpse"/>).</summary>
    public void AbandonSection(Utf8JsonWriter? trace)
    {
        // Skips the unread data and the CRC and lands on the next frame. Unlike EndSection, it
        // does not require the reads to have used up the section's bytes.
        _position = _sectionEnd + SaveFormat.SectionCrcLength;
        _trace = trace;
    }

    public void EndSection()
    {
        // Leftover bytes mean the reader's tables are shorter than what was written. Overruns
        // never get this far, because Take stops them.
        if (_position != _sectionEnd)
        {
            throw new SaveLoadException(LoadRefusal.Corrupt, $"A section holds {_sectionEnd - _position} bytes more than its tables.");
        }
        _position += SaveFormat.SectionCrcLength;
        _trace?.WriteEndObject();
    }

    /// <summary>
    /// A file keeps exactly the sections it declares: one it lacks is the cause of a rebuilt world,
    /// and one it has more of is a schema this build does not speak.
    /// </summary>
    public void Finish()
    {
        // Every declared section must be consumed and the cursor must sit exactly at the end of
        // the array. That refuses trailing bytes after the last frame, which VerifySections never
        // looked at.
        if (_sectionsLeft != 0 || _position != _data.Length)
        {
            throw new SaveLoadException(LoadRefusal.Corrupt, "The world file has more sections or bytes than this schema writes.");
        }
    }

    /// <summary>Tracing for a field a reader writes itself, because its shape is not a scalar's.</summary>
    public void BeginObject(string? name = null)
    {
        if (_trace == null)
        {
            return;
        }
        // An unnamed object suits an element of an array opened by BeginList, and a named one is a
        // property of the enclosing object.
        if (name == null)
        {
            _trace.WriteStartObject();
        }
        else
        {
            _trace.WriteStartObject(name);
        }
    }

    public void EndObject() => _trace?.WriteEndObject();

    /// <summary>Reads a collection's count and, when under inspection, opens it as a labelled array.</summary>
    public int BeginList(string name)
    {
        int count = BinaryPrimitives.ReadInt32LittleEndian(Take(4, name));
        // Each entry is taken to need at least one byte. With 20 bytes left after the count, a
        // count of 21 is refused here instead of somewhere deep inside the loop.
        if (count < 0 || count > _sectionEnd - _position)
        {
            throw new SaveLoadException(LoadRefusal.Corrupt, $"The list {name} claims {count} entries.");
        }
        _trace?.WriteStartArray(name);
        return count;
    }

    public void EndList() => _trace?.WriteEndArray();

    public byte Byte(string name)
    {
        byte value = Take(1, name)[0];
        _trace?.WriteNumber(name, value);
        return value;
    }

    public T Enum<T>(string name) where T : struct, System.Enum
    {
        byte raw = Take(1, name)[0];
        // A byte that names no member is refused, for example 7 for an enum that defines only 0 to
        // 3. The trace records the member's name, not the number.
        var value = (T)System.Enum.ToObject(typeof(T), raw);
        if (!System.Enum.IsDefined(value))
        {
            throw new SaveLoadException(LoadRefusal.Corrupt, $"{name} holds {raw}, which is not a {typeof(T).Name}.");
        }
        _trace?.WriteString(name, value.ToString());
        return value;
    }

    public bool Bool(string name)
    {
        byte raw = Take(1, name)[0];
        // Only 0 and 1 are accepted, so a stray byte shows the reader is out of step and is never
        // read as true.
        if (raw > 1)
        {
            throw new SaveLoadException(LoadRefusal.Corrupt, $"{name} holds {raw}, which is not a boolean.");
        }
        _trace?.WriteBoolean(name, raw != 0);
        return raw != 0;
    }

    public int Int32(string name)
    {
        int value = BinaryPrimitives.ReadInt32LittleEndian(Take(4, name));
        _trace?.WriteNumber(name, value);
        return value;
    }
    public uint UInt32(string name)
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(Take(4, name));
        _trace?.WriteNumber(name, value);
        return value;
    }
    public long Int64(string name)
    {
        long value = BinaryPrimitives.ReadInt64LittleEndian(Take(8, name));
        _trace?.WriteNumber(name, value);
        return value;
    }
    public ulong VarUInt64(string name)
    {
        // Base-128, low group first: each byte gives seven bits, and its high bit says another
        // byte follows. Reading 0xAC then 0x02 gives 0x2C plus 2 << 7, which is 300.
        ulong value = 0;
        // At most ten bytes are read, for shifts 0 through 63. If the tenth byte still has its
        // continuation bit set, the loop ends and the value is refused below.
        for (int shift = 0; shift < 64; shift += 7)
        {
            byte b = Take(1, name)[0];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                _trace?.WriteNumber(name, value);
                return value;
            }
        }
        throw new SaveLoadException(LoadRefusal.Corrupt, $"{name} is a variable-length integer longer than 64 bits.");
    }

    public long VarInt64(string name)
    {
        // The unsigned intermediate is hidden from the trace, so the field appears once, as its
        // signed value.
        var trace = _trace;
        _trace = null;
        ulong value = VarUInt64(name);
        _trace = trace;
        // Zigzag decoding, where even values are non-negative and odd ones negative: 2 gives 1, 1
        // gives -1 and 3 gives -2.
        long decoded = (long)(value >> 1) ^ -(long)(value & 1);
        _trace?.WriteNumber(name, decoded);
        return decoded;
    }

    public ulong UInt64(string name)
    {
        ulong value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8, name));
        _trace?.WriteNumber(name, value);
        return value;
    }
    public float Single(string name)
    {
        // The four bytes are the IEEE bit pattern, so NaN and infinity arrive unchanged and are
        // handled in WriteFloat.
        float value = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(Take(4, name)));
        WriteFloat(name, value);
        return value;
    }
    public double Double(string name)
    {
        double value = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(Take(8, name)));
        WriteFloat(name, value);
        return value;
    }

    public string? String(string name)
    {
        int length = BinaryPrimitives.ReadInt32LittleEndian(Take(4, name));
        // A length of -1 means null. Other negative lengths and anything over 65536 bytes are
        // refused before Take is asked for them.
        if (length == -1)
        {
            _trace?.WriteNull(name);
            return null;
        }
        if (length < 0 || length > SaveFormat.MaxStringBytes)
        {
            throw new SaveLoadException(LoadRefusal.Corrupt, $"{name} claims a string of {length} bytes.");
        }
        // The length counts UTF-8 bytes. Encoding.UTF8 replaces invalid sequences with U+FFFD
        // rather than throwing.
        var text = Encoding.UTF8.GetString(Take(length, name));
        _trace?.WriteString(name, text);
        return text;
    }

    /// <summary>
    /// A null string is refused as corrupt, while an empty string passes.
    /// </summary>
    public string RequiredString(string name) =>
        String(name) ?? throw new SaveLoadException(LoadRefusal.Corrupt, $"{name} is missing.");

    /// <summary>
    /// Checks every section's CRC before any of them is believed. Data another machine wrote is
    /// untrusted by ADR-0009's reasoning, and an empty table read from a corrupted section would
    /// otherwise outlive the file's own verdict.
    /// </summary>
    private void VerifySections()
    {
        // A local cursor keeps _position on the first frame for the loaders, and _sectionsLeft is
        // only read here.
        int at = _position;
        for (int i = 0; i < _sectionsLeft; i++)
        {
            // Each frame is a 2-byte id, a 4-byte length at +2, the data at +6 and a 4-byte CRC
            // directly after the data.
            if (at + SaveFormat.SectionFrameOverhead > _data.Length)
            {
                throw new SaveLoadException(LoadRefusal.Corrupt, "The world file is cut short.");
            }
            int length = BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(at + 2));
            // The sum is taken as a long, so a length near int.MaxValue cannot wrap around to a
            // small number and pass.
            if (length < 0 || (long)at + SaveFormat.SectionFrameOverhead + length > _data.Length)
            {
                throw new SaveLoadException(LoadRefusal.Corrupt, "The world file is cut short.");
            }

            // The CRC covers only the data, not the id or length, matching SaveOutput.EndSection.
            if (Crc32.Of(_data.AsSpan(at + 6, length)) != BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(at + 6 + length)))
            {
                var section = (SaveSection)BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(at));
                // A damaged required section refuses the whole file, but a damaged optional one is
                // only recorded.
                if (!SaveFormat.IsOptional(section))
                {
                    throw new SaveLoadException(LoadRefusal.ChecksumMismatch, $"The world file's {section} section is damaged (checksum mismatch).");
                }
                _damaged.Add(section);
            }

            at += SaveFormat.SectionFrameOverhead + length;
        }
    }

    /// <remarks>
    /// The run must lie inside the section, not merely the file: a list that overruns its section would
    /// read the sections after it and accept records no one wrote.
    /// </remarks>
    private ReadOnlySpan<byte> Take(int count, string name)
    {
        // This also keeps the span inside the array, because VerifySections proved that every
        // section end lies within the data.
        if (_position + count > _sectionEnd)
        {
            throw new SaveLoadException(LoadRefusal.Corrupt, $"The section ends inside {name}.");
        }
        var span = _data.AsSpan(_position, count);
        _position += count;
        return span;
    }

    /// <remarks>JSON has no encoding for NaN or infinity; written as a string so a finite-check miss traces instead of throwing.</remarks>
    private void WriteFloat(string name, double value)
    {
        if (_trace == null)
        {
            return;
        }
        // WriteNumber throws on NaN and infinity, so those are written as strings such as "NaN" or
        // "-Infinity".
        if (double.IsFinite(value))
        {
            _trace.WriteNumber(name, value);
        }
        else
        {
            _trace.WriteString(name, value.ToString(CultureInfo.InvariantCulture));
        }
    }
}

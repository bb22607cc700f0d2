/*
 * Wraps one JSON object of a content file and hands out typed, checked values from it. On the
 * first problem it throws DataLoadException with the file and a dotted field path. ReadRoot parses
 * the text, builds the root wrapper and passes it to a caller-supplied reader, and GetObject and
 * GetObjectArray do the same for nested objects with wrappers of their own. Each wrapper records
 * the names its getters asked for. After the reader returns, any property never asked for fails
 * the read, so each object must be read in full within one reader call.
 */
using System.Globalization;
using System.Text.Json;

namespace ObroLor.Core.Data;

/// <summary>
/// Reads one content file's object, and rejects anything the schema does not say: a
/// missing field, a value of the wrong kind, an out-of-range number, an unknown name, an
/// unrecognised field. Every read records the field it read, and a field that was never
/// read fails the file, so naming one wrong is an error rather than a value silently lost.
/// </summary>
public sealed class DataObject
{
    // Trailing commas are refused; comments are skipped.
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Skip,
    };

    private readonly JsonElement _element;
    /// <summary>
    /// Names asked for by getters, whether or not they were present.
    /// </summary>
    private readonly HashSet<string> _readFields = new(StringComparer.Ordinal);

    /// <summary>
    /// Private: wrappers come only from ReadRoot and the nested getters, and each of those runs the
    /// unknown-field check after its reader.
    /// </summary>
    private DataObject(string file, string path, JsonElement element)
    {
        File = file;
        Path = path;
        _element = element;
    }

    /// <summary>The content file being read, by its data-files name.</summary>
    public string File { get; }

    /// <summary>The dotted path of this object within the file; empty for the root.</summary>
    public string Path { get; }

    /// <summary>Reads a content file's whole root object, then requires that all of it was understood.</summary>
    public static T ReadRoot<T>(string file, string text, Func<DataObject, T> read)
    {
        ArgumentNullException.ThrowIfNull(read);

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text, DocumentOptions);
        }
        catch (JsonException problem)
        {
            // LineNumber counts from zero, so one is added to give a human-facing line; without
            // position data only the message is given.
            string where = problem.LineNumber is { } line
                ? $"invalid JSON at line {line + 1}: {problem.Message}"
                : $"invalid JSON: {problem.Message}";
            throw new DataLoadException(file, string.Empty, where, problem);
        }

        // The wrappers and their elements point into the document's memory, so read must turn what
        // it needs into values before this block disposes the document; a JsonElement kept past
        // that point cannot be read.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new DataLoadException(file, string.Empty, "the root must be a JSON object", null);
            }

            var root = new DataObject(file, string.Empty, document.RootElement);
            T result = read(root);
            // Runs after read so that every field read so far counts; an unread field is reported
            // even when read returned a result.
            root.EnsureNoUnknownFields();
            return result;
        }
    }

    /// <summary>Reports this file's problem: the file, the field, and what is wrong with it.</summary>
    public DataLoadException Error(string field, string problem) =>
        new(File, FieldPath(field), problem, null);

    /// <summary>Whether the object has the field. Does not mark the field as read.</summary>
    public bool Has(string name) => _element.TryGetProperty(name, out _);

    /// <summary>The object's field names, in file order. Does not mark the fields as read.</summary>
    public IReadOnlyList<string> Keys
    {
        get
        {
            // Nothing is marked here, so an object read as a map by listing its keys still needs a
            // getter call for each name, or the unknown-field check rejects them.
            var names = new List<string>();
            foreach (JsonProperty property in _element.EnumerateObject())
            {
                names.Add(property.Name);
            }
            return names;
        }
    }

    /// <summary>
    /// The field's JSON kind, or Undefined if it is absent. Does not mark the field as read,
    /// so a polymorphic field (either an object or a number) is then read with the getter
    /// that matches its kind.
    /// </summary>
    public JsonValueKind KindOf(string name) =>
        _element.TryGetProperty(name, out _)
            ? _element.GetProperty(name).ValueKind
            : JsonValueKind.Undefined;

    /// <summary>A required floating-point field, finite and within the range.</summary>
    public double GetDouble(
        string name, double min = double.MinValue, double max = double.MaxValue)
    {
        JsonElement value = Require(name, JsonValueKind.Number, "a number");
        // A literal too big for a double, such as 1e400, fails one check or the other, so it
        // always ends in this error and never as an infinity.
        if (!value.TryGetDouble(out double number) || !double.IsFinite(number))
        {
            throw Error(name, "must be a finite number");
        }
        // The defaults are double.MinValue and double.MaxValue, so with no bounds given any finite
        // number passes.
        CheckRange(name, number, min, max);
        return number;
    }

    /// <summary>A required whole-number field, within the range.</summary>
    public int GetInt(string name, int min = int.MinValue, int max = int.MaxValue)
    {
        JsonElement value = Require(name, JsonValueKind.Number, "an integer");
        // Fails for fractions such as 2.5 and for values beyond 32 bits such as 3000000000, both
        // reported with this message.
        if (!value.TryGetInt32(out int number))
        {
            throw Error(name, "must be a whole number that fits in 32 bits");
        }
        CheckRange(name, number, min, max);
        return number;
    }

    /// <summary>A required true/false field.</summary>
    public bool GetBool(string name)
    {
        // Uses RequireAny rather than Require, because true and false are two separate JSON kinds.
        JsonElement value = RequireAny(name);
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw Error(name, "must be true or false, found " + value.ValueKind.ToString().ToLowerInvariant());
        }
        return value.GetBoolean();
    }

    /// <summary>
    /// A required unsigned 64-bit field, either as a JSON number or as a "0x" hex string
    /// (e.g. a world seed, which a plain JSON number may not carry exactly).
    /// </summary>
    public ulong GetUInt64(string name)
    {
        JsonElement value = RequireAny(name);
        // A negative or fractional number fails TryGetUInt64 and, not being a string, falls
        // through to the error.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetUInt64(out ulong number))
        {
            return number;
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            string text = value.GetString() ?? string.Empty;
            // The prefix matches in either case, and only the digits after it go to the parser:
            // "0xFF" gives 255, while "FF" or a bare "0x" fail.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                ulong.TryParse(
                    text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong fromHex))
            {
                return fromHex;
            }
        }
        throw Error(name, "must be an unsigned 64-bit integer or a \"0x\" hex string");
    }

    /// <summary>A required, non-empty string field.</summary>
    public string GetString(string name)
    {
        string value = Require(name, JsonValueKind.String, "a string").GetString() ?? string.Empty;
        if (value.Length == 0)
        {
            throw Error(name, "must not be empty");
        }
        return value;
    }

    /// <summary>
    /// A required enum-named string. The file names each member as an underscored form of
    /// its constant ("three_quarters" for ThreeQuarters); the comparison strips underscores
    /// and ignores case, so the file's spelling maps to the enum without a per-member table.
    /// </summary>
    public TEnum GetEnum<TEnum>(string name) where TEnum : struct, Enum
    {
        string value = GetString(name);
        // "three_quarters" becomes "threequarters", which equals "ThreeQuarters" ignoring case;
        // since every underscore is removed, "Three_Quarters" and "threequarters" match too. The
        // first matching member in GetValues order wins.
        string normalised = value.Replace("_", string.Empty, StringComparison.Ordinal);
        foreach (TEnum candidate in Enum.GetValues<TEnum>())
        {
            if (string.Equals(candidate.ToString(), normalised, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }
        // The message quotes the value as written and lists the members in snake case.
        throw Error(name, "\"" + value + "\" is not one of: " + string.Join(", ", EnumNames<TEnum>()));
    }

    /// <summary>A required object field, read with the given function.</summary>
    public T GetObject<T>(string name, Func<DataObject, T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        JsonElement value = Require(name, JsonValueKind.Object, "an object");
        // The nested wrapper has its own read set, so its unread fields are checked on their own,
        // and its errors carry paths such as "spawn.radius".
        var nested = new DataObject(File, FieldPath(name), value);
        T result = read(nested);
        nested.EnsureNoUnknownFields();
        return result;
    }

    /// <summary>A required array of strings.</summary>
    public IReadOnlyList<string> GetStringArray(string name, int minCount = 0)
    {
        JsonElement array = Require(name, JsonValueKind.Array, "an array");
        int count = array.GetArrayLength();
        // The count is checked before any entry is read, so a short array fails on the array
        // itself and not on an entry.
        if (count < minCount)
        {
            throw Error(name, $"must contain at least {minCount} entries, found {count}");
        }
        var result = new List<string>(count);
        int index = 0;
        foreach (JsonElement element in array.EnumerateArray())
        {
            string where = FieldPath(name) + "[" + index + "]";
            // Non-string entries become null, so numbers, nulls and empty strings all fail with
            // one message, pathed like "tags[2]".
            string? text = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
            if (string.IsNullOrEmpty(text))
            {
                throw new DataLoadException(File, where, "must be a non-empty string", null);
            }
            result.Add(text);
            index++;
        }
        return result;
    }

    /// <summary>A required array of objects, each read with the given function.</summary>
    public IReadOnlyList<T> GetObjectArray<T>(string name, Func<DataObject, T> read, int minCount = 0)
    {
        ArgumentNullException.ThrowIfNull(read);
        JsonElement array = Require(name, JsonValueKind.Array, "an array");
        int count = array.GetArrayLength();
        if (count < minCount)
        {
            throw Error(name, $"must contain at least {minCount} entries, found {count}");
        }
        var result = new List<T>(count);
        int index = 0;
        foreach (JsonElement element in array.EnumerateArray())
        {
            string where = FieldPath(name) + "[" + index + "]";
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new DataLoadException(File, where, "must be an object", null);
            }
            // Each entry gets its own wrapper with the indexed path, so an entry's bad field is
            // reported as "wolves[0].speed"; entries are read and checked one at a time, in order.
            var nested = new DataObject(File, where, element);
            result.Add(read(nested));
            nested.EnsureNoUnknownFields();
            index++;
        }
        return result;
    }

    private void EnsureNoUnknownFields()
    {
        // Walks in file order, so the unread property reported is the earliest one in the file.
        foreach (JsonProperty property in _element.EnumerateObject())
        {
            if (!_readFields.Contains(property.Name))
            {
                throw Error(property.Name, "unknown field (check the spelling against the schema)");
            }
        }
    }

    private JsonElement Require(string name, JsonValueKind kind, string description)
    {
        JsonElement value = RequireAny(name);
        if (value.ValueKind != kind)
        {
            throw Error(name, "must be " + description + ", found " + value.ValueKind.ToString().ToLowerInvariant());
        }
        return value;
    }

    private JsonElement RequireAny(string name)
    {
        // Marking happens here, on the one path every getter shares, so no getter can read a field
        // without recording it.
        _readFields.Add(name);
        if (!_element.TryGetProperty(name, out JsonElement value))
        {
            throw Error(name, "is required but missing");
        }
        return value;
    }

    private void CheckRange<T>(string name, T value, T min, T max) where T : IComparable<T>
    {
        if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0)
        {
            // Bounds and value are formatted with the invariant culture, so the message reads the
            // same on every machine.
            string low = string.Format(CultureInfo.InvariantCulture, "{0}", min);
            string high = string.Format(CultureInfo.InvariantCulture, "{0}", max);
            string found = string.Format(CultureInfo.InvariantCulture, "{0}", value);
            throw Error(name, $"must be between {low} and {high}, found {found}");
        }
    }

    /// <summary>
    /// Root fields are plain names, and nested ones are dotted under the object's path: "spawn" and
    /// "radius" give "spawn.radius".
    /// </summary>
    private string FieldPath(string name) => Path.Length == 0 ? name : Path + "." + name;

    // The members' names in snake case ("ThreeQuarters" -> "three_quarters"), as the error
    // message lists the allowed values.
    private static IEnumerable<string> EnumNames<TEnum>() where TEnum : struct, Enum
    {
        foreach (TEnum value in Enum.GetValues<TEnum>())
        {
            yield return ToSnakeCase(value.ToString());
        }
    }

    private static string ToSnakeCase(string pascal)
    {
        var builder = new System.Text.StringBuilder(pascal.Length + 4);
        // An underscore goes before every capital except the first character: "ThreeQuarters"
        // gives "three_quarters".
        for (int index = 0; index < pascal.Length; index++)
        {
            char c = pascal[index];
            if (char.IsUpper(c) && index > 0)
            {
                builder.Append('_');
            }
            builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }
}

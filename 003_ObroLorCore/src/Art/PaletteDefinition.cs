/*
 * Reads the palette JSON and checks it before any of it is used. Load gets the text from an
 * IDataSource and hands it to Parse, which gives the private Read to DataObject.ReadRoot. Read
 * checks that ramp names are unique across base and biome ramps, that no colour appears twice
 * anywhere, that the base ramps hold 48 to 64 colours in all, and that every swatch names an
 * existing ramp and a shade it has. Once loaded, Ramp, Swatch, IsBaseRamp and IsBiomeRamp look
 * things up by ordinal name, and Colours and ColourCount cover the base ramps only.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Data;

namespace ObroLor.Core.Art;

/// <summary>
/// The project palette, loaded from <c>data/art/palette.json</c>.
/// </summary>
public sealed record PaletteDefinition(
    IReadOnlyList<PaletteRamp> Ramps,
    IReadOnlyDictionary<string, PaletteSwatch> Swatches,
    IReadOnlyList<PaletteRamp> BiomeRamps)
{
    /// <summary>The path of the palette file, relative to the data root.</summary>
    public const string FilePath = "art/palette.json";

    /// <summary>The fewest colours a palette may hold.</summary>
    public const int MinColours = 48;

    /// <summary>The most colours a palette may hold.</summary>
    public const int MaxColours = 64;

    /// <summary>The fewest shades a ramp may hold.</summary>
    public const int MinShades = 4;

    /// <summary>The most shades a ramp may hold.</summary>
    public const int MaxShades = 6;

    /// <summary>
    /// The most saturated a world shade may be. Saturation belongs to UI, signals and the accent; a saturated
    /// world is the toy look the art direction rejects.
    /// </summary>
    public const double WorldSaturationCap = 0.55;

    /// <summary>The base ramps, each running from its darkest shade to its lightest.</summary>
    public IReadOnlyList<PaletteRamp> Ramps { get; init; } = Ramps;

    /// <summary>
    /// Named shades from the loaded definition, by name.
    /// </summary>
    public IReadOnlyDictionary<string, PaletteSwatch> Swatches { get; init; } = Swatches;

    /// <summary>
    /// The per-biome ramps, each running from its darkest shade to its lightest.
    /// </summary>
    public IReadOnlyList<PaletteRamp> BiomeRamps { get; init; } = BiomeRamps;

    /// <summary>Every colour of the palette, ramp by ramp, as (Ramp, Shade, Colour).</summary>
    public IEnumerable<(PaletteRamp Ramp, int Shade, Rgb Colour)> Colours
    {
        get
        {
            // Biome ramps are left out, so this yields the same colours that ColourCount counts.
            // The sequence is lazy, so each enumeration walks Ramps again.
            foreach (PaletteRamp ramp in Ramps)
            {
                for (int shade = 0; shade < ramp.Shades.Count; shade++)
                {
                    yield return (ramp, shade, ramp.Shades[shade]);
                }
            }
        }
    }

    /// <summary>The number of colours in the palette.</summary>
    public int ColourCount
    {
        get
        {
            int n = 0;
            // Counts base ramps only, matching the total that Read checked. For example, ten ramps
            // of five shades give 50.
            foreach (PaletteRamp ramp in Ramps)
            {
                n += ramp.Shades.Count;
            }
            return n;
        }
    }

    /// <summary>Loads and validates the palette from <c>data/art/palette.json</c>.</summary>
    /// <param name="source">Where data comes from.</param>
    /// <exception cref="DataLoadException">The file is missing or malformed.</exception>
    public static PaletteDefinition Load(IDataSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        string file = source.Describe(FilePath);
        // A null result from TryReadText counts as a missing file. The error gets an empty field
        // path because no single JSON field is at fault.
        string text = source.TryReadText(FilePath)
            ?? throw new DataLoadException(file, string.Empty, "file not found");

        return Parse(file, text);
    }

    /// <summary>Parses and validates palette JSON.</summary>
    /// <param name="file">Names the source in errors.</param>
    /// <param name="text">The JSON text.</param>
    public static PaletteDefinition Parse(string file, string text)
        => DataObject.ReadRoot(file, text, static data => Read(data));

    /// <summary>Finds a ramp by name, base ramps first.</summary>
    public PaletteRamp Ramp(string name)
    {
        // Base ramps are searched first. Read rejects a name shared between the two lists, so this
        // order only matters for instances built directly through the constructor or a
        // with-expression.
        foreach (PaletteRamp ramp in Ramps)
        {
            if (string.Equals(ramp.Name, name, StringComparison.Ordinal))
            {
                return ramp;
            }
        }

        foreach (PaletteRamp ramp in BiomeRamps)
        {
            if (string.Equals(ramp.Name, name, StringComparison.Ordinal))
            {
                return ramp;
            }
        }

        // An unknown name throws rather than returning null. Swatch relies on this to report a
        // swatch whose ramp is missing.
        throw new KeyNotFoundException($"The palette has no ramp \"{name}\".");
    }

    /// <summary>True when <paramref name="name"/> is a base ramp rather than a biome ramp.</summary>
    public bool IsBaseRamp(string name)
    {
        foreach (PaletteRamp ramp in Ramps)
        {
            if (string.Equals(ramp.Name, name, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True when <paramref name="name"/> is one of the per-biome ramps.</summary>
    public bool IsBiomeRamp(string name)
    {
        foreach (PaletteRamp ramp in BiomeRamps)
        {
            if (string.Equals(ramp.Name, name, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Resolves a named swatch to its colour.</summary>
    /// <param name="name">The swatch's name.</param>
    /// <exception cref="KeyNotFoundException">The palette has no such swatch, or it names no ramp.</exception>
    public Rgb Swatch(string name)
        => Swatches.TryGetValue(name, out PaletteSwatch swatch)
            ? Ramp(swatch.Ramp).Shades[swatch.Shade]
            : throw new KeyNotFoundException($"The palette has no swatch \"{name}\" (data/{FilePath}).");

    private static PaletteDefinition Read(DataObject data)
    {
        // PaletteRamp.Read has already checked each ramp's shade count, dark-to-light order and
        // world saturation by the time it lands in this list.
        IReadOnlyList<PaletteRamp> ramps = data.GetObjectArray("ramps", PaletteRamp.Read, 1);

        // A single set is shared by the base and biome loops, so a biome ramp cannot reuse a base
        // ramp's name either.
        HashSet<string> names = new(StringComparer.Ordinal);
        // Maps each colour to a label such as "stone[2]". This lets a duplicate's error message
        // say where the colour was first used.
        Dictionary<Rgb, string> placed = new();
        int colourCount = 0;
        for (int i = 0; i < ramps.Count; i++)
        {
            PaletteRamp ramp = ramps[i];
            if (!names.Add(ramp.Name))
            {
                throw data.Error($"ramps[{i}].name", $"\"{ramp.Name}\" is used by another ramp");
            }

            for (int s = 0; s < ramp.Shades.Count; s++)
            {
                if (placed.TryGetValue(ramp.Shades[s], out string? earlier))
                {
                    throw data.Error(
                        $"ramps[{i}].shades[{s}]",
                        $"{Format(ramp.Shades[s])} is already {earlier}; every colour must be unique");
                }

                // The colour is recorded only after the check, so a shade is never compared
                // against itself.
                placed[ramp.Shades[s]] = $"{ramp.Name}[{s}]";
            }

            // Only base ramps add to the total. Biome shades are read after this check and never
            // count toward the 48 to 64 limit.
            colourCount += ramp.Shades.Count;
        }

        // For example, twelve ramps of four shades give 48 and pass, while eleven ramps of four
        // give 44 and are rejected.
        if (colourCount < MinColours || colourCount > MaxColours)
        {
            throw data.Error("ramps", $"must hold {MinColours} to {MaxColours} colours in all, found {colourCount}");
        }

        // The biome_ramps key is optional; when it is absent the list is empty and the loop below
        // does nothing.
        IReadOnlyList<PaletteRamp> biomeRamps = data.Has("biome_ramps")
            ? data.GetObjectArray("biome_ramps", PaletteRamp.Read, 0)
            : Array.Empty<PaletteRamp>();

        for (int i = 0; i < biomeRamps.Count; i++)
        {
            PaletteRamp ramp = biomeRamps[i];
            if (!names.Add(ramp.Name))
            {
                throw data.Error($"biome_ramps[{i}].name", $"\"{ramp.Name}\" is used by another ramp");
            }

            for (int s = 0; s < ramp.Shades.Count; s++)
            {
                // The same placed map is used here, so a biome shade may not repeat any base
                // colour or any earlier biome colour.
                if (placed.TryGetValue(ramp.Shades[s], out string? earlier))
                {
                    throw data.Error(
                        $"biome_ramps[{i}].shades[{s}]",
                        $"{Format(ramp.Shades[s])} is already {earlier}; every colour must be unique");
                }

                placed[ramp.Shades[s]] = $"{ramp.Name}[{s}]";
            }
        }

        IReadOnlyList<PaletteSwatch> swatches = data.GetObjectArray("swatches", PaletteSwatch.Read, 1);
        Dictionary<string, PaletteSwatch> byName = new(StringComparer.Ordinal);
        for (int i = 0; i < swatches.Count; i++)
        {
            PaletteSwatch swatch = swatches[i];
            PaletteRamp? owner = null;
            // The loop does not stop at a match. Ramp names are already unique by this point, so
            // at most one ramp can match.
            foreach (PaletteRamp r in Enumerate(ramps, biomeRamps))
            {
                if (string.Equals(r.Name, swatch.Ramp, StringComparison.Ordinal))
                {
                    owner = r;
                }
            }

            if (owner is null)
            {
                throw data.Error($"swatches[{i}].ramp", $"\"{swatch.Ramp}\" is not a ramp in this palette");
            }

            // This checks the shade against the ramp's actual size. For example, a swatch naming
            // shade 5 of a four-shade ramp fails here with the message "shades 0 to 3".
            if (swatch.Shade >= owner.Shades.Count)
            {
                throw data.Error(
                    $"swatches[{i}].shade",
                    $"ramp \"{owner.Name}\" has shades 0 to {owner.Shades.Count - 1}, found {swatch.Shade}");
            }

            // TryAdd keeps the first swatch with a given name, and the error then rejects the
            // whole palette.
            if (!byName.TryAdd(swatch.Name, swatch))
            {
                throw data.Error($"swatches[{i}].name", $"\"{swatch.Name}\" is used by another swatch");
            }
        }

        return new PaletteDefinition(ramps, byName, biomeRamps);
    }

    /// <summary>
    /// Walks the base ramps and then the biome ramps, so the swatch check sees both lists without
    /// copying them into one.
    /// </summary>
    private static IEnumerable<PaletteRamp> Enumerate(IReadOnlyList<PaletteRamp> first, IReadOnlyList<PaletteRamp> second)
    {
        foreach (PaletteRamp ramp in first)
        {
            yield return ramp;
        }

        foreach (PaletteRamp ramp in second)
        {
            yield return ramp;
        }
    }

    /// <summary>
    /// Writes each channel as two lowercase hex digits. For example, R=255, G=0, B=16 becomes
    /// "#ff0010".
    /// </summary>
    internal static string Format(Rgb colour) => $"#{colour.R:x2}{colour.G:x2}{colour.B:x2}";
}

/*
 * Loads every content definition set from the data folder beside the test binaries and checks two
 * things. Two separate loads through digesting sources must give the same sixteen-hex-digit
 * digest. A single corrupted field must stop the load with an exception that names its file and
 * field.
 */
using ObroLor.Core.Art;
using ObroLor.Core.Audio;
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Naming;
using ObroLor.Core.Simulation.Definitions;

namespace ObroLor.Core.Tests;

/// <summary>The project's content data, loaded and validated the way a host loads it.</summary>
public sealed class DataTests
{
    private static readonly string DataRoot = Path.Combine(AppContext.BaseDirectory, "data");

    /// <summary>Every definition set, read through one digesting source as a host would.</summary>
    private static void LoadAll(IDataSource source)
    {
        // The order matters: simulation definitions are built from the generation ones, and audio
        // reads the simulation items, so each set is loaded before the sets that take it.
        GenerationDefinitions generation = GenerationDefinitions.Load(source);
        SimulationDefinitions simulation = SimulationDefinitions.Load(source, generation);
        AudioDefinitions.Load(source, simulation.Items);
        PaletteDefinition.Load(source);
        StyleDefinition.Load(source);
        LightingDefinition.Load(source);
        PlaceNames.Load(source);
    }

    [Fact]
    public void EveryDefinitionSetLoadsWithADigest()
    {
        // Each load gets its own digesting source, so equal digests show that the same data read
        // twice digests the same.
        var first = new DigestingDataSource(new DirectoryDataSource(DataRoot));
        LoadAll(first);
        var second = new DigestingDataSource(new DirectoryDataSource(DataRoot));
        LoadAll(second);

        Assert.Matches("^[0-9a-f]{16}$", first.Digest);
        Assert.Equal(first.Digest, second.Digest);
    }

    [Fact]
    public void ABrokenFieldIsNamedWithItsFile()
    {
        // The health entry of characters/wolf.json is rewritten from 60 to 60.5e9 as it is read;
        // if the file lacks exactly that text with that spacing, nothing changes and the Throws
        // assertion fails.
        var source = new DigestingDataSource(new EditedSource(new DirectoryDataSource(DataRoot), "characters/wolf.json",
            text => text.Replace("\"health\": 60", "\"health\": 60.5e9")));
        DataLoadException problem = Assert.Throws<DataLoadException>(() => LoadAll(source));

        // The reported file carries the data/ root prefix, although the edit named the path
        // relative to that root.
        Assert.Equal("data/characters/wolf.json", problem.File);
        Assert.Equal("health", problem.Field);
    }
}

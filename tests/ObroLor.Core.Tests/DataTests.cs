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
        string copy = Path.Combine(Path.GetTempPath(), "obrolor-data-" + Guid.NewGuid().ToString("N"), "data");
        try
        {
            foreach (string file in Directory.GetFiles(DataRoot, "*.json", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(DataRoot, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
            string wolf = Path.Combine(copy, "characters", "wolf.json");
            File.WriteAllText(wolf, File.ReadAllText(wolf).Replace("\"health\": 60", "\"health\": 60.5e9"));

            var source = new DigestingDataSource(new DirectoryDataSource(copy));
            DataLoadException problem = Assert.Throws<DataLoadException>(() => LoadAll(source));

            Assert.Equal("data/characters/wolf.json", problem.File);
            Assert.Equal("health", problem.Field);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(copy)!, recursive: true);
        }
    }
}

/*
 * Reads one tree species' weight and mix affinity within a forest stand.
 */
namespace ObroLor.Core.Generation.Definitions;

using ObroLor.Core.Data;

/// <summary>One species' share of a stand's tree slots.</summary>
public sealed record ForestSpeciesShare(string SpeciesId, double Weight, double MixAffinity)
{
    /// <summary>
    /// Weight is read within the range 0 to 1000, and mix affinity within -1 to 1.
    /// </summary>
    public static ForestSpeciesShare Read(DataObject data) => new(
        data.GetString("species"),
        data.GetDouble("weight", 0, 1000),
        data.GetDouble("mix_affinity", -1, 1));
}

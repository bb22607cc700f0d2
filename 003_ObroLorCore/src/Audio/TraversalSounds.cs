/*
 * Chooses the sounds for vaulting, climbing, landing and tripping, with a wood or stone variant
 * picked by the structure's material. The ids are read once from a data object, All exposes them
 * for bank checks, and StartOf maps a move kind and material to the sound that begins it. Every
 * material outside Timber, Thatch, Planks and Cloth counts as stone, so a vault against any other
 * material yields VaultStone. Trip ignores material, and StartOf never returns Land.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Audio;

/// <summary>The vault and climb sounds, one per manoeuvre and material, and the landing and trip sounds.</summary>
public sealed record TraversalSounds(
    string VaultWood,
    string VaultStone,
    string ClimbWood,
    string ClimbStone,
    string Land,
    string Trip
)
{
    /// <summary>Every sound named.</summary>
    public IEnumerable<string> All => [VaultWood, VaultStone, ClimbWood, ClimbStone, Land, Trip];

    /// <summary>Whether <paramref name="material"/> counts as wood: timber, thatch, planks or cloth.</summary>
    public static bool IsWooden(StructureMaterial material) =>
        material is StructureMaterial.Timber or StructureMaterial.Thatch or
            StructureMaterial.Planks or StructureMaterial.Cloth;

    /// <summary>The sound that starts a manoeuvre of <paramref name="kind"/> against <paramref name="material"/>,
    /// or <c>null</c> where it has none.</summary>
    public string? StartOf(TraversalKind kind, StructureMaterial material) =>
        kind switch
        {
            TraversalKind.Vault => IsWooden(material) ? VaultWood : VaultStone,
            TraversalKind.Climb => IsWooden(material) ? ClimbWood : ClimbStone,
            TraversalKind.Trip => Trip,
            _ => null
        };

    /// <summary>
    /// The six keys line up with the constructor's positional parameters, one string per sound.
    /// </summary>
    public static TraversalSounds Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        return new TraversalSounds(
            data.GetString("vault_wood"),
            data.GetString("vault_stone"),
            data.GetString("climb_wood"),
            data.GetString("climb_stone"),
            data.GetString("land"),
            data.GetString("trip")
        );
    }
}

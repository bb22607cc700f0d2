using ObroLor.Core.Characters;
using ObroLor.Core.Items;
using ObroLor.Core.Items.Definitions;
using ObroLor.Core.Knowledge;

namespace ObroLor.Core.Crafting;

/// <summary>
/// Everything crafting reaches outside itself for.
/// </summary>
/// <param name="Seed">The world seed, which is most of what the quality roll's dice settle on.</param>
/// <param name="Maker">Whose practice that knowledge entry is — the one being practised.</param>
/// <param name="Items">The item catalogue; whether the output is an individual item decides how it is made.</param>
/// <param name="CarryLimit">The limit the inventory is held to when the output is added.</param>
/// <param name="Practice">When practice stops counting up.</param>
/// <param name="AllocateInstance">Hands out a fresh instance identifier for each individual item made.</param>
public sealed record CraftContext(
    ulong Seed,
    CharacterId Maker,
    ItemDefinitions Items,
    double CarryLimit,
    PracticeThresholds Practice,
    Func<ItemInstanceId> AllocateInstance);

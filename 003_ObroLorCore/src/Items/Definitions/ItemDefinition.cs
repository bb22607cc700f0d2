/*
 * Describes one item kind as an immutable record and builds it from a data object. Read takes each
 * field with its bounds, hands the tool, weapon, guard and durability blocks and the appearance to
 * their own readers on their own sub-objects, then rejects combinations that cannot hold before it
 * constructs the record. Quality enters only through ChopPowerFor and CreateIndividual. For
 * example, with chop power 10 and a curve of at_zero 0.5 and per_half_star 0.05, a copy at 10
 * half-stars yields 10 × (0.5 + 0.5) = 10, and an unrated copy yields 10 unchanged.
 */
using ObroLor.Core.Actions;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat.Definitions;
using ObroLor.Core.Data;

namespace ObroLor.Core.Items.Definitions;

/// <summary>
/// One item — the template the dictionary stores. It names what the item <b>is</b>: its
/// ceiling, its appearance, the things it claims to be, and the verb it offers first. A
/// backpack, a sword and a seed pouch are each an <see cref="ItemDefinition"/>; an
/// <see cref="ItemStack"/> holds copies of one.
/// </summary>
/// <remarks>
/// <para>
/// Values are in <i>full-quality</i> terms: the job being done at five stars, the weight of
/// an undamaged piece. A copy of lesser quality may do less (see
/// <see cref="ChopPowerFor"/>), reached by scaling the definition's own numbers, so nothing
/// here is recomputed, cached, or special-cased per quality.
/// </para>
/// <para>
/// The <see cref="Tags"/> and the optional blocks are the <i>abilities</i> the item holds.
/// That holding is the whole mechanism: every component asks about it and otherwise ignores
/// the item. What a component does with the answer is the rule that <b>consumes</b> the
/// marker, owned by the side that consumes it.
/// </para>
/// <para>
/// Nothing here knows equipment slots, weapon classes, or the physics a weapon exerts, only
/// what the definitions file gave for them. Data describes the item; the rules that consume
/// <see cref="Tags"/> and <see cref="Tool"/> interpret them, and that interpretation stays
/// on the accessing side of the seam.
/// </para>
/// </remarks>
/// <param name="StackSize">
/// >1 to stack (<see cref="ItemCondition.None"/>, no quality); 1 for an individual instance
/// (→ a quality and worn <see cref="ItemCondition"/>).
/// </param>
/// <param name="Weight">
/// The weight of <b>one</b> copy — a whole item, a single seed.
/// </param>
/// <param name="Tool">The tool ability, or <c>null</c> if this is no tool.</param>
/// <param name="Weapon">
/// The weapon ability — the claim this item may be drawn, and what its attack registers as.
/// <c>null</c> by default: an item is no weapon until the data says so.
/// </param>
/// <param name="OffHand">
/// Whether the item may be carried in the off hand. An off-hand item is necessarily
/// individual (equipped, never stacked). A <see cref="Weapon"/> may set this, and a shield
/// sets it alone.
/// </param>
/// <param name="OffHandGuard">
/// The guard this item raises while it is held off-handed —
/// <see cref="GuardDefinition"/> — or <c>null</c> if it holds none. A shield sets it; a
/// weapon carries its own guard in its <see cref="Weapon"/> block.
/// </param>
/// <param name="Durability">
/// The item's wear ceiling and its tier curve — <c>null</c> if worn-out is not modelled for
/// it. Only an individual carries an <see cref="ItemCondition"/>, so only an individual may
/// name one; that is checked where the definitions are read.
/// </param>
public sealed record ItemDefinition(
    ItemDefinitionId Id,
    string DisplayName,
    int StackSize,
    double Weight,
    double Value,
    IReadOnlyList<string> Tags,
    ToolDefinition? Tool,
    ActionDefinitionId PrimaryAction,
    ItemShape Shape,
    Rgb Colour,
    WeaponDefinition? Weapon = null,
    bool OffHand = false,
    GuardDefinition? OffHandGuard = null,
    DurabilityDefinition? Durability = null)
{
    /// <summary>An individual instance carries its own quality and condition; a stack carries none.</summary>
    public bool IsIndividual => StackSize == 1;

    /// <summary>
    /// This item's chop power at full flawless quality — the data's reading of
    /// <see cref="ToolDefinition.ChopPower"/> — or <c>0</c> for an item with no tool block.
    /// </summary>
    public double ChopPower => Tool?.ChopPower ?? 0;

    /// <summary>
    /// The chop power at <paramref name="quality"/> — <see cref="ChopPower"/> scaled by the
    /// tool's <see cref="ToolDefinition.ChopQuality"/> curve at that quality, or
    /// <see cref="ChopPower"/> unscaled when the tool names no curve.
    /// </summary>
    public double ChopPowerFor(ItemQuality quality) =>
        ChopPower * (Tool?.ChopQuality?.MultiplierFor(quality) ?? 1.0);

    // -------------------------------------------------------------------------
    // Stacking / instancing
    // -------------------------------------------------------------------------

    /// <summary>
    /// Makes an individual instance of this item at <paramref name="quality"/>, worn (when
    /// this kind names a <see cref="Durability"/>) at that tier's ceiling and carrying
    /// <paramref name="instance"/>'s identity. An item that names no wear ceiling carries
    /// no condition.
    /// </summary>
    public ItemStack CreateIndividual(ItemInstanceId instance, ItemQuality quality) =>
        ItemStack.Individual(
            Id,
            instance,
            quality,
            Durability is null ? ItemCondition.None : ItemCondition.Full(Durability.MaxFor(quality)));

    // -------------------------------------------------------------------------

    /// <summary>
    /// Reads one item, from its object in <see cref="ItemDefinitions.FilePath"/>, checking
    /// every field.
    /// </summary>
    public static ItemDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Id and display name are read with no Has check, unlike the optional blocks below, so
        // they are treated as required fields.
        var id = new ItemDefinitionId(data.GetString("id"));
        var displayName = data.GetString("display_name");
        // A stack size of 1 marks an individual item (IsIndividual) and anything above it marks a
        // stack; the cross-checks below compare against exactly 1.
        var stackSize = data.GetInt("stack_size", min: 1, max: 1000);
        // Weight must be read before the weapon block, because WeaponDefinition.Read is handed
        // this item's weight.
        var weight = data.GetDouble("weight", 0, 1000);
        // A missing value defaults to 0.0, which lies inside the accepted range, so an absent
        // value and an explicit zero give the same record.
        var value = data.Has("value") ? data.GetDouble("value", 0, 1_000_000) : 0.0;

        // Tags are kept as the data lists them; nothing in this method checks them against a known
        // set.
        var tags = data.GetStringArray("tags");

        // Without a tool block, ChopPower is 0, so ChopPowerFor returns 0 at every quality.
        var tool = data.Has("tool")
            ? data.GetObject("tool", ToolDefinition.Read)
            : null;

        // Absent → no primary action; present → the data names it.
        var primaryAction = data.Has("primary_action")
            ? new ActionDefinitionId(data.GetString("primary_action"))
            : ActionDefinitionId.None;

        // Appearance has no Has check and comes back from ReadAppearance as a tuple, deconstructed
        // straight into shape and colour.
        var (shape, colour) = data.GetObject("appearance", ReadAppearance);

        // Absent → an item that is no weapon (the common case); named → the weapon the
        // item may be drawn as, its attack propagating how the data says.
        var weapon = data.Has("weapon")
            ? data.GetObject("weapon", weaponData => WeaponDefinition.Read(weaponData, weight))
            : null;

        // `off_hand` names the ability to be carried in the off hand and says nothing about
        // the guard; a weapon carries that in its own block. Off-hand is inherently
        // individual: one copy, equipped, not stacked.
        var offHand = data.Has("off_hand") && data.GetBool("off_hand");

        // Absent → no off-hand guard (a weapon's weapon block, or nothing); named → the
        // guard the item raises while held off-handed. Only an off-hand item guards on its
        // own — a weapon's guard reaches it through its weapon block.
        var offHandGuard = data.Has("guard")
            ? data.GetObject("guard", GuardDefinition.Read)
            : null;

        // Absent → no wear ceiling, an item that never wears out (the common case);
        // named → the tier-conditioned ceiling a worn one may rise to.
        var durability = data.Has("durability")
            ? data.GetObject("durability", DurabilityDefinition.Read)
            : null;

        // A stack carries no condition, so a wear profile on one could never hold; that is
        // a data error, caught here while the file's handle is still at hand.
        if (durability is not null && stackSize != 1)
        {
            // The three cross-checks run only after every block has parsed, so a malformed block
            // is reported before any contradiction. They run in this order, so an item with
            // durability and stack_size 5 is reported on durability even if it also breaks a later
            // rule.
            throw data.Error("durability", "only an individual item (stack_size 1) wears out; stacks carry no condition");
        }

        // Only an off-hand item may guard on its own: on a weapon the guard would be a
        // second, contradictory block beside the weapon's own, and on neither the block is
        // a mistake rather than an inert claim.
        if (offHandGuard is not null && !offHand)
        {
            // A shield with off_hand true and a guard passes here, while the same guard on an item
            // without off_hand fails here whatever its stack size.
            throw data.Error("guard", "only an off-hand item guards on its own; a weapon guards through its weapon block");
        }

        // An off-hand item is necessarily individual — its own per-copy quality, never
        // stacked. `off_hand` on a stack is a data contradiction.
        if (offHand && stackSize != 1)
        {
            // Together with the guard check above, this means stack_size 1 is the only size
            // allowed for an off-hand item, and so for any item that carries an off-hand guard.
            throw data.Error("off_hand", "an off-hand item must be individual (stack_size 1)");
        }

        // The arguments are positional and must follow the record's parameter order; the four
        // trailing ones have defaults in the record but are always passed explicitly here.
        return new ItemDefinition(
            id, displayName, stackSize, weight, value, tags, tool, primaryAction,
            shape, colour, weapon, offHand, offHandGuard, durability);
    }

    /// <summary>
    /// An item's appearance — its silhouette family and colour tint — the colour as the
    /// engine reads it (<see cref="Rgb.TryParse"/>), so the picture is built once, here,
    /// and carried as plain values.
    /// </summary>
    private static (ItemShape Shape, Rgb Colour) ReadAppearance(DataObject data)
    {
        // ReadAppearance runs on the appearance sub-object, so its field errors are raised against
        // that object rather than the item.
        var shape = data.GetEnum<ItemShape>("shape");

        var colour = data.GetString("colour");
        // The colour string is parsed once here into an Rgb; a string that fails is quoted back in
        // the error together with the expected form.
        if (!Rgb.TryParse(colour, out var rgb))
        {
            throw data.Error("colour", $"\"{colour}\" is not a colour; write it as \"#rrggbb\"");
        }

        return (shape, rgb);
    }
}

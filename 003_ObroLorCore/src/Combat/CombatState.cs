/*
 * Holds five tick countdowns for one body; only charge, guard and stagger get flags.
 */
namespace ObroLor.Core.Combat;

/// <summary>
/// Per-body combat timers. All counts are simulation ticks; zero means the
/// state is inactive.
/// </summary>
public record struct CombatState(
    int ChargeTicks,
    int GuardTicks,
    int GuardBrokenTicks,
    int StaggerTicks,
    int FlinchTicks)
{
    /// <summary>
    /// Flags test strictly above zero, so negative counts also read as inactive.
    /// </summary>
    public bool IsCharging => ChargeTicks > 0;
    public bool IsGuarding => GuardTicks > 0;
    public bool IsStaggered => StaggerTicks > 0;
}

/*
 * Reads authored carrying capacity, checking each number against its range and keeping hotbar
 * slots within total slots; None stands for bodies without a definition, with zero slots, so
 * HasInventory is false, and factors of 1, so Limit is 0.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Characters.Definitions;

/// <summary>
/// Authored carrying capacity.
/// </summary>
public sealed record CarryDefinition(
	int Slots,
	int HotbarSlots,
	double Threshold,
	double OverweightSpeedFactor,
	double LimitFactor,
	double PickupReach,
	bool OffHand = false)
{
	/// <summary>
	/// The definition used when a body declares none.
	/// </summary>
	public static CarryDefinition None { get; } = new(0, 0, 0, 1, 1, 0, false);

	/// <summary>
	/// Whether the body keeps items itself.
	/// </summary>
	public bool HasInventory => Slots > 0;

	/// <summary>
	/// The total a character can lift.
	/// </summary>
	public double Limit => Threshold * LimitFactor;

	/// <summary>
	/// Reads one carrying capacity.
	/// </summary>
	public static CarryDefinition Read(DataObject data)
	{
		// Since slots must be at least 1, every read definition has an inventory; off_hand is
		// optional and is false when absent.
		var carry = new CarryDefinition(
			data.GetInt("slots", 1, 200),
			data.GetInt("hotbar_slots", 1, 10),
			data.GetDouble("threshold", 0.1, 10000),
			data.GetDouble("overweight_speed_factor", 0.05, 1),
			data.GetDouble("limit_factor", 1, 10),
			data.GetDouble("pickup_reach", 0.1, 10),
			data.Has("off_hand") && data.GetBool("off_hand"));
		// For example, slots 4 with hotbar_slots 6 throws, while equal counts pass.
		if (carry.HotbarSlots > carry.Slots)
			throw data.Error("hotbar_slots", "must not be more than slots");
		return carry;
	}
}

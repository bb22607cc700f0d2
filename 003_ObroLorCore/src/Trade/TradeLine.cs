using ObroLor.Core.Items;

namespace ObroLor.Core.Trade;

/// <summary>
/// One line of a trade: some number of one item.
///
/// Both sides of a deal are described the same way.
/// </summary>
public readonly record struct TradeLine(
	/// <summary>The item the line is for.</summary>
	ItemDefinitionId Item,
	/// <summary>How many of it.</summary>
	int Count);

/*
 * Loads the trader catalogue from a data document and indexes it by id. Read builds the list
 * through the data layer's array reader, then the id dictionary, and only a set that passes both
 * reaches the private constructor.
 */
using System;
using System.Collections.Generic;
using ObroLor.Core.Data;

namespace ObroLor.Core.Trade.Definitions;

/// <summary>
/// What a trade with a trader wants: who would deal and what they buy, sell,
/// and stock ([SYSTEMS.Trading], [SYSTEMS.Outfitting]).
/// </summary>
public sealed class TradeDefinitions
{
    /// <summary>
    /// Where this kind of data sits under the data root.
    /// </summary>
    public const string FilePath = "trade/traders.json";

    /// <summary>
    /// Keys compare ordinally, so ids differing only in case are distinct.
    /// </summary>
    private readonly Dictionary<string, TraderDefinition> _byId;

    private TradeDefinitions(IReadOnlyList<TraderDefinition> traders,
        Dictionary<string, TraderDefinition> byId)
    {
        Traders = traders;
        _byId = byId;
    }

    /// <summary>
    /// Traders keep the order they had in the document.
    /// </summary>
    public IReadOnlyList<TraderDefinition> Traders { get; }

    /// <summary>The trader with this identifier, or null.</summary>
    public TraderDefinition? Find(string id) => _byId.GetValueOrDefault(id);

    /// <summary>
    /// Reads and checks the document's traders member: a required array (its
    /// shape per DataObject.GetObjectArray) with at least one entry, every
    /// entry checked by TraderDefinition.Read; two entries sharing an id are
    /// refused.
    /// </summary>
    public static TradeDefinitions Read(DataObject root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // The final argument requires at least one entry in the traders array.
        var traders = root.GetObjectArray("traders", TraderDefinition.Read, 1);
        var byId = new Dictionary<string, TraderDefinition>(StringComparer.Ordinal);
        // A repeated id throws an error naming the entry's path, such as traders[2].id, along with
        // the id itself.
        for (var index = 0; index < traders.Count; index++)
            if (!byId.TryAdd(traders[index].Id, traders[index]))
                throw root.Error($"traders[{index}].id",
                    $"duplicate id \"{traders[index].Id}\"");
        return new TradeDefinitions(traders, byId);
    }
}

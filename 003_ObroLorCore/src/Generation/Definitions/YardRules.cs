/*
 * Reads the enclosure rules: a gap, and an array of sets that each hold a list of structure object
 * keys.
 */
using System.Collections.Generic;
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions
{
    /// <summary>
    /// The enclosures: <see cref="YardRules.Sets"/> are lists of structure objects, and <see cref="YardRules.Gap"/> is the gap kept free between them.
    /// </summary>
    public sealed record YardRules(double Gap, IReadOnlyList<YardSet> Sets)
    {
        /// <summary>
        /// Each element of the sets array is parsed by YardSet.Read. The 0 here and the 1 in
        /// YardSet.Read are minimum counts, so a list with no sets is accepted but an empty set is
        /// not.
        /// </summary>
        public static YardRules Read(DataObject data) => new(data.GetDouble("gap", 0, 10), data.GetObjectArray("sets", YardSet.Read, 0));
    }

    /// <summary>
    /// One of the <see cref="YardRules.Sets"/>: the object keys of its structures, at least one.
    /// </summary>
    public sealed record YardSet(IReadOnlyList<string> Objects)
    {
        public static YardSet Read(DataObject data) => new(data.GetStringArray("objects", 1));
    }
}

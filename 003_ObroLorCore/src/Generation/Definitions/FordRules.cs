/*
 * Builds the ford rules from one data object, reading each field by its key with that field's own
 * bounds.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions
{
    /// <summary>
    /// The shallow water crossings: the chance of a ford, its length, the width of its taper, and the water depth there.
    /// </summary>
    public sealed record FordRules(double Chance, double Length, double Taper, double Depth)
    {
        /// <summary>
        /// The values are passed by position in the record's parameter order, so a key swapped
        /// among these four doubles would still build a record.
        /// </summary>
        public static FordRules Read(DataObject data) => new(data.GetDouble("chance", 0, 1), data.GetDouble("length", 1, 200), data.GetDouble("taper", 0.5, 200), data.GetDouble("depth", 0, 2));
    }
}

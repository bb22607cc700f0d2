using System.Linq;
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions
{
    /// <summary>
    /// One rung of the settlement's relaxation ladder.
    /// </summary>
    public sealed record SettlementRelaxationStep(double GapScale, double ClearanceScale)
    {
        /// <summary>The strict first rung, where every relaxing site starts.</summary>
        public static SettlementRelaxationStep Strict { get; } = new(1.0, 1.0);

        /// <summary>Reads one ladder rung from the tuning document.</summary>
        public static SettlementRelaxationStep Read(DataObject data) => new(
            data.GetDouble("gap_scale", 0.0, 1.0), data.GetDouble("clearance_scale", 0.0, 1.0));
    }
}

using System.Collections.Generic;
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions
{
    /// <summary>
    /// Every parameter of the slice's site rules
    /// (Selmetec's `generation/slice.json` `sites`) — each site type's rules and
    /// the relaxation ladder.
    /// </summary>
    public sealed record SiteRulesDefinition(
        VillageSiteRules Village,
        RuinSiteRules Ruin,
        WolfTerritoryRules WolfTerritory,
        MeadowRules Meadow,
        PondRules Pond,
        IReadOnlyList<RelaxationStep> Relaxation)
    {
        /// <summary>Reads the tuning document's site-rules block; the relaxation
        /// ladder needs at least one rung.</summary>
        public static SiteRulesDefinition Read(DataObject data) => new(
            data.GetObject("village", VillageSiteRules.Read),
            data.GetObject("ruin", RuinSiteRules.Read),
            data.GetObject("wolf_territory", WolfTerritoryRules.Read),
            data.GetObject("meadow", MeadowRules.Read),
            data.GetObject("pond", PondRules.Read),
            data.GetObjectArray("relaxation", RelaxationStep.Read, 1));
    }
}

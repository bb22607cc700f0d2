using System.Text;
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions
{
    /// <summary>
    /// The settlement's eleven scene placeables, each an asset identity (Selmetec's
    /// `generation/settlement_parts.json`).
    /// </summary>
    public sealed record SettlementParts(
        string Floor, string Wall, string Door, string Window, string Roof,
        string Well, string Stall, string FenceRail, string Torch, string Woodpile,
        string GardenBed)
    {
        /// <summary>Reads the kit; every block is required — a settlement without a
        /// roof is not one.</summary>
        public static SettlementParts Read(DataObject data) => new(
            data.GetString("floor"),
            data.GetString("wall"),
            data.GetString("door"),
            data.GetString("window"),
            data.GetString("roof"),
            data.GetString("well"),
            data.GetString("stall"),
            data.GetString("fence_rail"),
            data.GetString("torch"),
            data.GetString("woodpile"),
            data.GetString("garden_bed"));
    }
}

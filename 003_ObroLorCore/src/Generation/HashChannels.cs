/*
 * Gives each kind of generation choice its own ulong channel number, so separate choices hash on
 * separate inputs. Changing a value changes every hash drawn on that channel. Because these are
 * const, the values are compiled into every assembly that uses them, so a changed value only takes
 * effect where that code is rebuilt.
 */
namespace ObroLor.Core.Generation;

/// <summary>The channels world generation hashes on, one per kind of choice.</summary>
public static class HashChannels
{
    /// <summary>
    /// Related channels share a high byte: terrain is 0x01xx, forest 0x02xx, villages 0x05xx,
    /// forage 0x06xx, continent and climate 0x0Bxx, and rivers and lakes 0x0Exx.
    /// </summary>
    public const ulong TerrainHeight = 0x0101UL;
    public const ulong ForestDensity = 0x0201UL;
    public const ulong SpeciesMix = 0x0202UL;
    public const ulong TreeSlot = 0x0203UL;
    public const ulong ClearingEdge = 0x0204UL;
    public const ulong StreamSource = 0x0301UL;
    public const ulong StreamMeander = 0x0302UL;
    public const ulong SiteTieBreak = 0x0401UL;
    public const ulong SpawnSide = 0x0402UL;
    public const ulong VillageHouses = 0x0501UL;
    public const ulong VillageFence = 0x0502UL;
    public const ulong VillageStallSide = 0x0503UL;
    public const ulong VillageVariation = 0x0504UL;
    public const ulong VillageWindows = 0x0505UL;
    public const ulong VillageWell = 0x0506UL;
    public const ulong ForageBranch = 0x0601UL;
    public const ulong ForageFlint = 0x0602UL;
    public const ulong RuinLayout = 0x0701UL;
    public const ulong DenLayout = 0x0801UL;
    /// <summary>
    /// The list is not kept in value order: Hills and HillShape (0x0103, 0x0104) come after
    /// DenLayout, and VillageStyle and VillageProps come after PondShore. Read the whole list
    /// before choosing a new number.
    /// </summary>
    public const ulong Hills = 0x0103UL;
    public const ulong HillShape = 0x0104UL;
    public const ulong Outcrops = 0x0901UL;
    public const ulong PondShore = 0x0A01UL;
    public const ulong VillageStyle = 0x0507UL;
    public const ulong VillageProps = 0x0508UL;
    public const ulong TextSeed = 0x0F01UL;
    public const ulong Continentalness = 0x0B01UL;
    public const ulong ContinentWarpX = 0x0B02UL;
    public const ulong ContinentWarpZ = 0x0B03UL;
    public const ulong ElevationRidges = 0x0B04UL;
    public const ulong ElevationUplands = 0x0B05UL;
    public const ulong Temperature = 0x0B06UL;
    public const ulong Moisture = 0x0B07UL;
    public const ulong BiomeEdge = 0x0C01UL;
    public const ulong LowPlantSlot = 0x0C02UL;
    public const ulong LowPlantCover = 0x0C03UL;
    public const ulong ForageGroundFlint = 0x0603UL;
    public const ulong ContinentCell = 0x0B08UL;
    public const ulong ContinentCellWarpX = 0x0B09UL;
    public const ulong ContinentCellWarpZ = 0x0B0AUL;
    public const ulong InlandSeas = 0x0B0BUL;
    public const ulong Saddles = 0x0B0CUL;
    public const ulong ElevationRanges = 0x0B0DUL;
    public const ulong SeaCliffs = 0x0D01UL;
    public const ulong TerraceOffset = 0x0D02UL;
    public const ulong Rock = 0x0D03UL;
    public const ulong Ravines = 0x0D04UL;
    public const ulong RavineMask = 0x0D05UL;
    public const ulong RiverSource = 0x0E01UL;
    public const ulong RiverMeanderX = 0x0E02UL;
    public const ulong RiverMeanderZ = 0x0E03UL;
    public const ulong Fords = 0x0E04UL;
    public const ulong LakeShore = 0x0E05UL;
    public const ulong Pools = 0x0C04UL;
    public const ulong MudPatches = 0x0C05UL;
    public const ulong ContinentJoin = 0x0B0EUL;
    public const ulong PlaceNameFirst = 0x0F01UL;
    public const ulong PlaceNameLast = 0x0F02UL;
}

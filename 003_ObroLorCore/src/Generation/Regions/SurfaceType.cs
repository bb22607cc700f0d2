/*
 * Lists what the ground is made of, stored in a byte, across land, water beds, ice and site pads.
 */
namespace ObroLor.Core.Generation.Regions;

/// <summary>What the ground at a place is made of.</summary>
public enum SurfaceType : byte
{
    Meadow,
    ForestFloor,
    Road,
    StreamBed,
    SitePad,
    PondBed,
    Sand,
    SeaBed,
    RiverBed,
    LakeBed,
    SeaIce,
    Mud,
    PoolBed,
}

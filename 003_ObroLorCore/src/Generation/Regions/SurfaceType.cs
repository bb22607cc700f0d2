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
    /// <summary>Natural open ground, before vegetation makes it meadow or forest floor.</summary>
    Ground,
    /// <summary>Natural ground broken by rock.</summary>
    Rough,
    /// <summary>Ground blending into a hand-shaped surface (a pad, road or bank).</summary>
    GroundTransition,
}

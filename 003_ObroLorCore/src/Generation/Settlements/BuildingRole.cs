/*
 * Names what a building in a village serves as: a house, a trader's house or a shed.
 */
namespace ObroLor.Core.Generation.Settlements;

/// <summary>What a building in a village is for.</summary>
public enum BuildingRole
{
    House,
    TraderHouse,
    Shed,
}

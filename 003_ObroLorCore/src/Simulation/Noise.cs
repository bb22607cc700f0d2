using ObroLor.Core.Characters;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation;

/// <summary>A sound made by a character at a place, heard within a radius.</summary>
internal readonly record struct Noise(CharacterId Source, WorldPosition Position, double Radius);

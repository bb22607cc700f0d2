using System;
using ObroLor.Core.Characters;
using ObroLor.Core.Generation;
using ObroLor.Core.Npcs;
using ObroLor.Core.Simulation;
using ObroLor.Core.Trade;
using ObroLor.Core.World;

namespace ObroLor.Core.Audio;

/// <summary>How one source of sound moves a channel every pass.</summary>
public enum ModulationShape
{
    /// <summary>A smooth wander, between <c>center - depth</c> and
    /// <c>center + depth</c>.</summary>
    Sine,

    /// <summary>A new value between the same two, drawn often enough to glide.</summary>
    Random,

    /// <summary>A dip of up to <c>depth</c> now and then, otherwise the top value.</summary>
    Pulse,
}

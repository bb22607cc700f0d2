using ObroLor.Core.Characters;

namespace ObroLor.Core.Creatures;

/// <summary>
/// One thing a pack can perceive, for this tick. The strongest one names
/// the thing the pack focuses on.
///
/// Three channels, one number space:
///
/// - a person sensed now -- strength falls from 1 at the wolf to 0 at the
///   edge of what it can sense, along whichever of sight or hearing reaches
///   the person
/// - the last blow struck, whoever struck it -- the wolf's own nose wakes at
///   it, as prey's does
/// - a noise a person made, placed where the noise was made
///
/// Not factions: the sea shepherd is prey too, and fighting a wolf draws a
/// pack.
/// </summary>
internal readonly record struct Stimulus(CharacterId Target, double Strength, double X, double Z);

using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;

namespace ObroLor.Core.Networking;

/// <summary>One body part's dressing and the states it is in, as the wire names them.</summary>
public readonly record struct BodyPartReport(
	string Part,
	InjuryLevel Cut,
	InjuryLevel Bruise,
	bool Bleeding,
	bool Bandaged);

/// <summary>Reports the state of every body part of a character.</summary>
public sealed record BodyUpdated(CharacterId Character, ImmutableArray<BodyPartReport> Parts) : ServerMessage;

/*
 * Lists why a save failed to load, from no save at all, through version and checksum checks, to
 * unknown content. Values start at 1.
 */
namespace ObroLor.Core.Persistence;

/// <summary>Why a save could not be loaded.</summary>
public enum LoadRefusal : byte
{
    NoSave = 1,
    Unreadable,
    BadManifest,
    NewerSchema,
    OlderSchema,
    GenerationVersionMismatch,
    ChecksumMismatch,
    Corrupt,
    UnknownItem,
    UnknownCharacterKind,
    UnknownTrader,
    UnknownNpc,
    UnknownAction,
    UnknownKnowledge,
    BodyPlanMismatch,
    Inconsistent,
}

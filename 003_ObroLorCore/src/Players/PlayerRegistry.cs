/*
 * The players of one world. Joined players are held by id; the roster remembers every profile that
 * ever joined and the id it was given, so a profile that comes back gets its own id (and survivor)
 * again. Guests (the default profile) are never put on the roster: each guest join is a new id.
 * Ids start at 1 and are never reused.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using ObroLor.Core.Characters;

namespace ObroLor.Core.Players;

/// <summary>A profile that has joined this world, the id it was given, and the name it last used.</summary>
public readonly record struct RosterEntry(ProfileId Profile, PlayerId Player, string DisplayName);

/// <summary>
/// A joined player: the name it joined under, the survivor it controls (none after a death until it
/// asks for a new one), its latest sanitised control and the sequence of the intent that set it.
/// </summary>
public sealed record PlayerState(
    PlayerId Id,
    string DisplayName,
    CharacterId? Character,
    CharacterControl Control,
    uint LastIntentSequence);

/// <summary>
/// What <see cref="PlayerRegistry.TryJoin"/> decided: admitted as <see cref="Player"/> (returning
/// when its profile was on the roster), or refused with a reason and a message for the client.
/// </summary>
public readonly record struct JoinOutcome(
    bool Admitted,
    PlayerId Player,
    bool Returning,
    JoinRefusalReason? Refusal,
    string Message)
{
    public static JoinOutcome Refused(JoinRefusalReason reason, string message) =>
        new(false, PlayerId.None, false, reason, message);
}

/// <summary>The world's joined players and its roster of known profiles.</summary>
public sealed class PlayerRegistry
{
    private readonly SortedDictionary<PlayerId, PlayerState> _players = new();
    private readonly Dictionary<PlayerId, ProfileId> _profiles = new();
    private readonly Dictionary<ProfileId, RosterEntry> _roster = new();

    /// <summary>Joined players.</summary>
    public int Count => _players.Count;

    /// <summary>The id the next new player gets; ids start at 1.</summary>
    public uint NextId { get; private set; } = 1;

    public int RosterCount => _roster.Count;

    /// <summary>Every joined player, in id order.</summary>
    public IEnumerable<PlayerState> All => _players.Values;

    /// <summary>Every profile that has joined, in no particular order.</summary>
    public IEnumerable<RosterEntry> Roster => _roster.Values;

    public bool TryGet(PlayerId id, [MaybeNullWhen(false)] out PlayerState player) =>
        _players.TryGetValue(id, out player);

    /// <summary>Replaces a joined player's record.</summary>
    public void Set(PlayerState player)
    {
        if (!_players.ContainsKey(player.Id))
            throw new InvalidOperationException($"{player.Id} has not joined.");
        _players[player.Id] = player;
    }

    /// <summary>
    /// Admits a player under <paramref name="displayName"/> (normalised) and
    /// <paramref name="profile"/>. A known profile gets its roster id back; a profile already
    /// joined is refused, and so is a join when no ids are left.
    /// </summary>
    public JoinOutcome TryJoin(string displayName, ProfileId profile)
    {
        string name = Normalise(displayName);
        if (!profile.IsGuest && _roster.TryGetValue(profile, out var known))
        {
            if (_players.ContainsKey(known.Player))
                return JoinOutcome.Refused(JoinRefusalReason.ProfileInUse, "This profile is already playing in this world.");

            if (name.Length == 0) name = known.DisplayName;
            _roster[profile] = known with { DisplayName = name };
            Admit(known.Player, name, profile);
            return new JoinOutcome(true, known.Player, true, null, string.Empty);
        }

        if (NextId == uint.MaxValue)
            return JoinOutcome.Refused(JoinRefusalReason.SessionFull, "This world has no room for another player.");

        var id = new PlayerId(NextId++);
        if (name.Length == 0) name = $"Player {id.Value}";
        if (!profile.IsGuest) _roster[profile] = new RosterEntry(profile, id, name);
        Admit(id, name, profile);
        return new JoinOutcome(true, id, false, null, string.Empty);
    }

    /// <summary>True when the player joined under a profile rather than as a guest.</summary>
    public bool HasProfile(PlayerId player) => _profiles.TryGetValue(player, out var profile) && !profile.IsGuest;

    /// <summary>Removes a joined player; its roster entry stays.</summary>
    public void Leave(PlayerId player)
    {
        _players.Remove(player);
        _profiles.Remove(player);
    }

    /// <summary>Puts a saved roster and id counter back; nobody is joined afterwards.</summary>
    public void Restore(IEnumerable<RosterEntry> entries, uint nextId)
    {
        _players.Clear();
        _profiles.Clear();
        _roster.Clear();
        foreach (var entry in entries) _roster[entry.Profile] = entry;
        NextId = Math.Max(1u, nextId);
    }

    private void Admit(PlayerId id, string name, ProfileId profile)
    {
        _players[id] = new PlayerState(id, name, null, CharacterControl.None, 0);
        _profiles[id] = profile;
    }

    /// <summary>Trims the name, drops control characters and folds each run of white space to one space.</summary>
    private static string Normalise(string? raw)
    {
        var text = new StringBuilder();
        foreach (char c in (raw ?? string.Empty).Trim())
        {
            if (char.IsWhiteSpace(c))
            {
                if (text.Length > 0 && text[^1] != ' ') text.Append(' ');
            }
            else if (!char.IsControl(c))
                text.Append(c);
        }

        return text.ToString();
    }
}

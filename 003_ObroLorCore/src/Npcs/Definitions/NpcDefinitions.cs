/*
 * Reads the list of NPC roles and builds a lookup from role name to definition, while Roles keeps
 * the roles in the order the file gives them.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Npcs.Definitions;

/// <summary>Every NPC role, as read from the data file, looked up by role name.</summary>
public sealed class NpcDefinitions
{
	public const string FilePath = "npcs/npcs.json";

	private readonly Dictionary<string, NpcRoleDefinition> _byRole;

	private NpcDefinitions(IReadOnlyList<NpcRoleDefinition> roles, Dictionary<string, NpcRoleDefinition> byRole)
	{
		Roles = roles;
		_byRole = byRole;
	}

	public IReadOnlyList<NpcRoleDefinition> Roles { get; }

	/// <summary>The role of that name, or null if there is none.</summary>
	public NpcRoleDefinition? Find(string role) => _byRole.GetValueOrDefault(role);

	public static NpcDefinitions Read(DataObject root)
	{
		ArgumentNullException.ThrowIfNull(root);

		IReadOnlyList<NpcRoleDefinition> roles = root.GetObjectArray<NpcRoleDefinition>("roles", NpcRoleDefinition.Read, 1);
		// Ordinal comparison makes role names case-sensitive, so "Trader" and "trader" are two
		// different roles.
		Dictionary<string, NpcRoleDefinition> byRole = new(StringComparer.Ordinal);

		for (int i = 0; i < roles.Count; i++)
		{
			// A name seen a second time stops the whole read with an error that points at that
			// entry, such as roles[2].role.
			if (!byRole.TryAdd(roles[i].Role, roles[i]))
			{
				throw root.Error($"roles[{i}].role", $"duplicate role \"{roles[i].Role}\"");
			}
		}

		return new NpcDefinitions(roles, byRole);
	}
}

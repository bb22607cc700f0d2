/*
 * Gathers the Launcher's arguments, reads the embedded configuration file, and hands both to
 * LauncherSettings.Resolve together with the Game's folder under DataRoot. It also moves data from
 * the data root's former folder names into the current one, reporting each outcome as text, and
 * tells whether the running executable is a Velopack installation. All folder paths derive from
 * the OS's local application-data folder each time a property is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using ObroLor.Core.Persistence;
using ObroLor.Launcher.Core.Access;
using Velopack.Locators;

namespace ObroLor.Launcher;

/// <summary>
/// The Launcher's and the Game's settings, and the single place both read them through.
/// </summary>
/// <remarks>
/// Access is embedded in the build (<c>launcher_config.json</c>) and may be overridden by arguments. The data root — the folder both halves' persistence roots live under, one sibling apiece — is the OS's local application-data folder.
/// </remarks>
public static class LauncherConfig
{
	private const string FilePath = "res://launcher_config.json";

	/// <summary>
	/// An environment variable whose value is appended to the Launcher's arguments while developing. A value may contain several arguments with LF separators, so every argument does not need a separate environment variable.
	/// </summary>
	public const string DevelopmentArgumentsVariable = "GRAPHITE_LAUNCHER_DEV_ARGS";

	/// <summary>The names the data root's folder had before the rename; what is under them is moved into <see cref="DataRoot"/> by <see cref="MovePreRenameData"/>.</summary>
	private static readonly string[] PreRenameRoots = ["AntiquusMundus", "Graphite"];

	/// <summary>The folder the Launcher's own state and the Game's roots both live under; the two never share a folder, only a parent, so replacing or removing one cannot reach the other's saves, mods, or settings.</summary>
	public static string DataRoot => Path.Combine(LocalData, "ObroLor");

	/// <summary>Where the Launcher's own state lives.</summary>
	public static string LauncherData => Path.Combine(DataRoot, "Launcher");

	/// <summary>The OS's local (non-roaming) application-data folder.</summary>
	private static string LocalData => System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

	/// <summary>
	/// The Launcher's arguments with any environment-variable values appended.
	/// </summary>
	public static string[] Arguments()
	{
		var arguments = OS.GetCmdlineArgs();
		var environment = System.Environment.GetEnvironmentVariable(DevelopmentArgumentsVariable);
		if (string.IsNullOrWhiteSpace(environment))
		{
			return arguments;
		}

		// Splits on LF only, trims each piece and drops empty ones, then appends the pieces after
		// the real arguments: a value of "--a\n --b \n\n" adds --a and --b.
		var extra = environment.Split('\n', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries);
		var all = new string[arguments.Length + extra.Length];
		arguments.AsSpan().CopyTo(all.AsSpan(0, arguments.Length));
		extra.AsSpan().CopyTo(all.AsSpan(arguments.Length));
		return all;
	}

	/// <summary>
	/// Resolves the settings from the embedded <c>launcher_config.json</c> and the given arguments, with the Game's data under <see cref="DataRoot"/>.
	/// </summary>
	/// <param name="arguments">The arguments to resolve the settings with, such as those from <see cref="Arguments"/>.</param>
	public static LauncherSettings Load(string[] arguments)
	{
		// All fields start null, so a missing file, a file that cannot be opened, or text that
		// does not parse to a JSON object reaches Resolve with every embedded value null; a key
		// absent from the object likewise gives null.
		var embedded = new EmbeddedLauncherConfig(null, null, null, null, null, null);
		if (Godot.FileAccess.FileExists(FilePath))
		{
			using var file = Godot.FileAccess.Open(FilePath, Godot.FileAccess.ModeFlags.Read);
			if (file is not null && Json.ParseString(file.GetAsText()).Obj is Godot.Collections.Dictionary data)
			{
				static string? Text(Godot.Collections.Dictionary data, string name) => data.TryGetValue(name, out var value) ? value.AsString() : null;
				embedded = new
				(
					Text(data, "accessUrl"),
					Text(data, "launcherFeed"),
					Text(data, "channel"),
					Text(data, "publicKey"),
					Text(data, "discordInvite"),
					Text(data, "bridgeFeed")
				);
			}
		}

		return LauncherSettings.Resolve(embedded, arguments, Path.Combine(DataRoot, "Game"));
	}

	/// <summary>Moves data left under the folder's former names into <see cref="DataRoot"/>, leaving what is already present alone. Returns a report, one line per former folder that was touched or failed, or an empty string when there was nothing to move.</summary>
	public static string MovePreRenameData()
	{
		var reports = new List<string>();
		foreach (var former in PreRenameRoots)
		{
			var source = Path.Combine(LocalData, former);
			try
			{
				// Only the first former name goes through MoveRoot and every later one through
				// MoveOnce; both are given the Launcher and Game subfolder names.
				var move = former == PreRenameRoots[0]
					? FolderMove.MoveRoot(source, DataRoot, ["Launcher", "Game"])
					: FolderMove.MoveOnce(source, DataRoot, ["Launcher", "Game"]);
				// A run with nothing to do adds no line, so the result is empty when no former
				// folder held anything.
				if (move.Renamed)
				{
					reports.Add($"Renamed {source} to {DataRoot} ({string.Join(", ", move.Moved)})");
				}
				else if (!move.NothingToDo)
				{
					reports.Add($"Moved from {source}: {string.Join(", ", move.Moved)}; left alone (already present): {string.Join(", ", move.Conflicts)}");
				}
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
				// Only IO and access errors are caught, separately for each former folder, so a
				// failure on one still lets the next be tried; other exceptions propagate.
				reports.Add($"Moving {source} failed; it is untouched: {error.Message}");
			}
		}

		return string.Join("\n", reports);
	}

	/// <summary>True when this executable is the Velopack installation rather than the portable build.</summary>
	public static bool InstalledByVelopack()
	{
		try
		{
			// A null installed version reads as the portable build, and so does any of the three
			// exceptions caught below.
			return VelopackLocator.Current.CurrentlyInstalledVersion is not null;
		}
		catch (InvalidOperationException)
		{
			return false;
		}
		catch (IOException)
		{
			return false;
		}
		catch (NotSupportedException)
		{
			return false;
		}
	}
}

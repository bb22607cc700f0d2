/*
 * A stand-in for the Godot engine's own program: starts the launcher's main node, LauncherMain,
 * as the project's main scene, with the command line as the launcher's switches.
 */
using GodotHost;
using ObroLor.Launcher;

return MainLoop.Run(() => new LauncherMain { Name = "LauncherMain" }, args);

namespace ObroLor.Launcher.Core.Install;

/// <summary>The one line of text in the window, and how urgent it is rendered.</summary>
public readonly record struct StatusLine(string Text, bool Attention, Uri? Link = null);

namespace ObroLor.Launcher.Core.Install;

/// <summary>Where an update or rollback is and how far through that stage it is.</summary>
public readonly record struct UpdateProgress(UpdateStage Stage, long Done, long Total);

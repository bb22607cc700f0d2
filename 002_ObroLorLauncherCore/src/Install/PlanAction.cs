using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Install;

/// <summary>What to do with one file of the build.</summary>
public enum PlanAction
{
    /// <summary>Already has it.</summary>
    Reuse,

    /// <summary>Download only the differences.</summary>
    Patch,

    /// <summary>Download the whole thing again.</summary>
    Download,
}

namespace ObroLor.Core.Data;

/// <summary>Raised when a content file is missing, malformed, or not in the expected shape.</summary>
public sealed class DataLoadException : Exception
{
    /// <summary>A problem in <paramref name="file"/> at <paramref name="field"/> (empty for the whole file).</summary>
    public DataLoadException(string file, string field, string problem, Exception? inner = null)
        : base(field.Length == 0 ? $"{file}: {problem}" : $"{file}: {field}: {problem}", inner)
    {
        File = file;
        Field = field;
        Problem = problem;
    }

    /// <summary>The content file the problem is in.</summary>
    public string File { get; }

    /// <summary>The field the problem is with; empty for a whole-file problem.</summary>
    public string Field { get; }

    /// <summary>What is wrong with it.</summary>
    public string Problem { get; }
}

/*
 * Abstracts reading data files by relative path; a read may return null.
 */
namespace ObroLor.Core.Data;

/// <summary>Where data files are read from.</summary>
public interface IDataSource
{
    string Describe(string relativePath);

    string? TryReadText(string relativePath);
}

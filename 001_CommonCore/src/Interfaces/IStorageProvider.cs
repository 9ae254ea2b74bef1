/*
 * Text storage addressed by relative paths; callers treat a null read as a missing file.
 */
namespace Common.Core.Interfaces;

public interface IStorageProvider
{
    Task<string?> ReadAsync(string relativePath);
    Task WriteAsync(string relativePath, string content);
    Task DeleteAsync(string relativePath);
    Task<IReadOnlyList<string>> ListAsync(string relativeDirectory);
}

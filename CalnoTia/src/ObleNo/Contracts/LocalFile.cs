/*
 * Positional record grouping a file's full path, name and length.
 */
namespace ObleNo.Contracts;

public sealed record LocalFile(string FullPath, string Name, long Length);

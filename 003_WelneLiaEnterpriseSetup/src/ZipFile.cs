using System.IO.Compression;

namespace WelneLia.Enterprise.Setup;

/// <summary>
/// Supplies the ZipFile.ExtractToDirectory overload with an overwriteFiles flag, which
/// .NET Framework 4.8 and Mono lack. Inside this namespace it shadows
/// System.IO.Compression.ZipFile, so Program.cs compiles as written.
/// </summary>
internal static class ZipFile
{
    /// <summary>
    /// Extracts every entry of the archive under the destination folder, creating folders as
    /// needed. Existing files are replaced when overwriteFiles is true; otherwise they raise an
    /// IOException. Entries that would land outside the destination are refused.
    /// </summary>
    public static void ExtractToDirectory(
        string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
    {
        var root = Path.GetFullPath(destinationDirectoryName);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
        {
            root += Path.DirectorySeparatorChar;
        }

        // Paths compare case-insensitively only where the file system does (Windows).
        var comparison = Path.DirectorySeparatorChar == '\\'
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        Directory.CreateDirectory(root);
        using var archive = System.IO.Compression.ZipFile.OpenRead(sourceArchiveFileName);
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/')
                .Replace('/', Path.DirectorySeparatorChar);
            var path = Path.GetFullPath(Path.Combine(root, name));
            if (!path.StartsWith(root, comparison))
            {
                throw new IOException($"Eintrag „{entry.FullName}“ läge außerhalb des Zielordners.");
            }

            // A name ending in a separator is a folder entry and carries no data.
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                Directory.CreateDirectory(path);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, overwriteFiles);
        }
    }
}

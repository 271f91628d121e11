/*
 * Parses the updater manifest: one file per line as path, size and SHA-256 hex separated by tabs,
 * with blank lines and lines starting with # skipped. Any malformed line throws FormatException
 * naming its 1-based line number, so a bad manifest yields no entries at all.
 */
namespace Galmerel.Updater;

/// <summary>
/// One manifest line; Parse always stores Sha256 in lowercase.
/// </summary>
internal sealed record UpdateEntry(string Path, long Size, string Sha256);

internal static class UpdateManifest
{
    public static List<UpdateEntry> Parse(string text)
    {
        List<UpdateEntry> entries = new();
        string[] rawLines = text.Split('\n');
        for (int i = 0; i < rawLines.Length; i++)
        {
            int lineNumber = i + 1;
            // Handles both LF and CRLF endings; trimming happens before the blank check, so
            // whitespace-only lines are skipped.
            string line = rawLines[i].TrimEnd('\r').Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            string[] fields = line.Split('\t');
            if (fields.Length != 3)
            {
                throw new FormatException($"manifest line {lineNumber}: expected 3 tab-separated fields, got {fields.Length}");
            }

            string relativePath = fields[0].Trim();
            if (relativePath.Length == 0)
            {
                throw new FormatException($"manifest line {lineNumber}: empty path");
            }

            // Any two consecutive dots are rejected, even inside a file name such as a..b.txt.
            if (relativePath.Contains("..", StringComparison.Ordinal))
            {
                throw new FormatException($"manifest line {lineNumber}: path traversal not allowed: {relativePath}");
            }

            if (!long.TryParse(fields[1].Trim(), out long size) || size < 0)
            {
                throw new FormatException($"manifest line {lineNumber}: invalid size '{fields[1]}'");
            }

            // Uppercase hex is accepted because the hash is lowercased first, which is why IsHex
            // checks only lowercase letters.
            string hash = fields[2].Trim().ToLowerInvariant();
            if (hash.Length != 64 || !IsHex(hash))
            {
                throw new FormatException($"manifest line {lineNumber}: invalid sha256 '{fields[2]}'");
            }

            entries.Add(new UpdateEntry(relativePath, size, hash));
        }

        return entries;
    }

    private static bool IsHex(string s)
    {
        foreach (char c in s)
        {
            bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
            if (!hex)
            {
                return false;
            }
        }

        return true;
    }
}

/*
 * Checks UpdateManifest.Parse on text built in memory. A valid manifest line is a relative path, a
 * non-negative size and a SHA-256 hex digest, separated by tabs. Any bad line must raise a
 * FormatException that names its line number.
 */
namespace Galmerel.Updater.Tests;

public sealed class UpdateManifestTests
{
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void ParseAcceptsLfAndCrlfAndSkipsBlankAndCommentLines()
    {
        // The text mixes CRLF and LF endings, a comment and two blank lines, and gives the first
        // hash in upper case. Because the expected entries use the lowercase Hash, Parse must
        // store digests in lowercase.
        string text = "# comment\r\n\r\nPatcher.exe\t12\t" + Hash.ToUpperInvariant() + "\r\n\ndata/items.txt\t0\t" + Hash + "\n";

        List<UpdateEntry> entries = UpdateManifest.Parse(text);

        Assert.Equal(new UpdateEntry[] { new("Patcher.exe", 12, Hash), new("data/items.txt", 0, Hash) }, entries);
    }

    /// <summary>
    /// The cases are: too few fields, an extra field, a blank path, a path climbing with "..", a
    /// negative size, a non-numeric size, a short hash and a non-hex digit.
    /// </summary>
    [Theory]
    [InlineData("a.txt\t1")]
    [InlineData("a.txt\t1\t" + Hash + "\textra")]
    [InlineData(" \t1\t" + Hash)]
    [InlineData("../a.txt\t1\t" + Hash)]
    [InlineData("a.txt\t-1\t" + Hash)]
    [InlineData("a.txt\tten\t" + Hash)]
    [InlineData("a.txt\t1\t" + "abc")]
    [InlineData("a.txt\t1\tg123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
    public void ParseRejectsABadLineNamingItsNumber(string badLine)
    {
        string text = "# header\nok.txt\t1\t" + Hash + "\n" + badLine + "\n";

        FormatException ex = Assert.Throws<FormatException>(() => UpdateManifest.Parse(text));

        Assert.Contains("line 3", ex.Message);
    }
}

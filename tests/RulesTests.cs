/*
 * Tests the helpers the jobs rest on, none of which needs a broker, each by feeding literal inputs
 * and comparing outputs: error detection in reply text, CSV and directory-listing parsing,
 * file-size formatting, command matching, queue-name sanitizing and path checks under a files
 * root.
 */
using System.Globalization;
using SecureConnect.Core;
using SecureConnect.Server;

namespace SecureConnect.Tests;

/// <summary>
/// The rules the jobs rest on: reply classification and parsing, queue naming, path validation.
/// </summary>
public class RulesTests
{
    [Fact]
    public void ErrorRepliesAreToldFromResults()
    {
        // Each error reply shown carries an error phrase, while "End of list" and the empty string
        // count as results.
        Assert.True(MessageUtilities.IsErrorMessage("DB Query error: no such table"));
        Assert.True(MessageUtilities.IsErrorMessage("Folder not found"));
        Assert.True(MessageUtilities.IsErrorMessage("Unsupported statement type"));
        Assert.True(MessageUtilities.IsErrorMessage("Empty result from query"));
        Assert.True(MessageUtilities.IsErrorMessage("Path traversal detected"));
        Assert.False(MessageUtilities.IsErrorMessage("End of list"));
        Assert.False(MessageUtilities.IsErrorMessage(""));
    }

    [Fact]
    public void CsvRepliesParseIntoColumnsTypesAndRows()
    {
        // The first CSV row holds column names, the second their types and the rest data rows; a
        // trailing empty field becomes an empty string, and a whitespace-only reply gives no
        // columns.
        var (columns, types, rows) = MessageUtilities.ParseCsvResponse("id,name\r\nINTEGER,TEXT\r\n1,apple\r\n2,\r\n");

        Assert.Equal(new[] { "id", "name" }, columns);
        Assert.Equal(new[] { "INTEGER", "TEXT" }, types);
        Assert.Equal(new[] { new List<string> { "1", "apple" }, new List<string> { "2", "" } }, rows);
        Assert.Empty(MessageUtilities.ParseCsvResponse(" ").columns);
    }

    [Fact]
    public void DirectoryListingsParseFoldersFilesAndSkipBadLines()
    {
        // Each line is name, size or DIR, then a timestamp. DIR maps to IsDirectory with size -1,
        // an unparsable time maps to DateTime.MinValue, and the line without enough fields is
        // dropped, leaving two entries from three lines.
        var entries = MessageUtilities.ParseDirectoryListing("a.txt,5,2026-01-02T03:04:05.0000000Z\nsub,DIR,bad time\nno fields\n");

        Assert.Equal(2, entries.Count);
        Assert.Equal(("a.txt", false, 5L), (entries[0].Name, entries[0].IsDirectory, entries[0].Size));
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), entries[0].LastModified.ToUniversalTime());
        Assert.Equal(("sub", true, -1L), (entries[1].Name, entries[1].IsDirectory, entries[1].Size));
        Assert.Equal(DateTime.MinValue, entries[1].LastModified);
    }

    [Fact]
    public void FileSizesAndCommandsAreFormattedAndMatched()
    {
        // Pinned to the invariant culture so the decimal separator in 1.5 KB does not depend on
        // the machine's settings.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("DIR", MessageUtilities.FormatFileSize(-1));
        Assert.Equal("500 B", MessageUtilities.FormatFileSize(500));
        // 1536 / 1024 = 1.5 gives 1.5 KB; 1048576 is exactly 1024 × 1024, so it prints as 1 MB
        // with no decimals.
        Assert.Equal("1.5 KB", MessageUtilities.FormatFileSize(1536));
        Assert.Equal("1 MB", MessageUtilities.FormatFileSize(1048576));

        // Matching ignores case and accepts a message that starts with the command followed by a
        // dash suffix; a null message never matches.
        Assert.True(MessageUtilities.MatchesCommand("PING-42", "ping"));
        Assert.False(MessageUtilities.MatchesCommand("LIST", "RETR"));
        Assert.False(MessageUtilities.MatchesCommand(null, "PING"));
    }

    [Fact]
    public void QueueNamesAreSanitized()
    {
        // Lower-cased, the space becomes a dash and the trailing punctuation is dropped; both
        // leading amq. prefixes are stripped.
        Assert.Equal("my-app", QueueNaming.Sanitize("My App!!"));
        Assert.Equal("orders", QueueNaming.Sanitize("amq.amq.orders"));
        Assert.Equal("", QueueNaming.Sanitize("  "));
        // Cut to 64 characters, with no separator left at the cut.
        Assert.Equal(new string('a', 63), QueueNaming.Sanitize(new string('a', 63) + "-" + new string('b', 10)));
        // The built name is the sanitized base, the rpc segment and eight lowercase hex
        // characters, as the regex requires.
        Assert.Matches("^billing\\.rpc\\.[0-9a-f]{8}$", QueueNaming.BuildQueueName("Billing", QueueNaming.Rpc));
    }

    [Fact]
    public void PathsThatEscapeTheFilesRootAreRefused()
    {
        // Relative paths inside the root pass, while a parent escape, a drive path, a double-slash
        // share path and a blank path are refused.
        Assert.True(PathValidator.IsSafePath("docs/a.txt"));
        Assert.False(PathValidator.IsSafePath("docs/../../etc/passwd"));
        Assert.False(PathValidator.IsSafePath("C:\\Windows"));
        Assert.False(PathValidator.IsSafePath("//server/share"));
        Assert.False(PathValidator.IsSafePath(" "));

        // A leading slash on the second part is kept under the root rather than taken as absolute,
        // and a parent escape returns null instead of a path.
        Assert.Equal(Path.Combine("/files", "docs", "a.txt"), PathValidator.CombineSafely("/files", "/docs/a.txt"));
        Assert.Null(PathValidator.CombineSafely("/files", "../a.txt"));
    }
}

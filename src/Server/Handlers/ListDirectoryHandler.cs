/*
 * Answers a directory-listing request whose body is a UTF-8 path relative to the base folder. The
 * path is trimmed, refused when blank, combined with the base through PathValidator, and checked
 * to be an existing folder. Each of these failures goes back as a single error reply. Otherwise
 * each entry becomes one comma-separated line, and the whole text goes out through the base
 * class's chunked text reply, closed by the end-of-list termination message. Every error except a
 * missing folder carries the file-read-error prefix, which the tests match.
 */
namespace SecureConnect.Server.Handlers;

using System.Globalization;
using System.Text;
using SecureConnect.Core;

/// <summary>
/// Handles LIST commands for listing directories on the server.
/// </summary>
public class ListDirectoryHandler : ChunkedCommandHandler
{
    /// <summary>
    /// Root that every requested path is combined with; the constructor refuses only null, not a
    /// folder that does not exist.
    /// </summary>
    private readonly string _baseDirectory;

    /// <summary>
    /// Initializes a new instance of the <see cref="ListDirectoryHandler"/> class.
    /// </summary>
    /// <param name="baseDirectory">The base directory for file operations.</param>
    public ListDirectoryHandler(string baseDirectory)
    {
        _baseDirectory = baseDirectory ?? throw new ArgumentNullException(nameof(baseDirectory));
    }

    /// <summary>
    /// Handles the LIST command: one line per entry, <c>name,DIR,time</c> for a folder and <c>name,size,time</c> for a file.
    /// </summary>
    public async Task HandleAsync(RabbitMQ.Client.IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default)
    {
        try
        {
            // Trimming drops surrounding spaces and newlines, so a body of only whitespace becomes
            // empty and is refused by the next check.
            var relativePath = Encoding.UTF8.GetString(data).Trim();

            if (string.IsNullOrWhiteSpace(relativePath))
            {
                await SendErrorResponseAsync(channel, context, $"{ProtocolConstants.ErrorMessages.FileReadError}: {ProtocolConstants.ErrorMessages.InvalidPath}", cancellationToken);
                return;
            }

            // A null result is treated as the path leaving the base folder, as "../.." does in the
            // tests.
            var fullPath = PathValidator.CombineSafely(_baseDirectory, relativePath);
            if (fullPath == null)
            {
                await SendErrorResponseAsync(channel, context, $"{ProtocolConstants.ErrorMessages.FileReadError}: {ProtocolConstants.ErrorMessages.PathTraversalDetected}", cancellationToken);
                return;
            }

            // This is false for a path that names a file as well, so a file path is answered with
            // folder-not-found.
            if (!Directory.Exists(fullPath))
            {
                await SendErrorResponseAsync(channel, context, ProtocolConstants.ErrorMessages.FolderNotFound, cancellationToken);
                return;
            }

            var listing = new StringBuilder();
            // Entries come in whatever order the file system enumerates them; nothing here sorts
            // them.
            foreach (var entry in new DirectoryInfo(fullPath).EnumerateFileSystemInfos())
            {
                // A file gives its length in bytes in invariant digits, for example "5" for a file
                // holding "hello"; a folder gives the marker DIR.
                var typeOrSize = entry is FileInfo file ? file.Length.ToString(CultureInfo.InvariantCulture) : "DIR";
                // Round-trip format, which DateTime.TryParse reads back in any culture.
                var time = entry.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture);
                // Every line, the last included, ends in '\n', so an empty folder yields an empty
                // string.
                listing.Append(entry.Name).Append(',').Append(typeOrSize).Append(',').Append(time).Append('\n');
            }

            await SendChunkedTextResponseAsync(channel, context, listing.ToString(), ProtocolConstants.TerminationMessages.EndOfList, cancellationToken: cancellationToken);
        }
        catch (UnauthorizedAccessException)
        {
            // The enumeration runs inside the try block, so a permission failure raised while
            // looping over entries also lands here.
            await SendErrorResponseAsync(channel, context, $"{ProtocolConstants.ErrorMessages.FileReadError}: {ProtocolConstants.ErrorMessages.AccessDenied}", cancellationToken);
        }
        catch (Exception ex)
        {
            // Any other failure sends its exception text after the prefix, which can tell the
            // client something about the server's file system.
            await SendErrorResponseAsync(channel, context, $"{ProtocolConstants.ErrorMessages.FileReadError}: {ex.Message}", cancellationToken);
        }
    }
}

/*
 * Computes a hex digest of one file under a fixed base directory. The body is UTF-8 JSON carrying
 * the relative path and an algorithm name. The path is validated and checked for existence, then
 * the file is streamed through the chosen hash. Success replies with a serialized HashResult
 * through the chunked text sender. Failures go out as a single plain-text message marked with the
 * termination sequence, so clients receive two different reply shapes.
 */
namespace SecureConnect.Server.Handlers;

using System.Text.Json;
using System.Security.Cryptography;
using SecureConnect.Core;
using SecureConnect.Models;

/// <summary>
/// Handles HASH commands for calculating file hashes on the server.
/// </summary>
public class HashFileHandler : ChunkedCommandHandler
{
    private readonly string _baseDirectory;

    /// <summary>
    /// Initializes a new instance of the <see cref="HashFileHandler"/> class.
    /// </summary>
    /// <param name="baseDirectory">The base directory for file operations.</param>
    public HashFileHandler(string baseDirectory)
    {
        _baseDirectory = baseDirectory ?? throw new ArgumentNullException(nameof(baseDirectory));
    }

    /// <summary>
    /// Handles the HASH command.
    /// </summary>
    public async Task HandleAsync(RabbitMQ.Client.IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default)
    {
        try
        {
            var json = System.Text.Encoding.UTF8.GetString(data);
            var request = JsonSerializer.Deserialize<HashRequest>(json);

            // A JSON null body gives a null request. Malformed JSON throws and is reported by the
            // catch below.
            if (request == null || string.IsNullOrWhiteSpace(request.FilePath))
            {
                await SendErrorResponseAsync(channel, context, "Invalid path", cancellationToken);
                return;
            }

            // SECURITY: Validate path to prevent path traversal attacks
            var fullPath = PathValidator.CombineSafely(_baseDirectory, request.FilePath);
            if (fullPath == null)
            {
                await SendErrorResponseAsync(channel, context, "Path traversal detected", cancellationToken);
                return;
            }
            if (!File.Exists(fullPath))
            {
                await SendErrorResponseAsync(channel, context, "File not found", cancellationToken);
                return;
            }

            // The reported FileSize comes from this FileInfo, read separately from the stream that
            // is hashed.
            var fileInfo = new FileInfo(fullPath);
            var hash = await CalculateFileHashAsync(fullPath, request.Algorithm, cancellationToken);
            var hashResult = new HashResult
            {
                FilePath = request.FilePath,
                // An algorithm the switch below does not know is hashed, and so named, as SHA256.
                Algorithm = request.Algorithm.ToUpperInvariant() is "MD5" or "SHA1" or "SHA256" or "SHA512" ? request.Algorithm : "SHA256",
                Hash = hash,
                FileSize = fileInfo.Length
            };

            var result = JsonSerializer.Serialize(hashResult);
            await SendChunkedTextResponseAsync(channel, context, result, "End of hash", cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            // Covers JSON errors as well as I/O errors from opening or reading the file, all
            // labelled as file read errors.
            await SendErrorResponseAsync(channel, context, $"File read error: {ex.Message}", cancellationToken);
        }
    }

    private static async Task<string> CalculateFileHashAsync(string filePath, string algorithm, CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(filePath);

        // Matching is on the upper-cased name, so "sha512" and "Sha512" both select SHA512.
        HashAlgorithm hasher = algorithm.ToUpperInvariant() switch
        {
            "MD5" => MD5.Create(),
            "SHA1" => SHA1.Create(),
            "SHA256" => SHA256.Create(),
            "SHA512" => SHA512.Create(),
            _ => SHA256.Create() // Default
        };

        using (hasher)
        {
            var hashBytes = await hasher.ComputeHashAsyncCompat(stream, cancellationToken);
            // BitConverter gives upper-case hex pairs joined by dashes, so bytes AB 01 become
            // "AB-01" and then "ab01". A SHA256 digest ends as 64 lower-case hex characters.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
    }
}

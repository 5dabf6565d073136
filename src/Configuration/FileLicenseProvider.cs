/*
 * Reads a license payload from a JSON file, keeps it for 60 seconds, and reads the token's expiry
 * time from the kept copy. GetLicenseAsync fills the cache and GetTokenValidityDuration only reads
 * it, so the duration is null until a load has succeeded. ClearCache empties the cache so the next
 * GetLicenseAsync reads the file again. All three methods set or test the cache fields under one
 * lock.
 */
using System.Text.Json;
using SecureConnect.Models;

namespace SecureConnect.Configuration;

/// <summary>
/// Loads license payload from a JSON file on disk.
/// Suitable for development and simple deployment environments.
/// </summary>
public class FileLicenseProvider : ILicenseProvider
{
    private readonly string _filePath;
    private LicensePayload? _cachedPayload;
    private DateTime? _cachedAt;
    private readonly object _lock = new();

    public FileLicenseProvider(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

        // Relative paths resolve against the application's base directory, not the working
        // directory, so "license.json" becomes BaseDirectory/license.json.
        _filePath = Path.IsPathRooted(filePath)
            ? filePath
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath);
    }

    /// <summary>
    /// Retrieves the license payload from the configured file.
    /// </summary>
    public async Task<LicensePayload> GetLicenseAsync(CancellationToken cancellationToken = default)
    {
        // Check cached payload
        lock (_lock)
        {
            // The cache is used only when both fields are set and the load is under 60 seconds
            // old: a payload cached 59 seconds ago is returned, one cached 60 seconds ago triggers
            // a fresh file read.
            if (_cachedPayload != null && _cachedAt.HasValue)
            {
                // Cache for 60 seconds
                if ((DateTime.UtcNow - _cachedAt.Value).TotalSeconds < 60)
                    return _cachedPayload;
            }
        }

        // Read and parse file
        if (!File.Exists(_filePath))
            throw new FileNotFoundException($"License file not found: {_filePath}");

        string jsonContent;
        try
        {
            jsonContent = await File.ReadAllTextAsync(_filePath, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped so callers can tell it apart from read
            // failures, which are wrapped with the path.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to read license file: {_filePath}", ex);
        }

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var payload = JsonSerializer.Deserialize<LicensePayload>(jsonContent, options);

        // Deserialize gives null only for a JSON null literal; empty or malformed text already
        // throws JsonException on the line above.
        if (payload == null)
            throw new InvalidOperationException("License payload file is empty or invalid JSON");

        // Cache the result
        lock (_lock)
        {
            // The cache is only written after a successful parse, so a failed read leaves any
            // earlier payload in place.
            _cachedPayload = payload;
            _cachedAt = DateTime.UtcNow;
        }

        return payload;
    }

    /// <summary>
    /// Gets the token validity duration from the cached license payload.
    /// </summary>
    public TimeSpan? GetTokenValidityDuration()
    {
        lock (_lock)
        {
            if (_cachedPayload == null)
                return null;
        }

        try
        {
            // The token is expected to have three dot-separated parts, the middle one holding the
            // claims.
            var parts = _cachedPayload.Token.Split('.');
            if (parts.Length != 3)
                return null;

            var payload = parts[1];
            // A 10-character segment has length & 3 = 2, so two '=' are added; a remainder of 1
            // cannot be valid base64, FromBase64String throws, and the catch returns null.
            var padded = PadBase64(payload);
            var decodedBytes = Convert.FromBase64String(padded);
            using var doc = JsonDocument.Parse(decodedBytes);
            
            if (doc.RootElement.TryGetProperty("exp", out var expElement) && 
                expElement.TryGetInt64(out var expUnix))
            {
                var expiryDateTime = DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime;
                // The result is not clamped, so it turns negative once "exp" has passed.
                return expiryDateTime - DateTime.UtcNow;
            }
        }
        catch
        {
            // Ignore parsing errors
        }
        // Also reached when the claims have no integer "exp".
        return null;
    }

    /// <summary>
    /// Clears the cached license payload, forcing a reload from file on next access.
    /// </summary>
    public void ClearCache()
    {
        lock (_lock)
        {
            _cachedPayload = null;
            _cachedAt = null;
        }
    }

    private static string PadBase64(string base64)
    {
        base64 = base64.Replace('-', '+').Replace('_', '/');
        int mod4 = (int)(base64.Length & 3);
        return mod4 > 0 ? base64 + new string('=', 4 - mod4) : base64;
    }
}

using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SecureConnect.Core;

/// <summary>
/// Compatibility extensions for .NET 10.0
/// </summary>
internal static class CompatibilityExtensions
{
    /// <summary>
    /// Compatibility method for ComputeHashAsync
    /// </summary>
    public static async Task<byte[]> ComputeHashAsyncCompat(this HashAlgorithm hashAlgorithm, Stream stream, CancellationToken cancellationToken)
    {
        // Thin wrappers that forward directly to the built-in async APIs with the same
        // cancellation token.
        return await hashAlgorithm.ComputeHashAsync(stream, cancellationToken);
    }

    /// <summary>
    /// Compatibility method for ReadAllBytesAsync
    /// </summary>
    public static async Task<byte[]> ReadAllBytesAsyncCompat(string path, CancellationToken cancellationToken)
    {
        return await File.ReadAllBytesAsync(path, cancellationToken);
    }

    /// <summary>
    /// Compatibility method for WriteAllBytesAsync
    /// </summary>
    public static async Task WriteAllBytesAsyncCompat(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        // Creates or overwrites the target file; parent folders must already exist.
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
    }
}

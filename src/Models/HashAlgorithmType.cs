namespace SecureConnect.Models;

/// <summary>
/// Specifies the hash algorithm for file integrity checks.
/// </summary>
public enum HashAlgorithmType
{
    /// <summary>
    /// Member order fixes the numeric values; reordering changes what a stored or sent number
    /// means.
    /// </summary>
    MD5,
    SHA1,
    SHA256,
    SHA512
}

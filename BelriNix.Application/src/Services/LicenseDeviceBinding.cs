/*
 * A device binding is the lowercase hex SHA-256 of a bearer's UTF-8 bytes, so it is always 64
 * characters. Matches recomputes it and compares in fixed time, returning false instead of
 * throwing on malformed input.
 */
using System.Security.Cryptography;
using System.Text;

namespace BelriNix.Application.Services;

public static class LicenseDeviceBinding
{
    public static string Compute(string bearer)
    {
        if (string.IsNullOrWhiteSpace(bearer) || bearer.Any(char.IsWhiteSpace))
            throw new ArgumentException("Device bearer is invalid.", nameof(bearer));

        var bytes = Encoding.UTF8.GetBytes(bearer);

        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
        finally
        {
            // The bearer bytes are cleared even when hashing throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public static bool Matches(string bearer, string? binding)
    {
        // Only 64-character values without upper-case letters can equal Compute's output, and this
        // also gives FixedTimeEquals inputs of equal length.
        if (binding is null || binding.Length != 64 || !string.Equals(binding, binding.ToLowerInvariant(), StringComparison.Ordinal))
            return false;

        string local;
        try { local = Compute(bearer); }
        catch (ArgumentException) { return false; }

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(local),
            Encoding.ASCII.GetBytes(binding));
    }
}

/*
 * Builds the exact bytes to sign or verify for a license response: seven fields joined with
 * newlines in a fixed order, with a null Reason written as empty, encoded as UTF-8.
 */
using System.Text;
using BelriNix.Application.Models;

namespace BelriNix.Application.Services;

public static class NetlifyLicenseSignaturePayload
{
    public static byte[] Canonicalize(NetlifyLicenseResponse response)
    {
        var value = string.Join('\n',
            response.InstallationId,
            response.Status,
            response.Reason ?? "",
            response.UpdatedAtUtc,
            response.IssuedAtUtc,
            response.ExpiresAtUtc,
            response.KeyId);
        return Encoding.UTF8.GetBytes(value);
    }
}

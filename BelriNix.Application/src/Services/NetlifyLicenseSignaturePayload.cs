/*
 * Turns a license response into a canonical byte sequence: eight fields in fixed order,
 * newline-separated and UTF-8 encoded. A missing reason becomes empty text, and changing the order
 * or separator changes the bytes.
 */
using System.Text;
using BelriNix.Application.Models;

namespace BelriNix.Application.Services;

public static class NetlifyLicenseSignaturePayload
{
    public static byte[] Canonicalize(NetlifyLicenseResponse response)
    {
        var text = string.Join('\n',
            response.InstallationId,
            response.Status,
            response.Reason ?? "",
            response.UpdatedAtUtc,
            response.IssuedAtUtc,
            response.ExpiresAtUtc,
            response.KeyId,
            response.DeviceBinding);

        return Encoding.UTF8.GetBytes(text);
    }
}

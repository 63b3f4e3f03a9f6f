namespace BelriNix.Application.Models;

/// <summary>
/// Valores válidos de licenses.status na API Netlify.
/// </summary>
public static class NetlifyLicenseStatusValues
{
    /// <summary>
    /// These strings must match the values the API uses exactly, including upper case.
    /// </summary>
    public const string Active = "ACTIVE";
    public const string Blocked = "BLOCKED";
}

/*
 * Builds the QR code link by setting the installation identifier, upper-cased, as the only query
 * parameter on a fixed form address. An empty identifier is rejected.
 */
namespace BelriNix.Application.Services;

public static class MessageQrCodeUrlBuilder
{
    public const string OfficialPublicFormBaseUrl = "https://www.forms-portal.example/mensagem/";

    public static string Build(Guid installationId)
    {
        if (installationId == Guid.Empty)
            throw new ArgumentException("InstallationId vazio.", nameof(installationId));

        var builder = new UriBuilder(OfficialPublicFormBaseUrl)
        {
            Query = $"installationId={Uri.EscapeDataString(installationId.ToString().ToUpperInvariant())}"
        };

        return builder.Uri.ToString();
    }
}

/*
 * Builds the HTTPS link for the message form by putting the installation ID, in upper case, into
 * the query string of a configurable base URL. An empty ID, a blank base or a non-HTTPS scheme
 * throws ArgumentException.
 */
using System;

namespace BelriNix.Application.Services;

public static class MessageQrCodeUrlBuilder
{
    public const string OfficialPublicFormBaseUrl = "https://www.forms.example/mensagem/";

    public static string Build(Guid installationId, string publicFormBaseUrl = OfficialPublicFormBaseUrl)
    {
        if (installationId == Guid.Empty) throw new ArgumentException("InstallationId vazio.", nameof(installationId));
        if (string.IsNullOrWhiteSpace(publicFormBaseUrl))
            throw new ArgumentException("URL base do formulário de mensagens não configurada.", nameof(publicFormBaseUrl));

        var uri = new UriBuilder(publicFormBaseUrl);
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("A URL base do formulário de mensagens deve ser HTTPS.", nameof(publicFormBaseUrl));
        // Assigning Query replaces any query string already present in the base URL instead of
        // appending to it.
        uri.Query = "installationId=" + Uri.EscapeDataString(installationId.ToString().ToUpperInvariant());
        return uri.Uri.ToString();
    }
}

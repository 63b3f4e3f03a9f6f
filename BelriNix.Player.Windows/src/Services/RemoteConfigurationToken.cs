/*
 * Maps five general-settings sections into remote configuration shapes, serializes them together
 * as JSON and returns the lowercase hex SHA-256 of that text as a change token.
 */
using BelriNix.Application.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelriNix.Player.Windows.Services;

public static class RemoteConfigurationToken
{
    public static string Create(LocalGeneralSettings general)
    {
        // A missing section is replaced by a default instance before mapping, so it still
        // contributes a field to the hashed JSON.
        var qr = RemoteQrConfiguration.FromModel(general.QrCode ?? new QrCodeSettings());
        var logo = RemoteLogoConfiguration.FromModel(general.LogoPresentation ?? new LogoPresentationSettings());
        var message = RemoteMessageConfiguration.FromModel(general.MessagePresentation ?? new MessagePresentationSettings());
        var ledOutput = RemoteLedOutputSettings.FromModel(general.LedOutput ?? new LedOutputProfile());
        var templateWindow = RemoteTemplateWindowSettings.FromModel(general.TemplateWindow ?? TemplateWindowSettings.Default);
        var payload = JsonSerializer.Serialize(new { qr, logo, message, ledOutput, templateWindow });
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

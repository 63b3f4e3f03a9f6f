/*
 * Groups the remote QR code, logo and message configuration, and checks them against the local
 * general settings.
 */
namespace BelriNix.Application.Models;

public sealed record RemotePersonalizationConfiguration(
    RemoteQrConfiguration QrCode,
    RemoteLogoConfiguration Logo,
    RemoteMessageConfiguration Message)
{
    /// <summary>
    /// Each ApplyTo result is discarded, so this changes nothing and only runs the validation in
    /// each ApplyTo.
    /// </summary>
    public void Validate(LocalGeneralSettings current)
    {
        // When a local section is null, a hard-coded default serves as the merge base.
        QrCode.ApplyTo(current.QrCode ?? new QrCodeSettings(false, QrCodeSettings.DefaultSize, "BottomRight", 24, 24, "", 0.72, 0.58, 100, true, "Escaneie o QR Code e envie sua mensagem para o telão.", "#06183B", "#FFFFFF", 24, 10));
        Logo.ApplyTo(current.LogoPresentation ?? new LogoPresentationSettings("complete", LogoPositionMode.TopRight, 0.85, 0.12, 18, 80, LogoMovementType.None, "Normal", "Automática", LogoEffectType.None, 4, "Sempre", 0, 0, true));
        Message.ApplyTo(current.MessagePresentation ?? new MessagePresentationSettings("Centro da tela", 0.15, 0.35, 70, "Centro da tela", 0.3, 0.2, 40, 100, 12, "Elegante", "Fade", "Fade", "#06183B", "#FFFFFF", "#EF2E3A", 88, 18, 24));
    }
}

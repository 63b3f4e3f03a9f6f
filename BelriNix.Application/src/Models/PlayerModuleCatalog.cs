
/*
 * Maps player modules to Portuguese labels for display and exposes a fixed list of core modules.
 */
namespace BelriNix.Application.Models;

public static class PlayerModuleCatalog
{
    /// <summary>
    /// Any value not matched, such as an integer cast outside the named members, falls back to
    /// ToString, which gives the member name or the bare number.
    /// </summary>
    public static string DisplayName(PlayerModule module) => module switch
    {
        PlayerModule.LocalMedia => "Mídia local",
        PlayerModule.WebVideo => "Vídeo e conteúdo web",
        PlayerModule.LiveTv => "TV ao vivo",
        PlayerModule.Campaigns => "Campanhas",
        PlayerModule.DigitalSignage => "Sinalização digital",
        PlayerModule.PublicMessages => "Interações e mensagens",
        PlayerModule.Scheduling => "Programação",
        PlayerModule.RemoteContent => "Conteúdo remoto",
        PlayerModule.RemoteSupport => "Suporte remoto",
        PlayerModule.Analytics => "Relatórios e indicadores",
        PlayerModule.AutomaticUpdates => "Atualizações automáticas",
        _ => module.ToString(),
    };

    /// <summary>
    /// Built once by the property initializer, so every caller shares one list of five modules,
    /// leaving out live TV, messages, remote content, remote support, analytics and updates.
    /// </summary>
    public static IReadOnlyList<PlayerModule> CoreModules { get; } =
    [
        PlayerModule.LocalMedia,
        PlayerModule.WebVideo,
        PlayerModule.Campaigns,
        PlayerModule.DigitalSignage,
        PlayerModule.Scheduling,
    ];
}

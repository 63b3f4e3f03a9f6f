/*
 * Collects everything the admin view models need from the window side behind one contract. This
 * covers read-only screen state (running, muted, active source, the YouTube video, playlist and
 * index on screen, playback authority), screen lifecycle calls (start for a source, sponsors or
 * IPTV, hide IPTV, stop, apply a configuration or YouTube content), display synchronisation, and
 * test runs of sponsors, templates and partner logos. It also covers previews and modal UI:
 * messages, destructive-action confirmation, pickers that return a nullable path, and CSV and PDF
 * saves that return a bool.
 */
using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Player.Windows.Services;

/// <summary>
/// What the admin view models ask of the window side: the screen window, dialogs and file pickers.
/// AdminInteractionService implements it.
/// </summary>
public interface IAdminInteractionService
{
    bool IsScreenRunning { get; }
    bool IsScreenMuted { get; }
    ScreenSource? ActiveScreenSource { get; }
    string? CurrentYouTubeVideoIdOnScreen { get; }
    string? CurrentYouTubePlaylistIdOnScreen { get; }
    int? CurrentYouTubePlaylistIndexOnScreen { get; }
    PlaybackAuthority PlaybackAuthority { get; }
    bool CanStartScreenFor(ScreenSource source);
    Task StartScreenAsync(PublishedPlayerConfiguration configuration);
    Task StartSponsorsScreenAsync(PublishedPlayerConfiguration configuration);
    /// <summary>
    /// Starting IPTV takes the caller's LibVLCSharp MediaPlayer and a mute callback that receives a
    /// bool. It is the one start call that returns a bool and accepts a cancellation token.
    /// </summary>
    Task<bool> StartIptvScreenAsync(PublishedPlayerConfiguration configuration, LibVLCSharp.Shared.MediaPlayer mediaPlayer, Func<bool, Task> setMuted, CancellationToken token = default);
    Task HideIptvFromScreenAsync(CancellationToken token = default);
    Task StopScreenAsync();
    Task ApplyScreenAsync(PublishedPlayerConfiguration configuration);
    Task ApplyYouTubeContentAsync(PublishedPlayerConfiguration configuration);
    Task SetScreenMutedAsync(bool muted, CancellationToken token = default);
    Task SynchronizeDisplayAsync(SharedPlaybackState state, CancellationToken token = default);
    Task<double> GetCurrentYouTubePositionOnScreenAsync(CancellationToken token = default);
    PlaybackSequenceStamp ClaimYouTubeOperatorAuthority();
    void SetUpcomingYouTubeVideos(IReadOnlyList<string> videoIds);
    Task ShowSpecialMessageAsync(SpecialScreenMessage message);
    Task SaveMessageDraftAsync(SpecialScreenMessage message);
    Task TestSponsorAsync(LocalSponsorItem sponsor);
    Task TestTemplateAsync(LocalTemplateItem template);
    Task<bool> TestPartnerLogoAsync(Guid logoId, CancellationToken token = default);
    ScreenPreviewSnapshot GetPreviewSnapshot();
    void ShowExpandedPreview(ScreenPreviewSnapshot snapshot);
    void ShowQrCodePreview(string url, int sizePixels);
    void ShowAbout();
    void OpenExternal(string url);
    void ShowMessage(string message, bool isError = false);
    bool ConfirmDestructiveAction(string title, string message);
    string? PickSponsorVideo();
    string? PickLogo();
    string? PickPhoto();
    string? PickBroadcastTemplate();
    bool SaveCsv(string suggestedName, string content);
    /// <summary>
    /// SavePdf takes finished bytes, such as those PlaybackPdfReport.Build returns, while SaveCsv
    /// takes text.
    /// </summary>
    bool SavePdf(string suggestedName, byte[] content);
}

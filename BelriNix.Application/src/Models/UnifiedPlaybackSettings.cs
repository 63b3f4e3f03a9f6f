/*
 * Playback timing settings: the constants fix cycle and template durations,
 * ResolveTemplatesPerCycle caps how many templates one cycle shows, and Validate range-checks the
 * two configurable values.
 */
namespace BelriNix.Application.Models;

public sealed record UnifiedPlaybackSettings(
    bool Enabled = false,
    int VideoIntervalSeconds = 110,
    int TemplatesBetweenVideos = 10)
{
    public const int SponsorDurationSeconds = 20;
    public const int NormalTransmissionBeforeTemplatesSeconds = 30;
    public const int NormalTransmissionAfterTemplatesSeconds = 10;
    public const int GapAfterSponsorSeconds = 110;
    /// <summary>
    /// Equals SponsorDurationSeconds plus GapAfterSponsorSeconds, that is 20 + 110.
    /// </summary>
    public const int CycleSeconds = 130;
    public const int TemplateDurationSeconds = 7;
    public const int TemplateExitMilliseconds = 1300;
    public const int MaximumTemplatesPerCycle = 10;

    public int ResolveTemplatesPerCycle(int availableTemplates)
    {
        // A negative count becomes 0, then the smallest of the available count,
        // TemplatesBetweenVideos and 10 wins; for example, 25 available with a setting of 12
        // yields 10.
        return Math.Min(MaximumTemplatesPerCycle, Math.Min(TemplatesBetweenVideos, Math.Max(0, availableTemplates)));
    }

    public UnifiedPlaybackSettings Validate()
    {
        if (VideoIntervalSeconds is < 60 or > 3600)
        {
            throw new ArgumentOutOfRangeException(nameof(VideoIntervalSeconds), "O intervalo entre vídeos deve ficar entre 60 e 3600 segundos.");
        }

        // Up to 12 is accepted here, while ResolveTemplatesPerCycle never returns more than 10.
        if (TemplatesBetweenVideos is < 0 or > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(TemplatesBetweenVideos), "A quantidade de templates deve ficar entre 0 e 12.");
        }

        return this;
    }
}

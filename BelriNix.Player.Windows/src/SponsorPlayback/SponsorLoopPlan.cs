using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Domain.Entities;

namespace BelriNix.Player.Windows.SponsorPlayback;

/// <summary>
/// Decides what the screen shows next, without touching WPF: which sponsor's turn it is and which
/// templates are due. Both go through their lists in saved order, starting over after the last.
/// </summary>
public sealed class SponsorLoopPlan(PublishedPlayerConfiguration configuration, DateTimeOffset templateClockStart)
{
    private Guid? _lastSponsorId;
    private Guid? _lastTemplateId;
    private DateTimeOffset _lastTemplatesAt = templateClockStart;

    /// <summary>Replacing it keeps the turn: the next sponsor and template follow the last shown.</summary>
    public PublishedPlayerConfiguration Configuration { get; set; } = configuration;

    private UnifiedPlaybackSettings? Unified => Configuration.General.UnifiedPlayback is { Enabled: true } unified ? unified : null;

    /// <summary>How long each template stays: 7 s under unified playback, else the general setting.</summary>
    public TimeSpan TemplateDuration => TimeSpan.FromSeconds(Unified is null
        ? Configuration.General.TemplateDisplaySeconds
        : UnifiedPlaybackSettings.TemplateDurationSeconds);

    /// <summary>
    /// The sponsor whose turn it is among those eligible at <paramref name="now"/> (SponsorScheduleFactory
    /// sets their order, duration and the gap after them); null when none is eligible.
    /// </summary>
    public (LocalSponsorItem Item, SponsorVideo Video)? TakeNextSponsor(DateTime now)
    {
        var eligible = Configuration.Sponsors.Where(item => SponsorScheduleFactory.IsEligible(item, now)).ToArray();
        var videos = SponsorScheduleFactory.Create(Configuration with { Sponsors = eligible }).Videos;
        if (videos.Count == 0) return null;
        var video = videos[After(videos.Select(item => item.Id).ToList(), _lastSponsorId)];
        _lastSponsorId = video.Id;
        return (eligible.First(item => item.Id == video.Id), video);
    }

    /// <summary>
    /// The templates to show at <paramref name="now"/>. Under unified playback a block of
    /// ResolveTemplatesPerCycle(active templates) once VideoIntervalSeconds have passed since the
    /// last block; otherwise one template each general TemplateIntervalSeconds, none when that is 0.
    /// </summary>
    public IReadOnlyList<LocalTemplateItem> TakeTemplatesDue(DateTimeOffset now)
    {
        var active = (Configuration.Templates ?? []).Where(item => item.IsActive).OrderBy(item => item.SortOrder).ToArray();
        var interval = Unified?.VideoIntervalSeconds ?? Configuration.General.TemplateIntervalSeconds;
        var count = Unified?.ResolveTemplatesPerCycle(active.Length) ?? 1;
        if (active.Length == 0 || interval <= 0 || count == 0 || now - _lastTemplatesAt < TimeSpan.FromSeconds(interval)) return [];
        var first = After(active.Select(item => item.Id).ToList(), _lastTemplateId);
        var due = Enumerable.Range(first, count).Select(index => active[index % active.Length]).ToArray();
        _lastTemplateId = due[^1].Id;
        _lastTemplatesAt = now;
        return due;
    }

    /// <summary>The index after the last one shown, 0 when it is gone from the list or none was shown.</summary>
    private static int After(List<Guid> ids, Guid? last) => last is { } id ? (ids.IndexOf(id) + 1) % ids.Count : 0;
}

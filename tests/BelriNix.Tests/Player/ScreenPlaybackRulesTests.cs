/*
 * Checks the rules the playback screen follows. These cover the operator/screen handoff of
 * sequence stamps, which YouTube settings the screen accepts, how the loop plan rotates sponsors
 * and decides when templates are due, and how sponsor videos are capped, placed and size-checked.
 * The shared configuration helper lists templates out of saved order with one inactive, so the
 * order assertions prove the plan sorts and filters them.
 */
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Domain.Entities;
using BelriNix.Player.Windows.Services;
using BelriNix.Player.Windows.SponsorPlayback;
using BelriNix.Player.Windows.YouTube;

namespace BelriNix.Tests.Player;

public sealed class ScreenPlaybackRulesTests : IDisposable
{
    /// <summary>
    /// A fixed start lets the due-time assertions use exact offsets from it.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each test instance gets its own temp folder, which Dispose removes with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("belrinix-screen-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void The_operator_claims_playback_with_stamps_that_grow_within_each_screen_session()
    {
        var session = new PlaybackSynchronizationSession();
        var first = session.StartNewSession();

        Assert.Equal(PlaybackAuthority.Screen, session.Authority);
        // The first operator stamp moves authority from the screen to the operator, and numbering
        // starts at 1 within the session.
        Assert.Equal(new PlaybackSequenceStamp(first, 1), session.CreateOperatorStamp());
        Assert.Equal(new PlaybackSequenceStamp(first, 2), session.CreateOperatorStamp());
        Assert.Equal(PlaybackAuthority.Operator, session.Authority);
        session.YieldToScreen();
        Assert.Equal(PlaybackAuthority.Screen, session.Authority);
        // A new session gets a new id and numbering restarts at 1.
        var second = session.StartNewSession();
        Assert.NotEqual(first, second);
        Assert.Equal(new PlaybackSequenceStamp(second, 1), session.CreateOperatorStamp());
    }

    /// <summary>
    /// The cases refuse a playlist id given as a video, volume 101 and interval 20; only the first
    /// case is valid.
    /// </summary>
    [Theory]
    [InlineData("video", "dQw4w9WgXcQ", 50, 180, true)]
    [InlineData("video", "PL12345678", 50, 180, false)]
    [InlineData("playlist", "PL12345678", 101, 180, false)]
    [InlineData("video", "dQw4w9WgXcQ", 50, 20, false)]
    public void The_screen_loads_only_content_the_player_configuration_accepts(string type, string id, int volume, int interval, bool valid)
        => Assert.Equal(valid, new YouTubePlayerConfiguration(type, id, volume, interval, false, "C:/media").IsValid());

    [Fact]
    public void The_eligible_active_sponsors_take_turns_in_their_saved_order()
    {
        // Of the four sponsors, the inactive one and the one whose contract ended before the start
        // date are left out.
        var plan = new SponsorLoopPlan(Configuration(sponsors:
        [
            Sponsor("Padaria", 2), Sponsor("Oficina", 1), Sponsor("Inativo", 0, active: false),
            Sponsor("Vencido", 0, contractEnd: new DateOnly(2025, 1, 31))
        ]), Start);

        var turns = Enumerable.Range(0, 3).Select(_ => plan.TakeNextSponsor(Start.DateTime)!.Value).ToArray();

        // Order 1 ("Oficina") plays before order 2 ("Padaria"), and the third turn wraps back to
        // the first.
        Assert.Equal(["Oficina", "Padaria", "Oficina"], turns.Select(turn => turn.Item.Name));
        // The 15 seconds come from the sponsor's saved duration in the helper.
        Assert.Equal(TimeSpan.FromSeconds(15), turns[0].Video.Duration);
        // With no eligible sponsor there is no turn at all, not an empty one.
        Assert.Null(new SponsorLoopPlan(Configuration(sponsors: [Sponsor("Inativo", 0, active: false)]), Start).TakeNextSponsor(Start.DateTime));
    }

    [Fact]
    public void One_template_is_due_each_general_interval_in_saved_order_and_none_when_it_is_zero()
    {
        // Templates fall due every 60 seconds and each is shown for 9.
        var plan = new SponsorLoopPlan(Configuration(new LocalGeneralSettings(TemplateIntervalSeconds: 60, TemplateDisplaySeconds: 9)), Start);

        // At 59 s nothing is due; at 60 s the first template by saved order is; at 90 s it is
        // still too early; at 120 s the second follows, and at 180 s the rotation wraps to
        // "Primeiro". The inactive template never appears.
        Assert.Empty(plan.TakeTemplatesDue(Start.AddSeconds(59)));
        Assert.Equal("Primeiro", Assert.Single(plan.TakeTemplatesDue(Start.AddSeconds(60))).Name);
        Assert.Empty(plan.TakeTemplatesDue(Start.AddSeconds(90)));
        Assert.Equal("Segundo", Assert.Single(plan.TakeTemplatesDue(Start.AddSeconds(120))).Name);
        Assert.Equal("Primeiro", Assert.Single(plan.TakeTemplatesDue(Start.AddSeconds(180))).Name);
        Assert.Equal(TimeSpan.FromSeconds(9), plan.TemplateDuration);
        // Default general settings schedule no templates, even a full day later.
        Assert.Empty(new SponsorLoopPlan(Configuration(new LocalGeneralSettings()), Start).TakeTemplatesDue(Start.AddDays(1)));
    }

    [Fact]
    public void Unified_playback_shows_a_block_of_the_available_templates_each_video_interval()
    {
        var unified = new LocalGeneralSettings(UnifiedPlayback: new UnifiedPlaybackSettings(true, 110, 10));
        // Starting the plan at the earliest possible time makes the first block due at once.
        var plan = new SponsorLoopPlan(Configuration(unified), DateTimeOffset.MinValue);

        // In unified mode all active templates come as one block in saved order, not one per
        // interval.
        Assert.Equal(["Primeiro", "Segundo"], plan.TakeTemplatesDue(Start).Select(template => template.Name));
        Assert.Empty(plan.TakeTemplatesDue(Start.AddSeconds(100)));
        Assert.Equal(2, plan.TakeTemplatesDue(Start.AddSeconds(130)).Count);
        // In unified mode each template's time comes from the fixed constant rather than the
        // general display setting.
        Assert.Equal(TimeSpan.FromSeconds(UnifiedPlaybackSettings.TemplateDurationSeconds), plan.TemplateDuration);
    }

    [Fact]
    public void A_sponsor_runs_for_its_own_duration_or_the_default_and_never_past_the_cap()
    {
        // The arguments are the library folder, a 1024-byte file limit and a 20-second default
        // duration.
        var options = new SponsorPlaybackOptions(_folder, 1024, TimeSpan.FromSeconds(20));

        // A sponsor's own 15 s is kept, zero falls back to the 20 s default, and ten minutes is
        // cut to the cap.
        Assert.Equal(TimeSpan.FromSeconds(15), options.GetMaximumPlaybackDuration(TimeSpan.FromSeconds(15)));
        Assert.Equal(TimeSpan.FromSeconds(20), options.GetMaximumPlaybackDuration(TimeSpan.Zero));
        Assert.Equal(SponsorPlaybackOptions.PlaybackCap, options.GetMaximumPlaybackDuration(TimeSpan.FromMinutes(10)));
    }

    [Fact]
    public void A_sponsor_file_outside_the_library_or_over_the_size_limit_is_refused()
    {
        // The library is a subfolder, so the second file, written one level up, lies outside it.
        var library = Directory.CreateDirectory(Path.Combine(_folder, "media")).FullName;
        var inside = Path.Combine(library, "clip.mp4");
        var outside = Path.Combine(_folder, "clip.mp4");
        foreach (var path in new[] { inside, outside })
            File.WriteAllBytes(path, [0, 0, 0, 24, .. "ftypisom"u8, .. new byte[64]]);
        var options = new SponsorPlaybackOptions(library, 1024, TimeSpan.FromSeconds(10));
        SponsorVideo Video(string path) => new(Guid.NewGuid(), "Clip", path, TimeSpan.FromSeconds(10), new string('a', 64));

        Assert.Equal("SPONSOR_PATH_OUTSIDE_ROOT", new SponsorVideoValidator().Validate(Video(outside), options).ErrorCode);
        // A relative path climbing out with ".." is refused just like an absolute path outside the
        // library.
        Assert.Equal("SPONSOR_PATH_OUTSIDE_ROOT", new SponsorVideoValidator().Validate(Video("../clip.mp4"), options).ErrorCode);
        // The record copy lowers the limit to 16 bytes, which the 88-byte file inside the library
        // exceeds.
        Assert.Equal("SPONSOR_FILE_SIZE_INVALID", new SponsorVideoValidator().Validate(Video(inside), options with { MaximumFileSizeBytes = 16 }).ErrorCode);
    }

    /// <summary>
    /// Three templates with saved orders 2, 0 and 1; the one with order 0 is inactive, which is why
    /// the tests see "Primeiro" before "Segundo".
    /// </summary>
    private static PublishedPlayerConfiguration Configuration(LocalGeneralSettings? general = null, IReadOnlyList<LocalSponsorItem>? sponsors = null)
        => new(1, LocalYouTubeSettings.Default, general ?? new LocalGeneralSettings(), sponsors ?? [],
        [
            new LocalTemplateItem(Guid.NewGuid(), "Segundo", "segundo.png", 7, 0, true, 2),
            new LocalTemplateItem(Guid.NewGuid(), "Inativo", "inativo.png", 7, 0, false, 0),
            new LocalTemplateItem(Guid.NewGuid(), "Primeiro", "primeiro.png", 7, 0, true, 1)
        ]);

    /// <summary>
    /// Each sponsor has a 15-second duration and a 64-character hash; only name, order, active flag
    /// and contract end vary.
    /// </summary>
    private static LocalSponsorItem Sponsor(string name, int order, bool active = true, DateOnly? contractEnd = null)
        => new(Guid.NewGuid(), Guid.NewGuid(), name, name + ".mp4", name + ".mp4", new string('b', 64), 100, "mp4", 15, 60, active, order, "Pronto", ContractEnd: contractEnd);
}

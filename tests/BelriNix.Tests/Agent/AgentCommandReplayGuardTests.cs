/*
 * Tests for AgentCommandReplayGuard, which decides from the last command id and issue time whether
 * a support command may run, and which keeps that state in a JSON file. Begin moves a state to
 * executing and sets its watermark to the command's issue time. CanAccept refuses a repeated id or
 * an issue time that is not after the watermark. LoadAndMigrate reads the file back and gives a
 * state with no issue time a watermark.
 */
using BelriNix.Infrastructure.Online;

namespace BelriNix.Tests.Agent;

public sealed class AgentCommandReplayGuardTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each command gets a fresh random second field and expires five minutes after it is issued,
    /// so only the id and the issue time change between cases.
    /// </summary>
    private static SupportCommand Command(string id, DateTimeOffset issuedAt)
        => new(id, Guid.NewGuid().ToString(), "agent-diagnose", issuedAt, issuedAt.AddMinutes(5));

    [Fact]
    public void A_command_runs_once_and_a_replay_or_an_older_command_is_refused()
    {
        var state = AgentCommandReplayGuard.Begin(new AgentCommandState(null, "none", null), Command("a", Now));

        Assert.Equal(("a", "executing", Now), (state.CommandId, state.Status, state.LastIssuedAtUtc));
        // Id a is refused even with a later issue time. Id b at the watermark is refused, and
        // Begin throws for it one second earlier, so only a strictly newer issue time passes.
        Assert.False(AgentCommandReplayGuard.CanAccept(state.CommandId, state.LastIssuedAtUtc, Command("a", Now.AddMinutes(1))));
        Assert.False(AgentCommandReplayGuard.CanAccept(state.CommandId, state.LastIssuedAtUtc, Command("b", Now)));
        Assert.Throws<InvalidDataException>(() => AgentCommandReplayGuard.Begin(state, Command("b", Now.AddSeconds(-1))));
        Assert.True(AgentCommandReplayGuard.CanAccept(state.CommandId, state.LastIssuedAtUtc, Command("b", Now.AddSeconds(1))));
    }

    [Fact]
    public void The_saved_state_survives_a_reload()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "agent-result.json");
        var saved = new AgentCommandState("a", "applied", 512, Now);

        AgentCommandReplayGuard.Save(path, saved);

        // A state that already has an issue time comes back unchanged, even though the reload is
        // an hour later.
        Assert.Equal(saved, AgentCommandReplayGuard.LoadAndMigrate(path, Now.AddHours(1)));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void An_old_result_file_without_issue_time_migrates_with_a_watermark_of_now()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "agent-result.json");
        // The file has no issue-time field and was last written a day ago. The watermark after
        // migration is the load time passed in, not the file's write time.
        File.WriteAllText(path, """{"commandId":"old","status":"applied","diskFreeMb":100}""");
        File.SetLastWriteTimeUtc(path, Now.AddDays(-1).UtcDateTime);

        var migrated = AgentCommandReplayGuard.LoadAndMigrate(path, Now);

        Assert.Equal(new AgentCommandState("old", "applied", 100, Now), migrated);
        // A second load an hour later returns the same state, so the first migration's watermark
        // persists and does not move to the new time.
        Assert.Equal(migrated, AgentCommandReplayGuard.LoadAndMigrate(path, Now.AddHours(1)));
        // A command issued before the migrated watermark is refused.
        Assert.False(AgentCommandReplayGuard.CanAccept(migrated.CommandId, migrated.LastIssuedAtUtc, Command("new", Now.AddMinutes(-1))));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}

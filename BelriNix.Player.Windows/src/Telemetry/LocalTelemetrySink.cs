/*
 * Records sponsor and template playback events as JSON lines in a rotating local log and, when a
 * repository is supplied, also stores one playback record per completed, failed, interrupted or
 * manually tested run. Start times are kept per sponsor video id so that the matching terminal
 * call can compute a duration. A terminal call with no recorded start uses its own timestamp,
 * which gives zero seconds. Every WriteAsync overload ends in the timestamped version, which
 * checks disposal, takes a static gate shared by all instances, rotates the active file and
 * appends one line.
 */
using System.Text.Json;
using System.Diagnostics;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Infrastructure;
using BelriNix.Infrastructure.Persistence;
namespace BelriNix.Player.Windows.Telemetry;
/// <summary>
/// The active log rotates once it reaches 5 × 1024 × 1024 = 5,242,880 bytes, and at most five
/// archived files are kept.
/// </summary>
public sealed class LocalTelemetrySink:IPlaybackEventSink,ISponsorPlaybackRecordSink,IAsyncDisposable{const long MaximumLogFileBytes=5L*1024*1024;const int MaximumArchiveFiles=5;readonly string _directory;bool _disposed;readonly SqliteLocalMvpRepository? _repository;
 /// <summary>
 /// The correlation id is generated once per instance and written on each line, so lines from one
 /// sink can be grouped. The _started map is locked on itself because start and terminal calls may
 /// arrive concurrently.
 /// </summary>
 public LocalTelemetrySink(string? dataRoot=null,SqliteLocalMvpRepository? repository=null){_directory=System.IO.Path.Combine(dataRoot??ProductDataPaths.LocalRoot,"logs");_repository=repository;} public string LogDirectory=>_directory;readonly string _correlationId=Guid.NewGuid().ToString("N");readonly Dictionary<Guid,DateTimeOffset> _started=new();
 /// <summary>
 /// Overwrites any earlier start for the same id, so only the latest start is paired with the next
 /// terminal event.
 /// </summary>
 public Task SponsorStartedAsync(Guid sponsorVideoId,DateTimeOffset startedAt,CancellationToken cancellationToken){lock(_started)_started[sponsorVideoId]=startedAt;return WriteAsync("sponsor_started",new{sponsorVideoId,durationSeconds=(double?)null},startedAt,cancellationToken);}
 public async Task SponsorCompletedAsync(Guid sponsorVideoId,DateTimeOffset completedAt,CancellationToken cancellationToken)
 {
  DateTimeOffset started;
  // Removing the entry means a second completion for the same id falls back to completedAt and
  // reports 0 seconds.
  lock(_started){if(!_started.Remove(sponsorVideoId,out started))started=completedAt;}
  await WriteAsync("sponsor_completed",new{sponsorVideoId,seconds=(completedAt-started).TotalSeconds},completedAt,cancellationToken);
  if(_repository is null)return;
  var local=TimeZoneInfo.ConvertTime(completedAt,TimeZoneInfo.Local);
  // Local date and time come from completedAt converted to the machine's time zone. Duration is
  // truncated and floored at 0, so 12.9 s is stored as 12. A missing assembly version is stored as
  // "1.0.0".
  await _repository.AddPlaybackAsync(new SponsorPlaybackRecord(Guid.NewGuid(),sponsorVideoId,null,sponsorVideoId,Environment.MachineName,started,completedAt,DateOnly.FromDateTime(local.DateTime),TimeOnly.FromDateTime(local.DateTime),Math.Max(0,(int)(completedAt-started).TotalSeconds),"Completed",true,false,null,null,typeof(LocalTelemetrySink).Assembly.GetName().Version?.ToString()??"1.0.0",DateTimeOffset.UtcNow),cancellationToken);
 }
 public Task SponsorFailedAsync(Guid sponsorVideoId,DateTimeOffset occurredAt,string reason,CancellationToken cancellationToken)=>SaveTerminalPlaybackAsync(sponsorVideoId,occurredAt,"Failed",reason,cancellationToken);
 public Task SponsorInterruptedAsync(Guid sponsorVideoId,DateTimeOffset occurredAt,string reason,CancellationToken cancellationToken)=>SaveTerminalPlaybackAsync(sponsorVideoId,occurredAt,"Interrupted",reason,cancellationToken);
 /// <summary>
 /// Uses the caller's own start and finish times instead of the _started map, so a manual test
 /// neither needs nor consumes a recorded start.
 /// </summary>
 public async Task RecordManualTestAsync(Guid sponsorVideoId,Guid mediaId,DateTimeOffset startedAt,DateTimeOffset finishedAt,CancellationToken token)
 {
  await WriteAsync("sponsor_manual_test_completed",new{sponsorVideoId,mediaId},finishedAt,token);
  if(_repository is null)return;
  var local=TimeZoneInfo.ConvertTime(finishedAt,TimeZoneInfo.Local);
  await _repository.AddPlaybackAsync(new SponsorPlaybackRecord(Guid.NewGuid(),sponsorVideoId,null,mediaId,Environment.MachineName,startedAt,finishedAt,DateOnly.FromDateTime(local.DateTime),TimeOnly.FromDateTime(local.DateTime),Math.Max(0,(int)(finishedAt-startedAt).TotalSeconds),"ManualTest",true,true,null,null,typeof(LocalTelemetrySink).Assembly.GetName().Version?.ToString()??"1.0.0",DateTimeOffset.UtcNow),token);
 }
 public async Task RecordTemplatePlaybackAsync(Guid templateId,DateTimeOffset startedAt,DateTimeOffset finishedAt,bool wasManualTest,CancellationToken token=default)
 {
  await WriteAsync(wasManualTest?"template_manual_test_completed":"template_completed",new{templateId,seconds=(finishedAt-startedAt).TotalSeconds},finishedAt,token);
  // An empty template id is still logged but never stored.
  if(_repository is null||templateId==Guid.Empty)return;
  var local=TimeZoneInfo.ConvertTime(finishedAt,TimeZoneInfo.Local);
  // Unlike the sponsor records, the duration is rounded, so 12.6 s is stored as 13. The cast
  // selects the ITemplateItemRepository overload of AddPlaybackAsync for template records.
  await ((ITemplateItemRepository)_repository).AddPlaybackAsync(new TemplatePlaybackRecord(Guid.NewGuid(),templateId,Environment.MachineName,startedAt,finishedAt,DateOnly.FromDateTime(local.DateTime),TimeOnly.FromDateTime(local.DateTime),Math.Max(0,(int)Math.Round((finishedAt-startedAt).TotalSeconds)),wasManualTest,typeof(LocalTelemetrySink).Assembly.GetName().Version?.ToString()??"1.0.0",DateTimeOffset.UtcNow),token);
 }
 /// <summary>
 /// Shared by the failure and interruption paths. The event name becomes "sponsor_failed" or
 /// "sponsor_interrupted", and the stored record carries the status and reason.
 /// </summary>
 private async Task SaveTerminalPlaybackAsync(Guid sponsorVideoId,DateTimeOffset occurredAt,string status,string? reason,CancellationToken token)
 {
  DateTimeOffset started;
  lock(_started){if(!_started.Remove(sponsorVideoId,out started))started=occurredAt;}
  await WriteAsync("sponsor_"+status.ToLowerInvariant(),new{sponsorVideoId,reason},occurredAt,token);
  if(_repository is null)return;
  var local=TimeZoneInfo.ConvertTime(occurredAt,TimeZoneInfo.Local);
  await _repository.AddPlaybackAsync(new SponsorPlaybackRecord(Guid.NewGuid(),sponsorVideoId,null,sponsorVideoId,Environment.MachineName,started,occurredAt,DateOnly.FromDateTime(local.DateTime),TimeOnly.FromDateTime(local.DateTime),Math.Max(0,(int)(occurredAt-started).TotalSeconds),status,false,false,reason,null,typeof(LocalTelemetrySink).Assembly.GetName().Version?.ToString()??"1.0.0",DateTimeOffset.UtcNow),token);
 }
 /// <summary>
 /// Failure events are stamped with the current UTC time, not a caller-supplied time.
 /// </summary>
 public Task FailureAsync(string component,string code,CancellationToken cancellationToken)=>WriteAsync("failure",new{component,code},DateTimeOffset.UtcNow,cancellationToken);
 public Task WriteAsync(string eventName,object details,CancellationToken cancellationToken=default)=>WriteAsync(eventName,details,DateTimeOffset.UtcNow,cancellationToken);
 public async Task WriteAsync(string eventName,object details,DateTimeOffset timestamp,CancellationToken cancellationToken=default)
 {
  // Disposal is checked before waiting on the gate, so a sink already disposed throws without
  // touching the file.
  ObjectDisposedException.ThrowIf(_disposed,this);
  ArgumentException.ThrowIfNullOrWhiteSpace(eventName);ArgumentNullException.ThrowIfNull(details);
  // FileGate is static, so writes from every instance are serialized, including instances that log
  // to different directories.
  await FileGate.WaitAsync(cancellationToken).ConfigureAwait(false);
  try
  {
   Directory.CreateDirectory(_directory);
   var active=System.IO.Path.Combine(_directory,"player-current.jsonl");
   // Rotation happens before the append, so the line that crosses the limit stays in the old file
   // and the next write starts a new one.
   if(File.Exists(active)&&new FileInfo(active).Length>=MaximumLogFileBytes)
   {
    // The millisecond timestamp plus a GUID keeps archive names unique even if two rotations
    // happen in the same millisecond.
    var archive=System.IO.Path.Combine(_directory,$"player-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.jsonl");
    File.Move(active,archive,false);PruneArchives();
   }
   // The timestamp is normalized to UTC whatever its offset, so lines from different sources sort
   // consistently.
   var value=JsonSerializer.Serialize(new{at=timestamp.UtcDateTime,correlationId=_correlationId,eventName,details});
   await File.AppendAllTextAsync(active,value+Environment.NewLine,cancellationToken).ConfigureAwait(false);
  }
  finally{FileGate.Release();}
 }
 void PruneArchives(){
  try{
   // Keeps the five newest archives by last write time, using the name as a tie-break, and deletes
   // the rest. Deletion errors are traced as a warning instead of failing the write.
   foreach(var stale in new DirectoryInfo(_directory).EnumerateFiles("player-*.jsonl",SearchOption.TopDirectoryOnly).Where(file=>!string.Equals(file.Name,"player-current.jsonl",StringComparison.OrdinalIgnoreCase)).OrderByDescending(file=>file.LastWriteTimeUtc).ThenByDescending(file=>file.Name,StringComparer.Ordinal).Skip(MaximumArchiveFiles))
    stale.Delete();
  }catch(Exception error)when(error is IOException or UnauthorizedAccessException){System.Diagnostics.Trace.TraceWarning("LOCAL_TELEMETRY_RETENTION_FAILED: {0}",error.GetType().Name);} }
 /// <summary>
 /// Disposal only sets the flag that makes later WriteAsync calls throw.
 /// </summary>
 public ValueTask DisposeAsync(){_disposed=true;return ValueTask.CompletedTask;}static readonly SemaphoreSlim FileGate=new(1,1);
}

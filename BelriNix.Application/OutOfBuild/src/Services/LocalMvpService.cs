/*
 * Acts as the single entry point for the local sponsor, YouTube, general-settings, template,
 * playback and message stores, plus media import and conversion. Adding a sponsor imports the
 * source file, then either copies a still image or converts other media into the processed path,
 * and finally stores a record at the end of the sort order. Publishing reads the last published
 * configuration, gathers the ready sponsors and active templates whose files still exist, and
 * saves a new configuration with the next version number. The last four dependencies are optional:
 * message and template listing fall back to empty lists, while the other calls that need a missing
 * store throw InvalidOperationException. Duration and interval checks run before anything is
 * written.
 */
using BelriNix.Domain;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
namespace BelriNix.Application.Services;
public sealed class LocalMvpService
{
 /// <summary>
 /// The first six stores are required; logo import, playback records, templates and messages may be
 /// null and are checked at each use.
 /// </summary>
 private readonly ISponsorVideoRepository _sponsors;private readonly IYouTubeSettingsRepository _youtube;private readonly ILocalSettingsRepository _settings;private readonly IMediaImportService _import;private readonly IMediaConversionService _conversion;private readonly IMediaPathProvider _paths;private readonly ILogoImportService? _logoImport;private readonly IPlaybackRecordRepository? _playbacks;private readonly ITemplateItemRepository? _templates;private readonly ISpecialMessageRepository? _messages;
 public LocalMvpService(ISponsorVideoRepository sponsors,IYouTubeSettingsRepository youtube,ILocalSettingsRepository settings,IMediaImportService import,IMediaConversionService conversion,IMediaPathProvider paths,ILogoImportService? logoImport=null,IPlaybackRecordRepository? playbacks=null,ITemplateItemRepository? templates=null,ISpecialMessageRepository? messages=null)
 {_sponsors=sponsors;_youtube=youtube;_settings=settings;_import=import;_conversion=conversion;_paths=paths;_logoImport=logoImport;_playbacks=playbacks;_templates=templates;_messages=messages;}
 /// <summary>
 /// Builds a fresh monitoring service on every read, so callers should hold on to the instance
 /// rather than reading the property repeatedly; null means no playback store was supplied.
 /// </summary>
 public PlaybackMonitoringService? PlaybackMonitoring=>_playbacks is null?null:new(_playbacks);
 public Task<IReadOnlyList<LocalSponsorItem>> GetSponsorsAsync(CancellationToken token=default)=>_sponsors.GetAllAsync(token);
 public Task<LocalYouTubeSettings> GetYouTubeAsync(CancellationToken token=default)=>_youtube.GetAsync(token);
 public Task<LocalGeneralSettings> GetGeneralAsync(CancellationToken token=default)=>_settings.GetAsync(token);
 public Task SaveGeneralAsync(LocalGeneralSettings settings,CancellationToken token=default)
 {
  // The logo interval is clamped to 5–300 seconds, so 2 becomes 5 and 900 becomes 300. Enabled is
  // recomputed from whether any logo is active, so an empty list always disables rotation. This
  // runs before the Validate calls below, which therefore see the clamped values.
  if(settings.PartnerLogos is {} logos)settings=settings with{PartnerLogos=logos with{IntervalSeconds=Math.Clamp(logos.IntervalSeconds,5,300),Enabled=logos.Items.Any(logo=>logo.IsActive)}};
  ValidateTimes(settings.DefaultDurationSeconds,settings.DefaultIntervalSeconds);
  settings.UnifiedPlayback?.Validate();
  // Bounds are inclusive, so 0.1 and 1 are accepted and 0.05 throws.
  if(settings.LogoOpacity<0.1||settings.LogoOpacity>1)throw new ArgumentOutOfRangeException(nameof(settings.LogoOpacity),"A opacidade deve ficar entre 10% e 100%.");
  settings.PartnerLogos?.Validate();
  return _settings.SaveAsync(settings,token);
 }
 public async Task<LocalSponsorItem> AddSponsorAsync(string sourcePath,string friendlyName,int duration,int interval,IProgress<double>? progress,CancellationToken token)
 {
  // Times are checked before importing, so invalid values never leave an imported file behind.
  ValidateTimes(duration,interval);var imported=await _import.ImportAsync(sourcePath,token);var output=_paths.GetProcessedPath(imported.Id);
  if(SponsorMedia.IsStillImage(imported.InternalPath))
  {
   // A still image keeps its own extension instead of the processed path's extension. The folder
   // is created first because File.Create fails when the directory is missing.
   output=Path.ChangeExtension(output,Path.GetExtension(imported.InternalPath));Directory.CreateDirectory(Path.GetDirectoryName(output)!);
   // Plain copies have no partial progress, so completion (1) is reported once after the copy.
   await using var source=File.OpenRead(imported.InternalPath);await using var target=File.Create(output);await source.CopyToAsync(target,token);progress?.Report(1);
  }
  else await _conversion.ConvertAsync(imported.InternalPath,output,progress,token);
  // SortOrder is the current count, so with three sponsors the new one gets 3 and appears last.
  // The record Id is also passed as the second argument. A blank friendly name falls back to the
  // original file name without its extension. The status "Pronto" is the value PublishAsync
  // filters on.
  var existing=await _sponsors.GetAllAsync(token);var item=new LocalSponsorItem(imported.Id,imported.Id,string.IsNullOrWhiteSpace(friendlyName)?Path.GetFileNameWithoutExtension(imported.OriginalName):friendlyName.Trim(),imported.OriginalName,output,imported.Sha256,new FileInfo(output).Length,imported.OriginalFormat,duration,interval,true,existing.Count,"Pronto",null,"","","",0,null,null,10,true,0,"PorValor",null,null,0,"",false);await _sponsors.UpsertAsync(item,token);return item;
 }
 public Task SaveSponsorAsync(LocalSponsorItem item,CancellationToken token=default){ValidateTimes(item.DurationSeconds,item.IntervalSeconds);return _sponsors.UpsertAsync(item,token);} 
 /// <summary>
 /// The copy keeps every other field, including LocalPath, so both entries point at the same media
 /// file; only Id, Name and SortOrder change.
 /// </summary>
 public async Task<LocalSponsorItem> DuplicateSponsorAsync(LocalSponsorItem source,CancellationToken token=default){ValidateTimes(source.DurationSeconds,source.IntervalSeconds);var existing=await _sponsors.GetAllAsync(token);var copy=source with{Id=Guid.NewGuid(),Name=source.Name+" (cópia)",SortOrder=existing.Count};await _sponsors.UpsertAsync(copy,token);return copy;}
 public Task DeleteSponsorAsync(Guid id,CancellationToken token=default)=>_sponsors.DeleteAsync(id,token);
 public Task SaveYouTubeAsync(LocalYouTubeSettings value,CancellationToken token=default)=>_youtube.SaveAsync(value,token);
 /// <summary>
 /// Only the sign of direction counts, so 5 moves one step, like 1. Example: sort orders [0,2,5]
 /// with the target at index 2 and direction -1 swap indices 1 and 2, then every item is rewritten
 /// as 0,1,2. An unknown id or a move past either end returns without writing. A direction of 0
 /// swaps the item with itself but still renumbers all items.
 /// </summary>
 public async Task ReorderAsync(Guid id,int direction,CancellationToken token=default)
 {var all=await _sponsors.GetAllAsync(token);var list=all.OrderBy(x=>x.SortOrder).ToList();var i=list.FindIndex(x=>x.Id==id);var j=i+Math.Sign(direction);if(i<0||j<0||j>=list.Count)return;(list[i],list[j])=(list[j],list[i]);for(int k=0;k<list.Count;k++)await _sponsors.UpsertAsync(list[k] with{SortOrder=k},token);}
 /// <summary>
 /// A sponsor is published only when it is active, its status is "Pronto" and its file still exists
 /// on disk.
 /// </summary>
 public async Task<PublishedPlayerConfiguration> PublishAsync(CancellationToken token=default){var previous=await _settings.GetPublishedAsync(token);var sponsors=await _sponsors.GetAllAsync(token);var active=sponsors.Where(x=>x.IsActive&&x.Status=="Pronto"&&File.Exists(x.LocalPath)).OrderBy(x=>x.SortOrder).ToArray();var youtube=await _youtube.GetAsync(token);var general=await _settings.GetAsync(token);
  var templates=_templates is null?Array.Empty<LocalTemplateItem>():(await _templates.GetAllAsync(token)).Where(x=>x.IsActive&&File.Exists(x.ImagePath)).OrderBy(x=>x.SortOrder).ToArray();
  // The version starts at 1 when nothing has been published yet and otherwise is the previous
  // version plus 1.
  var configuration=new PublishedPlayerConfiguration((previous?.Version??0)+1,youtube,general,active,templates);await _settings.PublishAsync(configuration,token);return configuration;}
 public Task<PublishedPlayerConfiguration?> GetPublishedAsync(CancellationToken token=default)=>_settings.GetPublishedAsync(token);
 public Task<ImportedLogo> AddLogoAsync(string path,CancellationToken token=default)=>(_logoImport??throw new InvalidOperationException("A biblioteca de logomarcas não foi configurada.")).ImportAsync(path,token);
 /// <summary>
 /// Unlike the template calls below, listing returns an empty list instead of throwing when no
 /// template store exists.
 /// </summary>
 public Task<IReadOnlyList<LocalTemplateItem>> GetTemplatesAsync(CancellationToken token=default)=>_templates?.GetAllAsync(token)??Task.FromResult<IReadOnlyList<LocalTemplateItem>>(Array.Empty<LocalTemplateItem>());
 /// <summary>
 /// The value returned by Validate is what gets stored.
 /// </summary>
 public Task SaveTemplateAsync(LocalTemplateItem item,CancellationToken token=default)=>Templates.UpsertAsync(item.Validate(),token);
 public Task DeleteTemplateAsync(Guid id,CancellationToken token=default)=>Templates.DeleteAsync(id,token);
 public Task ReorderTemplateAsync(Guid id,int direction,CancellationToken token=default)=>Templates.ReorderAsync(id,direction,token);
 public Task RecordTemplatePlaybackAsync(TemplatePlaybackRecord record,CancellationToken token=default)=>Templates.AddPlaybackAsync(record,token);
 public Task<ExhibitionTypeSummary> GetExhibitionTypeSummaryAsync(DateOnly from,DateOnly to,CancellationToken token=default)=>Templates.GetExhibitionTypeSummaryAsync(from,to,token);
 public Task<PlaybackPage> QueryPlaybacksAsync(PlaybackQuery query,CancellationToken token=default)=>(_playbacks??throw new InvalidOperationException("O histórico de exibições não foi configurado.")).QueryPlaybacksAsync(query,token);
 public Task<PlaybackDashboardSummary> GetPlaybackSummaryAsync(PlaybackQuery query,CancellationToken token=default)=>(_playbacks??throw new InvalidOperationException("O histórico de exibições não foi configurado.")).GetPlaybackSummaryAsync(query,token);
 public Task<IReadOnlyList<SpecialScreenMessage>> GetMessagesAsync(CancellationToken token=default)=>_messages?.GetMessagesAsync(token)??Task.FromResult<IReadOnlyList<SpecialScreenMessage>>(Array.Empty<SpecialScreenMessage>());
 /// <summary>
 /// Every template operation except listing goes through this property, so each one fails fast when
 /// the store is absent.
 /// </summary>
 private ITemplateItemRepository Templates => _templates ?? throw new InvalidOperationException("O repositório de templates não foi configurado.");
 /// <summary>
 /// Duration must be between 3 and 120 seconds inclusive; interval only has a lower bound of 30
 /// seconds.
 /// </summary>
 private static void ValidateTimes(int duration,int interval){if(duration<3||duration>120)throw new ArgumentOutOfRangeException(nameof(duration),"Use duração entre 3 e 120 segundos.");if(interval<30)throw new ArgumentOutOfRangeException(nameof(interval),"O intervalo mínimo é 30 segundos.");}
}

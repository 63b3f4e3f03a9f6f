/*
 * Wraps one sponsor record for an editing screen. Each setter replaces the working copy with a
 * `with` copy of the record and raises change notifications. A second field keeps the last
 * accepted copy, so HasChanges, AcceptChanges and CancelChanges can compare against it or restore
 * it. Daily start and end times are edited as free text held apart from the record, and are
 * written into it only when they parse. ToModel parses both again and throws if either is neither
 * blank nor HH:mm, and changing the monthly amount can recompute the monthly goal through the
 * planning service.
 */
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Player.Windows.Mvvm;

namespace BelriNix.Player.Windows.ViewModels;

public sealed class SponsorItemViewModel : ObservableObject
{
    public IReadOnlyList<string> SchedulePresets { get; } = new[] { "Todos os dias", "Segunda a sexta", "Fim de semana" };
    private LocalSponsorItem _model;
    private LocalSponsorItem _saved;
    /// <summary>
    /// Raw text of the time boxes, kept apart so a half-typed value survives in the view while the
    /// record keeps its last valid time.
    /// </summary>
    private string _dailyStartText;
    private string _dailyEndText;
    public SponsorItemViewModel(LocalSponsorItem model)
    {
        _model = _saved = model; _dailyStartText = model.DailyStart?.ToString("HH:mm") ?? ""; _dailyEndText = model.DailyEnd?.ToString("HH:mm") ?? ""; }
    public Guid Id => _model.Id; public bool HasChanges => _model != _saved;
    public string Name { get => _model.Name; set { _model = _model with { Name = value }; Raise(nameof(Name)); } }
    public string Company { get => _model.Company; set { _model = _model with { Company = value }; Raise(nameof(Company)); } }
    public string ContactName { get => _model.ContactName; set { _model = _model with { ContactName = value }; Raise(nameof(ContactName)); } }
    public string WhatsApp { get => _model.WhatsApp; set { _model = _model with { WhatsApp = value }; Raise(nameof(WhatsApp)); } }
    /// <summary>
    /// The goal is recalculated before the notifications go out, so a binding that rereads
    /// MonthlyGoal gets the new value.
    /// </summary>
    public decimal MonthlyAmount { get => _model.MonthlyAmount; set { _model = _model with { MonthlyAmount = value }; RecalculateGoal(); Raise(nameof(MonthlyAmount)); Raise(nameof(MonthlyGoal)); } }
    public int MonthlyGoal => _model.MonthlyGoal;
    public DateOnly? ContractStart { get => _model.ContractStart; set { _model = _model with { ContractStart = value }; Raise(nameof(ContractStart)); } }
    public DateOnly? ContractEnd { get => _model.ContractEnd; set { _model = _model with { ContractEnd = value }; Raise(nameof(ContractEnd)); } }
    /// <summary>
    /// Date-picker view of ContractStart: the getter gives midnight of the date and the setter
    /// drops the time part.
    /// </summary>
    public DateTime? ContractStartDate { get => _model.ContractStart?.ToDateTime(TimeOnly.MinValue); set { _model = _model with { ContractStart = value is null ? null : DateOnly.FromDateTime(value.Value) }; Raise(nameof(ContractStartDate)); } }
    public DateTime? ContractEndDate { get => _model.ContractEnd?.ToDateTime(TimeOnly.MinValue); set { _model = _model with { ContractEnd = value is null ? null : DateOnly.FromDateTime(value.Value) }; Raise(nameof(ContractEndDate)); } }
    public int DueDay { get => _model.DueDay; set { _model = _model with { DueDay = value }; Raise(nameof(DueDay)); } }
    public bool ContractActive { get => _model.ContractActive; set { _model = _model with { ContractActive = value }; Raise(nameof(ContractActive)); } }
    public string Notes { get => _model.Notes; set { _model = _model with { Notes = value }; Raise(nameof(Notes)); } }
    public string CommercialPlan { get => _model.CommercialPlan; set { _model = _model with { CommercialPlan = value }; Raise(nameof(CommercialPlan)); } }
    public string SchedulePreset { get => _model.SchedulePreset; set { _model = _model with { SchedulePreset = value }; Raise(nameof(SchedulePreset)); Raise(nameof(ScheduleSummary)); } }
    /// <summary>
    /// Blank text clears the time and valid HH:mm text stores it. Any other text changes only the
    /// text field, leaving the record's previous time in place until ToModel rejects it.
    /// </summary>
    public string DailyStartText { get => _dailyStartText; set { _dailyStartText = value ?? ""; if (TryParseTime(_dailyStartText, out var p)) _model = _model with { DailyStart = p }; Raise(nameof(DailyStartText)); Raise(nameof(ScheduleSummary)); } }
    public string DailyEndText { get => _dailyEndText; set { _dailyEndText = value ?? ""; if (TryParseTime(_dailyEndText, out var p)) _model = _model with { DailyEnd = p }; Raise(nameof(DailyEndText)); Raise(nameof(ScheduleSummary)); } }
    /// <summary>
    /// Example: preset "Segunda a sexta" with 08:00 and 18:00 gives "Segunda a sexta •
    /// 08:00–18:00"; if only one time is set, the other side prints empty.
    /// </summary>
    public string ScheduleSummary => _model.DailyStart is null && _model.DailyEnd is null ? _model.SchedulePreset : $"{_model.SchedulePreset} • {_model.DailyStart:HH\\:mm}–{_model.DailyEnd:HH\\:mm}";
    public int CommercialPriority { get => _model.CommercialPriority; set { _model = _model with { CommercialPriority = value }; Raise(nameof(CommercialPriority)); } }
    public int DurationSeconds { get => _model.DurationSeconds; set { _model = _model with { DurationSeconds = value }; Raise(nameof(DurationSeconds)); } }
    public int IntervalSeconds { get => _model.IntervalSeconds; set { _model = _model with { IntervalSeconds = value }; Raise(nameof(IntervalSeconds)); } }
    public bool IsActive { get => _model.IsActive; set { _model = _model with { IsActive = value }; Raise(nameof(IsActive)); } }
    public int SortOrder => _model.SortOrder + 1;
    public string Status => _model.Status;
    public string OriginalName => _model.OriginalName;
    public string FileSummary {
        get {
            var media = SponsorMedia.IsStillImage(_model.LocalPath) ? "Imagem" : "Vídeo";
            // Below 1 MiB the size shows in whole KB, with negatives clamped to zero: 512000 bytes
            // gives 500 KB. From 1 MiB up it shows MB with one decimal: 5242880 bytes gives 5.0
            // MB.
            var size = _model.SizeBytes < 1024 * 1024 ? $"{Math.Max(0L, _model.SizeBytes) / 1024.0:N0} KB" : $"{_model.SizeBytes / 1024.0 / 1024.0:N1} MB";
            // The ID part is the first 8 of the GUID's 32 hex digits, upper-cased.
            return $"{media} • {size} • ID {Id.ToString("N")[..8].ToUpperInvariant()}";
        }
    }
    public LocalSponsorItem ToModel()
    {
        // Both texts are parsed again here, so invalid text left in a box blocks saving with an
        // ArgumentException.
        if (!TryParseTime(_dailyStartText, out var start) || !TryParseTime(_dailyEndText, out var end)) throw new ArgumentException("Use horários no formato HH:mm ou deixe os campos vazios.");
        return _model with { DailyStart = start, DailyEnd = end };
    }
    public void AcceptChanges()
    {
        // ToModel runs first, so invalid time text throws before either copy changes.
        _model = ToModel(); _saved = _model;
    }

    /// <summary>
    /// Restores the saved copy, rebuilds both time texts from it and raises the bound properties so
    /// the view shows the restored values.
    /// </summary>
    public void CancelChanges()
    {
        _model = _saved;
        _dailyStartText = _model.DailyStart?.ToString("HH:mm") ?? "";
        _dailyEndText = _model.DailyEnd?.ToString("HH:mm") ?? "";
        Raise(nameof(Name)); Raise(nameof(Company)); Raise(nameof(ContactName)); Raise(nameof(WhatsApp));
        Raise(nameof(DurationSeconds)); Raise(nameof(IntervalSeconds)); Raise(nameof(IsActive)); Raise(nameof(CommercialPriority));
        Raise(nameof(MonthlyAmount)); Raise(nameof(MonthlyGoal)); Raise(nameof(ContactName)); Raise(nameof(WhatsApp));
        Raise(nameof(ContractStart)); Raise(nameof(ContractEnd)); Raise(nameof(ContractStartDate)); Raise(nameof(ContractEndDate));
        Raise(nameof(DueDay)); Raise(nameof(ContractActive)); Raise(nameof(Notes)); Raise(nameof(CommercialPlan)); Raise(nameof(SchedulePreset));
        Raise(nameof(DailyStartText)); Raise(nameof(DailyEndText)); Raise(nameof(ScheduleSummary)); Raise(nameof(Status));
    }
    void RecalculateGoal()
    {
        // The goal follows the amount only in PorValor mode; in any other mode MonthlyGoal keeps
        // its stored value.
        if (_model.GoalCalculationMode == "PorValor")
            _model = _model with { MonthlyGoal = new CommercialPlanningService().CalculateMonthlyGoal(_model.MonthlyAmount, new DisplayValueRule(100m, 300, "Mensal", 0, 100_000, 1m, GoalRounding.Nearest)) };
    }

    /// <summary>
    /// Blank input succeeds with null, which clears a time; otherwise the trimmed text must match
    /// HH:mm exactly. Failure also yields null, so only the return value tells the two apart.
    /// </summary>
    static bool TryParseTime(string? value, out TimeOnly? parsed)
    {
        if (string.IsNullOrWhiteSpace(value)) { parsed = null; return true; }
        if (TimeOnly.TryParseExact(value.Trim(), "HH:mm", out var time)) { parsed = time; return true; }
        parsed = null; return false;
    }
}

/*
 * Edits the partner-logo rotation shown over the screen for one selected client. LoadAsync fills
 * Logos from the general settings. The add, remove and rename paths change Logos first, then call
 * SaveAsync, which writes every client's logos back, publishes, and applies the result to the
 * screen; when that save fails, each path undoes its own change. Visible lists and counts are
 * derived from Logos filtered by CurrentClient, so each change to Logos, or to a logo's IsActive,
 * ClientName or ImagePath, is followed by NotifyVisibleCounts to refresh bindings.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Player.Windows.Mvvm;
using BelriNix.Player.Windows.Services;

namespace BelriNix.Player.Windows.ViewModels;

public sealed class PartnerLogosViewModel : ObservableObject
{
    private readonly LocalMvpService _service;
    private readonly IAdminInteractionService _ui;
    /// <summary>
    /// Null or whitespace means no client is selected, and then no logos are visible.
    /// </summary>
    private string? _currentClient;

    public string? CurrentClient
    {
        get => _currentClient;
        set
        {
            // Counts, HasCurrentClient and Status are refreshed only when Set reports an actual
            // change.
            if (Set(ref _currentClient, value))
            {
                NotifyVisibleCounts();
                Raise(nameof(HasCurrentClient));
                UpdateStatus();
            }
        }
    }

    public ObservableCollection<PartnerLogoItemViewModel> Logos { get; } = new();
    /// <summary>
    /// Logo names are normalized but CurrentClient is not, so selecting " Loja" matches no logo
    /// whose name trims to "Loja", and logos with a blank ClientName appear only under "Sem
    /// cliente".
    /// </summary>
    public IEnumerable<PartnerLogoItemViewModel> VisibleLogos =>
        string.IsNullOrWhiteSpace(CurrentClient)
            ? Enumerable.Empty<PartnerLogoItemViewModel>()
            : Logos.Where(x => string.Equals(NormalizeClient(x.ClientName), CurrentClient, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Prefers the first active visible logo, falls back to the first visible one, and is null when
    /// none are visible.
    /// </summary>
    public PartnerLogoItemViewModel? PreviewLogo => VisibleLogos.FirstOrDefault(x => x.IsActive) ?? VisibleLogos.FirstOrDefault();
    public int VisibleLogoCount => VisibleLogos.Count();
    public int VisibleActiveLogoCount => VisibleLogos.Count(x => x.IsActive);
    public bool HasCurrentClient => !string.IsNullOrWhiteSpace(CurrentClient);
    public AsyncRelayCommand AddCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand RemoveCommand { get; }
    private string _status = "Adicione uma logomarca para ativar a sobreposição";
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }
    private int _intervalSeconds = 7;
    public int IntervalSeconds
    {
        get => _intervalSeconds;
        // Values are clamped before Set, so 2 is stored as 5 and 600 as 300.
        set => Set(ref _intervalSeconds, Math.Clamp(value, 5, 300));
    }
    private string _position = "Superior direito";
    public string Position
    {
        get => _position;
        set => Set(ref _position, value);
    }
    private int _opacityPercent = 100;
    public int OpacityPercent
    {
        get => _opacityPercent;
        set
        {
            // Clamped to 10..100; PreviewOpacity changes with it, e.g. 50 gives 0.5.
            if (Set(ref _opacityPercent, Math.Clamp(value, 10, 100)))
            {
                Raise(nameof(PreviewOpacity));
            }
        }
    }
    public double PreviewOpacity => OpacityPercent / 100d;
    public IReadOnlyList<string> Positions { get; } =
        new[] { "Superior esquerdo", "Superior direito", "Inferior esquerdo", "Inferior direito" };

    public PartnerLogosViewModel(LocalMvpService service, IAdminInteractionService ui)
    {
        _service = service;
        _ui = ui;
        AddCommand = new AsyncRelayCommand(_ => AddAsync());
        SaveCommand = new AsyncRelayCommand(async _ => await SaveAsync());
        // A parameter that is not a logo item arrives as null, and RemoveAsync then returns
        // without doing anything.
        RemoveCommand = new AsyncRelayCommand(item => RemoveAsync(item as PartnerLogoItemViewModel));
    }

    public async Task LoadAsync()
    {
        var general = await _service.GetGeneralAsync();
        // With no stored rotation, the defaults are: disabled, 7 seconds, top right, full opacity.
        var rotation = general.PartnerLogos ?? new PartnerLogoRotationSettings(false, 7, null, "Superior direito", 100);
        // These assignments go through the clamping setters, so out-of-range stored values are
        // corrected in memory.
        IntervalSeconds = rotation.IntervalSeconds;
        Position = rotation.Position;
        OpacityPercent = rotation.OpacityPercent;
        Logos.Clear();
        foreach (var logo in rotation.Items)
        {
            AddTrackedLogo(new PartnerLogoItemViewModel(logo));
        }
        NotifyVisibleCounts();
        UpdateStatus();
    }

    private async Task AddAsync()
    {
        if (!HasCurrentClient)
        {
            _ui.ShowMessage("Selecione ou cadastre um cliente antes de adicionar a mídia.", true);
            return;
        }
        // A null path means the picker was cancelled.
        var path = _ui.PickLogo();
        if (path is null)
        {
            return;
        }
        try
        {
            var imported = await _service.AddLogoAsync(path);
            // A new logo starts active, with 7 seconds and "Fade", and belongs to the current
            // client; its name is the file name without its extension.
            var added = new PartnerLogoItemViewModel(new PartnerLogo(
                imported.Id,
                Path.GetFileNameWithoutExtension(imported.OriginalName),
                imported.LocalPath, true, 7, "Fade", CurrentClient));
            AddTrackedLogo(added);
            NotifyVisibleCounts();
            // SaveAsync reports failure instead of throwing, so the rollback here detaches the
            // handler, removes the item and deletes the imported file copy.
            if (!await SaveAsync())
            {
                added.PropertyChanged -= LogoPropertyChanged;
                Logos.Remove(added);
                NotifyVisibleCounts();
                TryDelete(imported.LocalPath);
            }
        }
        catch (Exception ex)
        {
            _ui.ShowMessage(ex.Message, true);
        }
    }

    private async Task RemoveAsync(PartnerLogoItemViewModel? item)
    {
        if (item is null || !_ui.ConfirmDestructiveAction("Remover logomarca", $"Remover \"{item.Name}\" da rotação do telão?"))
        {
            return;
        }
        // The index is kept so that a failed save restores the item at its old position; Math.Max
        // guards the -1 returned for an item not in Logos.
        var index = Logos.IndexOf(item);
        item.PropertyChanged -= LogoPropertyChanged;
        Logos.Remove(item);
        NotifyVisibleCounts();
        if (!await SaveAsync())
        {
            item.PropertyChanged += LogoPropertyChanged;
            Logos.Insert(Math.Max(0, index), item);
            NotifyVisibleCounts();
        }
        else if (!Logos.Any(logo => string.Equals(
            Path.GetFullPath(logo.ImagePath),
            Path.GetFullPath(item.ImagePath),
            StringComparison.OrdinalIgnoreCase)))
        {
            TryDeleteOwnedLogo(item.ImagePath);
        }
    }

    /// <summary>
    /// Returns false only when reading, validating, saving or publishing throws; a failure while
    /// applying to the screen still returns true, because the configuration is already stored.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        PublishedPlayerConfiguration configuration;
        try
        {
            var general = await _service.GetGeneralAsync();
            var logos = Logos.Select(item => item.ToModel()).ToArray();
            // The rotation is enabled exactly when at least one logo, from any client, is active.
            var rotation = new PartnerLogoRotationSettings(
                logos.Any(logo => logo.IsActive), IntervalSeconds, logos, Position, OpacityPercent).Validate();
            // The general settings are re-read and only PartnerLogos is replaced, so other
            // settings keep their stored values.
            await _service.SaveGeneralAsync(general with { PartnerLogos = rotation });
            configuration = await _service.PublishAsync();
        }
        catch (Exception ex)
        {
            Status = "Não foi possível salvar";
            _ui.ShowMessage(ex.Message, true);
            return false;
        }
        try
        {
            await _ui.ApplyScreenAsync(configuration);
        }
        catch (Exception ex)
        {
            Status = "Alteração salva; o telão será atualizado na próxima sincronização";
            _ui.ShowMessage(ex.Message, true);
        }
        NotifyVisibleCounts();
        UpdateStatus();
        return true;
    }

    /// <summary>
    /// Renaming "Loja A" to "Loja B" moves every logo whose normalized name is "Loja A" with a
    /// single save; when nothing matched, no save runs and the rename counts as successful.
    /// </summary>
    public async Task RenameClientAsync(string oldName, string newName)
    {
        var changed = false;
        foreach (var logo in Logos.Where(x => string.Equals(NormalizeClient(x.ClientName), oldName, StringComparison.OrdinalIgnoreCase)))
        {
            logo.ClientName = newName;
            changed = true;
        }
        var saved = !changed || await SaveAsync();
        if (!saved)
        {
            foreach (var logo in Logos.Where(x => string.Equals(NormalizeClient(x.ClientName), newName, StringComparison.OrdinalIgnoreCase)))
            {
                logo.ClientName = oldName;
            }
        }
        CurrentClient = saved ? newName : oldName;
    }

    private void AddTrackedLogo(PartnerLogoItemViewModel item)
    {
        item.PropertyChanged += LogoPropertyChanged;
        Logos.Add(item);
    }

    /// <summary>
    /// Only these properties affect filtering, counts or the preview.
    /// </summary>
    private void LogoPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PartnerLogoItemViewModel.IsActive)
            or nameof(PartnerLogoItemViewModel.ClientName)
            or nameof(PartnerLogoItemViewModel.ImagePath))
        {
            NotifyVisibleCounts();
        }
    }

    private void NotifyVisibleCounts()
    {
        Raise(nameof(VisibleLogos));
        Raise(nameof(VisibleLogoCount));
        Raise(nameof(VisibleActiveLogoCount));
        Raise(nameof(PreviewLogo));
    }

    /// <summary>
    /// The cases are: no client selected, no visible logos, none active, one active, or n active,
    /// e.g. 3 gives "3 logomarcas deste cliente cadastradas".
    /// </summary>
    private void UpdateStatus()
    {
        var visible = VisibleLogos.ToArray();
        var active = visible.Count(logo => logo.IsActive);
        Status = !HasCurrentClient
            ? "Selecione um cliente"
            : active switch
            {
                0 when visible.Length == 0 => "Adicione uma logomarca para este cliente",
                0 => "Escolha pelo menos uma logomarca para aparecer",
                1 => "Uma logomarca ativa para este cliente",
                _ => $"{active} logomarcas deste cliente cadastradas"
            };
    }

    /// <summary>
    /// Blank names map to the same placeholder that the history rows use; other names are trimmed.
    /// </summary>
    private static string NormalizeClient(string? value) => string.IsNullOrWhiteSpace(value)
        ? "Sem cliente" : value.Trim();

    /// <summary>
    /// IO and access errors are ignored; any other exception propagates to the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Deletes only files whose immediate folder is named "logos" in any case, e.g.
    /// "...\logos\a.png" is deleted but "...\pics\a.png" is left.
    /// </summary>
    private static void TryDeleteOwnedLogo(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.Equals(Path.GetFileName(directory), "logos", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        TryDelete(path);
    }
}

/*
 * Wraps a PartnerLogo as an editable row that notifies the view of changes. The constructor copies
 * the model's values straight into backing fields, the setters raise notifications, and ToModel
 * builds a new PartnerLogo from the current values. Id and ImagePath stay fixed after
 * construction.
 */
using BelriNix.Application.Models;
using BelriNix.Player.Windows.Mvvm;

namespace BelriNix.Player.Windows.ViewModels;

public sealed class PartnerLogoItemViewModel : ObservableObject
{
    private string _name;
    private string _clientName;
    private bool _active;
    private int _durationSeconds;
    private string _transition;

    public Guid Id { get; }
    public string ImagePath { get; }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    /// <summary>Identificação do cliente/parceiro.</summary>
    public string ClientName
    {
        get => _clientName;
        set => Set(ref _clientName, value);
    }

    public bool IsActive
    {
        get => _active;
        set => Set(ref _active, value);
    }

    public int DurationSeconds
    {
        get => _durationSeconds;
        // Edits are clamped to 2 to 300 seconds, so 1 becomes 2 and 500 becomes 300. The
        // constructor writes the field directly, so a model value outside that range is kept until
        // it is edited.
        set => Set(ref _durationSeconds, Math.Clamp(value, 2, 300));
    }

    public string Transition
    {
        get => _transition;
        set => Set(ref _transition, value);
    }

    /// <summary>
    /// These are the choices offered to the view; the Transition setter does not check values
    /// against this list.
    /// </summary>
    public IReadOnlyList<string> Transitions { get; } = ["Fade", "Slide", "Zoom", "Instant"];

    public PartnerLogoItemViewModel(PartnerLogo model)
    {
        Id = model.Id;
        _name = model.Name;
        _clientName = model.ClientName;
        ImagePath = model.ImagePath;
        _active = model.IsActive;
        _durationSeconds = model.DurationSeconds;
        _transition = model.Transition;
    }

    /// <summary>
    /// Name and ClientName are trimmed on the way out. The arguments are positional, so their order
    /// must follow the PartnerLogo constructor, where ClientName comes last.
    /// </summary>
    public PartnerLogo ToModel() => new(Id, Name.Trim(), ImagePath, IsActive, DurationSeconds, Transition, ClientName.Trim());
}

namespace BelriNix.Player.Windows.ViewModels;

/// <summary>
/// One entry of the reports' sponsor filter: a null Id stands for "Todos os patrocinadores".
/// </summary>
public sealed record SponsorFilterOption(Guid? Id, string Name);

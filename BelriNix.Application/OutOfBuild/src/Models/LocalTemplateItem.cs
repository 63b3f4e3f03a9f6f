/*
 * Describes a template entry with timing, ordering and a viewport rectangle plus overlap margins
 * given as frame fractions; Validate checks name, timing and viewport bounds, then returns the
 * same record.
 */
namespace BelriNix.Application.Models;

public sealed record LocalTemplateItem(
    Guid Id,
    string Name,
    string ImagePath,
    int DisplaySeconds,
    int IntervalSeconds,
    bool IsActive,
    int SortOrder,
    double ViewportX = 0.2031d,
    double ViewportY = 0d,
    double ViewportWidth = 0.7943d,
    double ViewportHeight = 0.7759d,
    double OverlapLeft = 0.01d,
    double OverlapTop = 0d,
    double OverlapRight = 0d,
    double OverlapBottom = 0.012d)
{
    /// <summary>
    /// Throws on the first rule that fails; the overlap margins are not checked.
    /// </summary>
    public LocalTemplateItem Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new ArgumentException("Informe o nome do template.");
        }

        if (DisplaySeconds is < 3 or > 300)
        {
            throw new ArgumentOutOfRangeException(nameof(DisplaySeconds), "Tempo de exibição deve ficar entre 3 e 300 segundos.");
        }

        if (IntervalSeconds is < 0 or > 3600)
        {
            throw new ArgumentOutOfRangeException(nameof(IntervalSeconds), "Intervalo deve ficar entre 0 e 3600 segundos.");
        }
        // The viewport must fit inside the unit square: with the defaults, 0.2031 + 0.7943 =
        // 0.9974 and 0 + 0.7759 both stay within 1.
        if (ViewportX < 0 || ViewportY < 0 || ViewportWidth <= 0 || ViewportHeight <= 0 || ViewportX + ViewportWidth > 1 || ViewportY + ViewportHeight > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(ViewportWidth), "A área útil do template é inválida.");
        }

        return this;
    }
}

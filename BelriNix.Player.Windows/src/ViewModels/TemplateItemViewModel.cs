/*
 * Wraps one template item for an editing screen, keeping an edited copy and a saved copy so
 * HasChanges, AcceptChanges and CancelChanges can compare or restore. Viewport position, size and
 * overlaps are stored as fractions of the screen. The Percent properties scale those fractions by
 * 100, while the Pixels properties convert them against a reference resolution with the overlaps
 * folded into the pixel box. Each setter replaces the model with a `with` copy and raises its own
 * name plus the properties derived from it, and the media label and compatibility warning come
 * from the path's extension and the model's video flags.
 */
using BelriNix.Application.Models;
using BelriNix.Player.Windows.Mvvm;

namespace BelriNix.Player.Windows.ViewModels;

public sealed class TemplateItemViewModel : ObservableObject
{
    private LocalTemplateItem _model; private LocalTemplateItem _saved;
    public TemplateItemViewModel(LocalTemplateItem model, int referenceWidthPixels = 1920, int referenceHeightPixels = 1080)
    {
        _model = _saved = model;
        // Clamped to at least 1 so the pixel setters never divide by zero.
        ReferenceWidthPixels = Math.Max(1, referenceWidthPixels);
        ReferenceHeightPixels = Math.Max(1, referenceHeightPixels);
    }

    public int ReferenceWidthPixels { get; }
    public int ReferenceHeightPixels { get; }
    public string ReferenceResolutionText => $"Tela selecionada: {ReferenceWidthPixels} × {ReferenceHeightPixels} px";
    public Guid Id => _model.Id; public bool HasChanges => _model != _saved;

    public string Name { get => _model.Name; set { _model = _model with { Name = value }; Raise(nameof(Name)); } }
    public string ClientName { get => _model.ClientName; set { _model = _model with { ClientName = value }; Raise(nameof(ClientName)); } }
    /// <summary>
    /// Also raises the label and warning, since both are computed from this path.
    /// </summary>
    public string ImagePath { get => _model.ImagePath; set { _model = _model with { ImagePath = value }; Raise(nameof(ImagePath)); Raise(nameof(MediaTypeLabel)); Raise(nameof(HasCompatibilityWarning)); Raise(nameof(CompatibilityWarning)); } }
    /// <summary>
    /// Checked in order: a .mov extension wins, then the transparent-video flag, then the video
    /// flag; anything else is labelled as a PNG image.
    /// </summary>
    public string MediaTypeLabel => Path.GetExtension(_model.ImagePath).Equals(".mov", StringComparison.OrdinalIgnoreCase) ? "MOV/HEVC original · reprodução direta · sempre mudo" : _model.IsTransparentVideo ? "WebM original · reprodução direta · sempre mudo" : _model.IsVideo ? "Vídeo original · reprodução direta · sempre mudo" : "Imagem PNG";
    public bool HasCompatibilityWarning => Path.GetExtension(_model.ImagePath).Equals(".mov", StringComparison.OrdinalIgnoreCase);
    public string CompatibilityWarning => HasCompatibilityWarning ? "Compatibilidade variável: MOV/HEVC depende do codec instalado no Windows. Se não abrir, exporte em WebM VP9 ou MP4 H.264." : string.Empty;
    public int DisplaySeconds { get => _model.DisplaySeconds; set { _model = _model with { DisplaySeconds = value }; Raise(nameof(DisplaySeconds)); } }
    public int IntervalSeconds { get => _model.IntervalSeconds; set { _model = _model with { IntervalSeconds = value }; Raise(nameof(IntervalSeconds)); } }
    public bool IsActive { get => _model.IsActive; set { _model = _model with { IsActive = value }; Raise(nameof(IsActive)); } }
    /// <summary>
    /// The pixel X is the left edge after widening by OverlapLeft, clamped at the screen edge. With
    /// width 1920, ViewportX 0.25 and OverlapLeft 0.05 it reads (0.25 − 0.05) × 1920 = 384. The
    /// setter adds the overlap back without clamping, so writing 384 stores 0.25 again.
    /// </summary>
    public int ViewportXPixels { get => (int)Math.Round(Math.Max(0, _model.ViewportX - _model.OverlapLeft) * ReferenceWidthPixels); set { _model = _model with { ViewportX = value / (double)ReferenceWidthPixels + _model.OverlapLeft }; Raise(nameof(ViewportXPixels)); Raise(nameof(ViewportXPercent)); } }
    public int ViewportYPixels { get => (int)Math.Round(Math.Max(0, _model.ViewportY - _model.OverlapTop) * ReferenceHeightPixels); set { _model = _model with { ViewportY = value / (double)ReferenceHeightPixels + _model.OverlapTop }; Raise(nameof(ViewportYPixels)); Raise(nameof(ViewportYPercent)); } }
    /// <summary>
    /// The pixel width runs from the overlap-widened left edge to the overlap-widened right edge,
    /// each clamped to the screen. X 0.25, width 0.5 and both overlaps 0.05 give (min(1, 0.8) −
    /// max(0, 0.2)) × 1920 = 1152. The setter subtracts both overlaps, so writing 1152 stores 0.5.
    /// </summary>
    public int ViewportWidthPixels { get => (int)Math.Round((Math.Min(1, _model.ViewportX + _model.ViewportWidth + _model.OverlapRight) - Math.Max(0, _model.ViewportX - _model.OverlapLeft)) * ReferenceWidthPixels); set { _model = _model with { ViewportWidth = value / (double)ReferenceWidthPixels - _model.OverlapLeft - _model.OverlapRight }; Raise(nameof(ViewportWidthPixels)); Raise(nameof(ViewportWidthPercent)); } }
    public int ViewportHeightPixels { get => (int)Math.Round((Math.Min(1, _model.ViewportY + _model.ViewportHeight + _model.OverlapBottom) - Math.Max(0, _model.ViewportY - _model.OverlapTop)) * ReferenceHeightPixels); set { _model = _model with { ViewportHeight = value / (double)ReferenceHeightPixels - _model.OverlapTop - _model.OverlapBottom }; Raise(nameof(ViewportHeightPixels)); Raise(nameof(ViewportHeightPercent)); } }
    /// <summary>
    /// Percent properties edit the stored fraction directly, with no overlap involved: 25 stores
    /// 0.25.
    /// </summary>
    public double ViewportXPercent { get => _model.ViewportX * 100; set { _model = _model with { ViewportX = value / 100 }; Raise(nameof(ViewportXPercent)); Raise(nameof(ViewportXPixels)); } }
    public double ViewportYPercent { get => _model.ViewportY * 100; set { _model = _model with { ViewportY = value / 100 }; Raise(nameof(ViewportYPercent)); Raise(nameof(ViewportYPixels)); } }
    public double ViewportWidthPercent { get => _model.ViewportWidth * 100; set { _model = _model with { ViewportWidth = value / 100 }; Raise(nameof(ViewportWidthPercent)); Raise(nameof(ViewportWidthPixels)); } }
    public double ViewportHeightPercent { get => _model.ViewportHeight * 100; set { _model = _model with { ViewportHeight = value / 100 }; Raise(nameof(ViewportHeightPercent)); Raise(nameof(ViewportHeightPixels)); } }
    /// <summary>
    /// Overlaps change only the pixel box, so their setters refresh the pixel properties on the
    /// same axis and leave the percent viewport values untouched.
    /// </summary>
    public double OverlapLeftPercent { get => _model.OverlapLeft * 100; set { _model = _model with { OverlapLeft = value / 100 }; Raise(nameof(OverlapLeftPercent)); Raise(nameof(ViewportXPixels)); Raise(nameof(ViewportWidthPixels)); } }
    public double OverlapTopPercent { get => _model.OverlapTop * 100; set { _model = _model with { OverlapTop = value / 100 }; Raise(nameof(OverlapTopPercent)); Raise(nameof(ViewportYPixels)); Raise(nameof(ViewportHeightPixels)); } }
    public double OverlapRightPercent { get => _model.OverlapRight * 100; set { _model = _model with { OverlapRight = value / 100 }; Raise(nameof(OverlapRightPercent)); Raise(nameof(ViewportWidthPixels)); } }
    public double OverlapBottomPercent { get => _model.OverlapBottom * 100; set { _model = _model with { OverlapBottom = value / 100 }; Raise(nameof(OverlapBottomPercent)); Raise(nameof(ViewportHeightPixels)); } }
    public int SortOrder => _model.SortOrder + 1;
    /// <summary>
    /// Returns the working copy as it is; no parsing or validation happens here.
    /// </summary>
    public LocalTemplateItem ToModel() => _model;

    /// <summary>
    /// Marks the current copy as saved, so HasChanges reads false until the next edit.
    /// </summary>
    public void AcceptChanges()
    {
        _saved = _model;
    }

    /// <summary>
    /// Restores the saved copy and raises every bound property, pixel views included, since they
    /// all derive from the model.
    /// </summary>
    public void CancelChanges()
    {
        _model = _saved;
        Raise(nameof(Name)); Raise(nameof(ClientName)); Raise(nameof(ImagePath)); Raise(nameof(MediaTypeLabel)); Raise(nameof(HasCompatibilityWarning)); Raise(nameof(CompatibilityWarning));
        Raise(nameof(DisplaySeconds)); Raise(nameof(IntervalSeconds)); Raise(nameof(IsActive));
        Raise(nameof(ViewportXPercent)); Raise(nameof(ViewportYPercent)); Raise(nameof(ViewportWidthPercent)); Raise(nameof(ViewportHeightPercent));
        Raise(nameof(ViewportXPixels)); Raise(nameof(ViewportYPixels)); Raise(nameof(ViewportWidthPixels)); Raise(nameof(ViewportHeightPixels));
        Raise(nameof(OverlapLeftPercent)); Raise(nameof(OverlapTopPercent)); Raise(nameof(OverlapRightPercent)); Raise(nameof(OverlapBottomPercent));
    }
}

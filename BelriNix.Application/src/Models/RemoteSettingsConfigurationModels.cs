/*
 * Converts between remote settings records, which carry enum values as plain strings, and the
 * application's typed models for LED output, QR code and logo presentation. Each record's
 * FromModel flattens a model into the record, writing enums by name. ToModel or ApplyTo goes the
 * other way: it parses names where needed and returns whatever the model's Validate returns. An
 * unknown enum name throws ArgumentException before any validation runs.
 */
namespace BelriNix.Application.Models;

public sealed record RemoteLedOutputSettings(
    int PixelWidth,
    int PixelHeight,
    string FillMode,
    string Focus,
    int RotationDegrees,
    bool MirrorHorizontal,
    bool MirrorVertical,
    string BackgroundColor,
    int OffsetX = 0,
    int OffsetY = 0)
{
    public LedOutputProfile ToModel()
    {
        // Parsing is case-sensitive, so a name must match the enum member's exact casing.
        // FromModel writes names with ToString, so its output parses back here. Enum.TryParse also
        // accepts numeric strings.
        if (!Enum.TryParse<ScreenFillMode>(FillMode, ignoreCase: false, out var fill) ||
            !Enum.TryParse<CropFocus>(Focus, ignoreCase: false, out var focus))
        {
            throw new ArgumentException("Ajuste ou foco do Painel LED inválido.");
        }

        // The offsets are not constructor parameters, so they are set in the initializer before
        // Validate checks the finished profile.
        return new LedOutputProfile(PixelWidth, PixelHeight, fill, focus, RotationDegrees,
            MirrorHorizontal, MirrorVertical, BackgroundColor)
        {
            OffsetX = OffsetX,
            OffsetY = OffsetY
        }.Validate();
    }

    public static RemoteLedOutputSettings FromModel(LedOutputProfile value) => new(
        value.PixelWidth, value.PixelHeight, value.FillMode.ToString(), value.Focus.ToString(),
        value.RotationDegrees, value.MirrorHorizontal, value.MirrorVertical, value.BackgroundColor,
        value.OffsetX, value.OffsetY);
}

public sealed record RemoteQrConfiguration(
    bool Enabled,
    int Size,
    string Position,
    double PositionX,
    double PositionY,
    int OpacityPercent,
    bool ShowCaption,
    string Caption,
    string BackgroundColor,
    string ForegroundColor,
    int Margin,
    int CornerRadius)
{
    /// <summary>
    /// The with expression copies current and replaces only the listed properties, so any other
    /// QrCodeSettings property keeps its existing value. Validation then runs on the merged result.
    /// </summary>
    public QrCodeSettings ApplyTo(QrCodeSettings current) => (current with
    {
        Enabled = Enabled,
        Size = Size,
        Position = Position,
        PositionX = PositionX,
        PositionY = PositionY,
        OpacityPercent = OpacityPercent,
        ShowCaption = ShowCaption,
        Caption = Caption,
        BackgroundColor = BackgroundColor,
        ForegroundColor = ForegroundColor,
        Margin = Margin,
        CornerRadius = CornerRadius
    }).Validate();

    public static RemoteQrConfiguration FromModel(QrCodeSettings value) => new(
        value.Enabled, value.Size, value.Position, value.PositionX, value.PositionY,
        value.OpacityPercent, value.ShowCaption, value.Caption, value.BackgroundColor,
        value.ForegroundColor, value.Margin, value.CornerRadius);
}

public sealed record RemoteLogoConfiguration(
    bool Enabled,
    string PositionMode,
    double PositionX,
    double PositionY,
    double SizePercent,
    double OpacityPercent,
    string VisibilityMode,
    int DisplayDurationSeconds,
    int RepeatIntervalSeconds)
{
    public LogoPresentationSettings ApplyTo(LogoPresentationSettings current)
    {
        // Only PositionMode is parsed. VisibilityMode is a string on both sides and is copied
        // unchanged.
        if (!Enum.TryParse<LogoPositionMode>(PositionMode, ignoreCase: false, out var position))
        {
            throw new ArgumentException("Posição da logomarca inválida.");
        }

        return (current with
        {
            IsEnabled = Enabled,
            PositionMode = position,
            PositionX = PositionX,
            PositionY = PositionY,
            SizePercent = SizePercent,
            OpacityPercent = OpacityPercent,
            VisibilityMode = VisibilityMode,
            DisplayDurationSeconds = DisplayDurationSeconds,
            RepeatIntervalSeconds = RepeatIntervalSeconds
        }).Validate();
    }

    /// <summary>
    /// PositionMode is written with ToString, which produces the exact-case name that ApplyTo
    /// requires.
    /// </summary>
    public static RemoteLogoConfiguration FromModel(LogoPresentationSettings value) => new(
        value.IsEnabled, value.PositionMode.ToString(), value.PositionX, value.PositionY,
        value.SizePercent, value.OpacityPercent, value.VisibilityMode, value.DisplayDurationSeconds,
        value.RepeatIntervalSeconds);
}

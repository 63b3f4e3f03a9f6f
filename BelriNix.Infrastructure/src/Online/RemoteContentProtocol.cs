/*
 * Checks a remote content publication before it is used. Validate verifies the envelope through
 * SupportProtocol, deserializes the manifest and rejects it unless its scope, timing, items, logo
 * settings, global viewport and playback rules fall within fixed limits. ValidateDescriptor then
 * checks an item's descriptor bytes against the DescriptorHash approved by Validate and confirms
 * the chunk layout. Every failure throws InvalidDataException, and both methods return what they
 * parsed without changing it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

public static class RemoteContentProtocol
{
    public const int ChunkBytes = 3145728;
    public const long MaxVideoBytes = 268435456L;
    public const long MaxTemplateBytes = 20971520L;

    public static RemoteContentManifest Validate(
        SupportEnvelope envelope,
        Guid installation,
        DateTimeOffset now,
        string? publicKey = null)
    {
        var content = SupportProtocol.VerifyContentEnvelope(envelope, publicKey);
        var manifest = JsonSerializer.Deserialize<RemoteContentManifest>(content, SupportProtocol.Json)
            ?? throw new InvalidDataException("Missing content manifest.");
        // The manifest must target this installation and be unexpired at now. It may be issued no
        // more than five minutes after now, and must expire after issue but within one day of it.
        // At most 50 items are allowed.
        if (manifest.Kind != "content-manifest" || manifest.InstallationId != installation
            || manifest.Revision < 1 || manifest.Revision > 9_007_199_254_740_991
            || manifest.PublicationId == Guid.Empty
            || manifest.ExpiresAtUtc <= now || manifest.IssuedAtUtc > now.AddMinutes(5)
            || manifest.ExpiresAtUtc <= manifest.IssuedAtUtc
            || manifest.ExpiresAtUtc > manifest.IssuedAtUtc.AddDays(1)
            || manifest.Items is null || manifest.Items.Length > 50)
            throw new InvalidDataException("Invalid content scope.");
        var ids = new HashSet<Guid>();
        long total = 0;
        // total is increased after the body runs, so an item's Size is added only once it has
        // passed the checks. A null item throws in the body before the ! dereference is reached.
        for (var i = 0; i < manifest.Items.Length; total += manifest.Items[i]!.Size, i++)
        {
            var item = manifest.Items[i];
            // HashSet.Add rejects duplicate Ids. Limits depend on Kind: a logo lasts 5 to 300
            // seconds, a video 3 to 120 and a template 3 to 300, and intervals start at 30, 5 and
            // 0 respectively, each up to 3600. Order must equal the array position. Size limits
            // follow the extension, not the Kind, so a 100,000,000-byte template passes as .mov
            // under MaxVideoBytes but fails as .png against MaxTemplateBytes.
            if (item is null || item.Id == Guid.Empty || item.AssetId == Guid.Empty || !ids.Add(item.Id)
                || item.Kind is not ("video" or "template" or "logo")
                || !ValidExtension(item)
                || string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 100
                || item.Name.Any(char.IsControl)
                || item.ClientName?.Length > 120 || item.ClientName?.Any(char.IsControl) == true
                || item.DurationSeconds < (item.Kind == "logo" ? 5 : 3)
                || item.DurationSeconds > (item.Kind == "video" ? 120 : 300)
                || item.IntervalSeconds < (item.Kind == "video" ? 30 : item.Kind == "logo" ? 5 : 0)
                || item.IntervalSeconds > 3600
                || item.Order != i
                || (item.Kind == "logo" && item.Transition is not ("Fade" or "Slide" or "Zoom" or "Instant"))
                || item.Kind == "template" && !ValidViewport(item)
                || item.Size < (IsVideoFile(item) ? 24 : 33)
                || item.Size > (IsVideoFile(item) ? MaxVideoBytes : MaxTemplateBytes)
                || !IsHash(item.DescriptorHash))
                throw new InvalidDataException("Invalid content item.");
        }
        // Limits the sum of validated item sizes, which is accumulated in a long.
        if (total > 1_073_741_824) throw new InvalidDataException("Content publication exceeds limit.");
        // When the manifest omits logo settings, these defaults are validated instead, but the
        // returned manifest still carries null.
        var logoSettings = manifest.LogoSettings ?? new RemoteLogoSettings(false, 7, "Superior direito", 100);
        if (logoSettings.IntervalSeconds is < 5 or > 300 || logoSettings.OpacityPercent is < 10 or > 100
            || logoSettings.Position is not ("Superior esquerdo" or "Superior direito" or "Inferior esquerdo" or "Inferior direito"))
            throw new InvalidDataException("Invalid remote logo settings.");
        var templateViewport = manifest.TemplateViewport;
        if (templateViewport is not null && !ValidViewport(templateViewport))
            throw new InvalidDataException("Invalid global template viewport.");
        var playbackRules = manifest.PlaybackRules;
        if (playbackRules is not null && (playbackRules.VideoDurationSeconds is < 3 or > 120
            || playbackRules.VideoIntervalSeconds is < 30 or > 3600
            || playbackRules.TemplateDurationSeconds is < 3 or > 300
            || playbackRules.TemplateIntervalSeconds is < 0 or > 3600))
            throw new InvalidDataException("Invalid global playback rules.");
        return manifest;
    }

    public static RemoteContentDescriptor ValidateDescriptor(byte[] bytes, RemoteContentItem item)
    {
        // Convert.FromHexString relies on DescriptorHash having passed IsHash in Validate. A
        // malformed hash would throw FormatException rather than InvalidDataException. The digest
        // comparison runs in fixed time.
        if (bytes.Length > 16 * 1024 || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes),
            Convert.FromHexString(item.DescriptorHash)))
            throw new InvalidDataException("Content descriptor integrity failure.");
        var descriptor = JsonSerializer.Deserialize<RemoteContentDescriptor>(bytes, SupportProtocol.Json)
            ?? throw new InvalidDataException("Missing descriptor.");
        // This is ceiling division. An item of 7,000,000 bytes needs (7,000,000 + 3,145,727) /
        // 3,145,728 = 3 parts.
        var parts = (item.Size + ChunkBytes - 1L) / ChunkBytes;
        if (descriptor.AssetId != item.AssetId || descriptor.Kind != item.Kind || descriptor.Size != item.Size
            || descriptor.ChunkSize != ChunkBytes || descriptor.Parts is null || descriptor.Parts.Length != parts)
            throw new InvalidDataException("Invalid descriptor.");
        for (var i = 0; i < descriptor.Parts.Length; i++)
        {
            var part = descriptor.Parts[i];
            // Each part except the last is exactly ChunkBytes. For the 7,000,000-byte item, the
            // third part must be 7,000,000 - 6,291,456 = 708,544 bytes. The offset is computed in
            // long.
            if (part is null || part.Index != i
                || part.Size != Math.Min(ChunkBytes, item.Size - i * (long)ChunkBytes)
                || !IsHash(part.Sha256))
                throw new InvalidDataException("Invalid content part.");
        }
        return descriptor;
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case. Null fails because the lifted length
    /// comparison yields false.
    /// </summary>
    public static bool IsHash(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
    private static bool IsVideoFile(RemoteContentItem item) => item.Extension is ".mp4" or ".mov" or ".webm";

    /// <summary>
    /// Extension matching uses ordinal, case-sensitive equality, so ".MP4" fails.
    /// </summary>
    private static bool ValidExtension(RemoteContentItem item) => item.Kind switch
    {
        "video" => item.Extension == ".mp4",
        "logo" => item.Extension == ".png",
        "template" => item.Extension is ".png" or ".jpg" or ".jpeg" or ".mp4" or ".mov" or ".webm",
        _ => false
    };

    /// <summary>
    /// Absent fields take defaults before the bounds check. For example, the default X of 0.2031
    /// plus the default width of 0.7943 gives 0.9974, within the 1.000001 bound that allows for
    /// rounding. Each overlap must lie between 0 and 0.1.
    /// </summary>
    private static bool ValidViewport(RemoteContentItem item) =>
        (item.ViewportX ?? 0.2031) is var x && (item.ViewportY ?? 0) is var y
        && (item.ViewportWidth ?? 0.7943) is var w && (item.ViewportHeight ?? 0.7759) is var h
        && new[] { item.OverlapLeft ?? 0.01, item.OverlapTop ?? 0, item.OverlapRight ?? 0, item.OverlapBottom ?? 0.012 }
            is var overlaps
        && double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(w) && double.IsFinite(h)
        && x >= 0 && y >= 0 && w > 0 && h > 0 && x + w <= 1.000001 && y + h <= 1.000001
        && overlaps.All(value => double.IsFinite(value) && value is >= 0 and <= 0.1);

    /// <summary>
    /// Beyond the item checks, the global viewport bounds the black removal values. PerformanceMode
    /// must match an entry of PerformanceModes exactly, including case.
    /// </summary>
    private static bool ValidViewport(TemplateVideoViewportSettings value) =>
        double.IsFinite(value.ViewportX) && double.IsFinite(value.ViewportY)
        && double.IsFinite(value.ViewportWidth) && double.IsFinite(value.ViewportHeight)
        && value.ViewportX >= 0 && value.ViewportY >= 0 && value.ViewportWidth > 0 && value.ViewportHeight > 0
        && value.ViewportX + value.ViewportWidth <= 1.000001 && value.ViewportY + value.ViewportHeight <= 1.000001
        && new[] { value.OverlapLeft, value.OverlapTop, value.OverlapRight, value.OverlapBottom }
            .All(overlap => double.IsFinite(overlap) && overlap is >= 0 and <= 0.1)
        && value.BlackRemovalThreshold is >= 0 and <= 32
        && value.BlackRemovalFeather is >= 0 and <= 64
        && TemplateVideoViewportSettings.PerformanceModes.Contains(value.PerformanceMode, StringComparer.Ordinal);
}

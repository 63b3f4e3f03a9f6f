/*
 * Describes one sponsor video and checks on construction its ID, name, path, a length of 3 to 120
 * seconds, its hash and an optional interval; only the active flag can change afterwards.
 */
namespace BelriNix.Domain.Entities;

public sealed class SponsorVideo
{
    public Guid Id { get; }
    public string Name { get; }
    public string LocalPath { get; }
    public TimeSpan Duration { get; }
    public string Sha256 { get; }
    public bool IsActive { get; private set; }
    public TimeSpan? Interval { get; }

    public SponsorVideo(Guid id, string name, string localPath, TimeSpan duration, string sha256,
        bool isActive = true, TimeSpan? interval = null)
    {
        if (id == Guid.Empty) throw new ArgumentException("ID inválido.", nameof(id));
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Nome obrigatório.", nameof(name));
        if (string.IsNullOrWhiteSpace(localPath)) throw new ArgumentException("Caminho obrigatório.", nameof(localPath));
        // Both bounds are inclusive: a 3-second or 120-second clip passes, while 2.9 seconds
        // throws.
        if (duration < TimeSpan.FromSeconds(3) || duration > TimeSpan.FromSeconds(120)) throw new ArgumentOutOfRangeException(nameof(duration), "Duração inválida.");
        if (!IsValidSha256(sha256)) throw new ArgumentException("SHA-256 inválido.", nameof(sha256));

        Id = id;
        Name = name.Trim();
        LocalPath = localPath;
        Duration = duration;
        // Lowercased so that hashes differing only in letter case compare equal as strings.
        Sha256 = sha256.ToLowerInvariant();
        IsActive = isActive;
        // A null interval skips this check, while a 20-second interval throws.
        if (interval.HasValue && interval.Value < TimeSpan.FromSeconds(30)) throw new ArgumentOutOfRangeException(nameof(interval));
        Interval = interval;
    }

    public void Activate() => IsActive = true;
    public void Deactivate() => IsActive = false;

    private static bool IsValidSha256(string value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}

/*
 * Helpers for the support-command update flow. ReleasePath maps a strictly numeric three-part
 * version to a folder under SupportProtocol.Root. ExtractAsync unpacks a ZIP package into a new
 * release folder with size, disk-space and path checks. It requires that the target does not exist
 * yet and that the result contains the player and updater executables. WriteResult and AtomicWrite
 * publish status files by writing a temporary file and moving it into place.
 */
using System.IO.Compression;

namespace BelriNix.Infrastructure.Online;

/// <summary>Instalação em staging, troca de estado e escrita atômica dos arquivos de suporte.</summary>
public static partial class SupportCommandFiles
{
    public const string PlayerExecutable = "NORROVIO.Player.exe";
    public static string ReleasePath(string version)
    {
        if (!Version.TryParse(version, out _) || version.Split('.').Length != 3 || version.Any(c => !char.IsAsciiDigit(c) && c != '.')) throw new InvalidDataException("Invalid release version.");
        return Path.Combine(SupportProtocol.Root, "releases", version);
    }
    public static async Task ExtractAsync(string package, string target, CancellationToken token = default)
    {
        if (Directory.Exists(target)) throw new IOException("Release directory already exists.");
        using var archive = ZipFile.OpenRead(package);
        // The cap of 20,000 entries and the checked sum of declared sizes bound the work before
        // anything is written; an overflowing sum throws OverflowException.
        if (archive.Entries.Count > 20000) throw new InvalidDataException("Too many package entries.");
        long uncompressed = 0;
        foreach (var e in archive.Entries) checked { uncompressed += e.Length; }
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target)) ?? throw new IOException("Invalid update target."));
        // Needs free space for every declared uncompressed byte plus 256 MB of headroom on the
        // target's drive.
        if (drive.AvailableFreeSpace < checked(uncompressed + 256L * 1024 * 1024)) throw new IOException("Insufficient update disk space.");
        Directory.CreateDirectory(target);
        // The trailing separator stops a sibling such as "1.2.30" from passing the prefix test
        // meant for "1.2.3".
        var root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            var parts = entry.FullName.Replace('\\', '/').Split('/');
            // Rejects drive-qualified names, ".." segments and segments ending in a space or dot.
            // It also rejects entries whose Unix mode, in the high 16 bits of the external
            // attributes, marks a symbolic link.
            if (entry.FullName.Contains(':') || parts.Any(p => p == ".." || p.EndsWith(' ') || p.EndsWith('.')) || ((int)entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                throw new InvalidDataException("Unsafe package entry.");
            var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package path escapes release directory.");
            // Names that end in a separator are directory entries and only create folders.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) { Directory.CreateDirectory(destination); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var input = entry.Open();
            // CreateNew makes a duplicate entry name fail instead of overwriting a file written
            // earlier.
            await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[64 * 1024]; long written = 0;
            // Counts the decompressed bytes and throws as soon as they pass the length declared in
            // the archive, so output never grows beyond it.
            while (true) { var r = await input.ReadAsync(buffer, token); if (r == 0) break; written += r; if (written > entry.Length) throw new InvalidDataException("Archive entry exceeds declared size."); await output.WriteAsync(buffer.AsMemory(0, r), token); }
            // Also catches a stream that ends before the declared length.
            if (output.Length != entry.Length) throw new InvalidDataException("Incomplete package entry.");
        }
        if (!File.Exists(Path.Combine(target, PlayerExecutable)) || !File.Exists(Path.Combine(target, "NORROVIO.Player.Updater.exe"))) throw new InvalidDataException("Incomplete NORROVIO PLAYER distribution.");
    }
    /// <summary>
    /// Always targets result.json, so each call replaces the previous result.
    /// </summary>
    public static void WriteResult(string id, string status) => AtomicWrite("result.json", System.Text.Json.JsonSerializer.Serialize(new SupportCommandResult(id, status), SupportProtocol.Json));
    public static void AtomicWrite(string name, string content)
    {
        // The name must be a bare file name, with no directory part and no colon.
        if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name || name.Contains(':')) throw new InvalidDataException("Invalid support file name.");
        Directory.CreateDirectory(SupportProtocol.Root);
        var destination = Path.Combine(SupportProtocol.Root, name);
        // The GUID suffix gives each write its own temporary file, so concurrent writers do not
        // share one.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The overwriting move replaces the destination in one step; the finally block deletes the
        // temporary file only when the write or the move failed.
        try { File.WriteAllText(temporary, content); File.Move(temporary, destination, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

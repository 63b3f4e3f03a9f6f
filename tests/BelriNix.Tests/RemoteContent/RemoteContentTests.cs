/*
 * Exercises each step of handling one remote file in a temporary folder: the downloader checked
 * against descriptor hashes through a fake HTTP handler, InspectFile's result for a file whose
 * hash does not match, and the repository's revision rules on a SQLite database in that folder.
 * Dispose clears the SQLite pools before deleting the folder, since pooled connections can keep
 * the database file open.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BelriNix.Infrastructure.Online;
using BelriNix.Infrastructure.Persistence;
using BelriNix.Player.Windows.Services;
using Microsoft.Data.Sqlite;

namespace BelriNix.Tests.RemoteContent;

/// <summary>
/// The steps RemoteContentService joins for one remote file: download, inspection, storage.
/// </summary>
public sealed class RemoteContentTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("belrinix-remote-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Every field is fixed except the size and the descriptor hash; both ids are new Guids on each
    /// call.
    /// </summary>
    private static RemoteContentItem Video(long size, string descriptorHash) =>
        new(Guid.NewGuid(), Guid.NewGuid(), "video", "Promo", 20, 180, true, 0, size, ".mp4", descriptorHash);

    /// <summary>Serves the descriptor for "metadata=1" and the given bytes for every part.</summary>
    private sealed class ContentHost(byte[] descriptor, byte[] part) : HttpMessageHandler
    {
        /// <summary>
        /// Requests whose query contains "metadata=1" get the descriptor; all others get the part
        /// bytes.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(request.RequestUri!.Query.Contains("metadata=1") ? descriptor : part)
            });
    }

    [Fact]
    public async Task Downloader_refuses_a_part_whose_hash_differs_from_the_descriptor()
    {
        var asset = Guid.NewGuid();
        // The descriptor declares one 100-byte part whose hash is that of 100 zero bytes.
        var descriptor = JsonSerializer.SerializeToUtf8Bytes(new RemoteContentDescriptor(asset, "video", 100, RemoteContentProtocol.ChunkBytes,
            [new RemoteContentPart(0, 100, Convert.ToHexString(SHA256.HashData(new byte[100])))]), SupportProtocol.Json);
        // The item's descriptor hash matches the serialized descriptor, so the descriptor passes
        // and only the part check can fail.
        var item = Video(100, Convert.ToHexString(SHA256.HashData(descriptor))) with { AssetId = asset };
        // 100 bytes of value 1, whose hash differs from the declared zero-byte hash.
        var tampered = Enumerable.Repeat((byte)1, 100).ToArray();
        var downloader = new RemoteContentDownloader(new HttpClient(new ContentHost(descriptor, tampered)), Guid.NewGuid(), () => "device-token", _folder);

        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(item, null, CancellationToken.None));
        // The refused download must leave no file at the asset path.
        Assert.False(File.Exists(downloader.AssetPath(item)));
    }

    [Fact]
    public void Inspection_refuses_a_file_that_does_not_match_its_descriptor()
    {
        var file = Path.Combine(_folder, "promo.mp4");
        File.WriteAllBytes(file, new byte[64]);

        // 64 zero bytes cannot hash to 64 'a' characters, so the file must be refused with result
        // 2.
        Assert.Equal(2, RemoteContentService.InspectFile(file, Video(64, new string('a', 64))));
    }

    [Fact]
    public async Task Repository_stores_prepared_content_and_refuses_another_publication_under_the_same_revision()
    {
        var database = new LocalDatabase(Path.Combine(_folder, "player.db"));
        await database.InitializeAsync();
        var repository = new RemoteContentRepository(database);
        var file = Path.Combine(_folder, "promo.mp4");
        File.WriteAllBytes(file, new byte[64]);
        var item = Video(64, new string('a', 64));
        PreparedRemoteContent[] prepared = [new(item, file, new string('b', 64))];
        var now = DateTimeOffset.UtcNow;
        // Each call creates new ids but keeps revision 1.
        RemoteContentManifest Publication() => new("content-manifest", Guid.NewGuid(), 1, Guid.NewGuid(), [item], false, now, now.AddHours(1));

        await repository.ApplyAsync(Publication(), prepared);

        Assert.Equal(1, await repository.RevisionAsync());
        Assert.Contains(file, await repository.ReferencedPathsAsync());
        // A second publication under revision 1 must throw even though its ids differ.
        await Assert.ThrowsAsync<InvalidDataException>(() => repository.ApplyAsync(Publication(), prepared));
    }

    [Fact]
    public async Task Repository_accepts_a_template_stored_under_the_older_fingerprint_with_its_sort_order()
    {
        var database = new LocalDatabase(Path.Combine(_folder, "player.db"));
        await database.InitializeAsync();
        var repository = new RemoteContentRepository(database);
        var file = Path.Combine(_folder, "frame.png");
        File.WriteAllBytes(file, new byte[64]);
        var item = new RemoteContentItem(Guid.NewGuid(), Guid.NewGuid(), "template", "Moldura", 20, 180, true, 0, 64, ".png", new string('a', 64));
        PreparedRemoteContent[] prepared = [new(item, file, new string('b', 64))];
        var now = DateTimeOffset.UtcNow;
        RemoteContentManifest Publication(long revision) => new("content-manifest", Guid.NewGuid(), revision, Guid.NewGuid(), [item], false, now, now.AddHours(1));
        await repository.ApplyAsync(Publication(1), prepared);

        // The older fingerprint held the sort order after the active flag and no client name.
        await using (var connection = new SqliteConnection(database.ConnectionString))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // The first statement builds the fingerprint from the row before the second sets
            // sort_order to 7, so the stored fingerprint and the row disagree on sort order.
            command.CommandText = "UPDATE remote_content_items SET fingerprint=(SELECT json_array(name,image_path,display_seconds,interval_seconds,active,sort_order,viewport_x,viewport_y,viewport_width,viewport_height,overlap_left,overlap_top,overlap_right,overlap_bottom) FROM template_items WHERE id=$id) WHERE id=$id;"
                + "UPDATE template_items SET sort_order=7 WHERE id=$id";
            command.Parameters.AddWithValue("$id", item.Id.ToString());
            await command.ExecuteNonQueryAsync();
        }

        // The revision reaching 2 shows this publication was accepted despite the rewritten
        // fingerprint.
        await repository.ApplyAsync(Publication(2), prepared);

        Assert.Equal(2, await repository.RevisionAsync());
    }
}

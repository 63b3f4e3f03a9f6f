using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Infrastructure.Online;
using BelriNix.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace BelriNix.Tests.Infrastructure;

/// <summary>
/// The licence check joined as App.xaml.cs joins it: the validating repository over the database,
/// the validation service with the built-in key, and the scheduler's first check, against a
/// licence server stood in by a handler.
/// </summary>
public sealed class LicenseValidationTests : IDisposable
{
    private const string DeviceToken = "device-token-1";
    private readonly string _root = Directory.CreateTempSubdirectory("belrinix-license-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// "tampered" is an ACTIVE state with a forged token written straight into the database,
    /// bypassing the validating repository; the check then finds the server refusing.
    /// </summary>
    [Theory]
    [InlineData("refusing", LicenseStatus.NotConfigured, "recusou a consulta (403)")]
    [InlineData("forged", LicenseStatus.NotConfigured, "Assinatura da licença inválida.")]
    [InlineData("unreachable", LicenseStatus.NotConfigured, "(HttpRequestException)")]
    [InlineData("tampered", LicenseStatus.SignatureFailed, "recusou a consulta (403)")]
    public async Task A_refusing_a_forged_or_an_unreachable_server_or_a_tampered_database_leaves_no_licence(string server, LicenseStatus status, string reason)
    {
        var installation = Guid.NewGuid();
        var database = new LocalDatabase(Path.Combine(_root, "data", "player.db"));
        await database.InitializeAsync();
        var config = OnlineLicenseConfigLoader.Load(_root);
        var repository = new ValidatingLicenseStateRepository(new LicenseStateRepository(database),
            new NetlifySignedLicenseStateValidator(config, new Ed25519Verifier(), () => DeviceToken));
        var seeded = LicenseState.NotConfiguredFor(installation, Guid.NewGuid(), DateTimeOffset.UtcNow);
        if (server == "tampered")
            await new LicenseStateRepository(database).SaveAsync(seeded with { Status = LicenseStatus.Active, SignedLicenseToken = JsonSerializer.Serialize(Forged(installation, config), JsonSerializerOptions.Web) });
        else
            await repository.SaveAsync(seeded);
        using var http = new HttpClient(new ReplyHandler(_ => server switch
        {
            "refusing" or "tampered" => new HttpResponseMessage(HttpStatusCode.Forbidden),
            "forged" => new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(Forged(installation, config)) },
            _ => throw new HttpRequestException("unreachable")
        }));
        var validation = new NetlifyLicenseValidationService(http, config, new Ed25519Verifier(), () => DeviceToken, deviceProof: new HeaderProof());
        var scheduler = new NetlifyLicenseScheduler(validation, repository, TimeSpan.FromHours(config.ValidationIntervalHours), TimeSpan.FromSeconds(30));

        await scheduler.TriggerNowAsync();

        var saved = (await repository.GetAsync())!;
        Assert.Equal((status, false, (string?)null, (DateTimeOffset?)null), (saved.Status, saved.IsSignatureVerified, saved.SignedLicenseToken, saved.ValidUntilUtc));
        Assert.Contains(reason, saved.FailureReason);
    }

    /// <summary>An ACTIVE reply right in every field but the signature, which no key made.</summary>
    private static NetlifyLicenseResponse Forged(Guid installation, OnlineLicenseConfig config)
    {
        var now = DateTimeOffset.UtcNow;
        return new(installation.ToString().ToUpperInvariant(), "ACTIVE", "", now.ToString("O"), now.ToString("O"), now.AddDays(2).ToString("O"),
            config.KeyId, config.SignatureAlgorithm, LicenseDeviceBinding.Compute(DeviceToken), Convert.ToBase64String(new byte[64]));
    }
}

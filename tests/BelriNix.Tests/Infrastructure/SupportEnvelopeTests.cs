/*
 * Tests the support command protocol. SupportProtocol.Validate checks a signed envelope's
 * signature, its target installation, its validity window and its command kind.
 * SupportCommandFiles records accepted commands on disk, so a command id cannot run twice, even
 * after the state is reloaded at startup. Envelopes are signed with an Ed25519 pair generated once
 * per run, and its public PEM is passed to Validate. File tests run inside InSupportHome, which
 * points XDG_DATA_HOME at a temporary folder and restores it afterwards.
 */
using System.Text;
using System.Text.Json;
using BelriNix.Infrastructure.Online;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace BelriNix.Tests.Infrastructure;

/// <summary>
/// Envelopes are signed with a key made here and checked against that key passed in explicitly,
/// so the checks after the signature can be reached; the built-in key never accepts them.
/// The support folder lives under the per-user data root, which .NET reads from XDG_DATA_HOME at
/// each call, so the replay test moves it into a temporary folder and runs alone.
/// </summary>
[Collection(nameof(SupportEnvelopeTests))]
[CollectionDefinition(nameof(SupportEnvelopeTests), DisableParallelization = true)]
public sealed class SupportEnvelopeTests
{
    /// <summary>
    /// All tests share this one key pair. Pem is its public half, which the tests pass to Validate
    /// so their envelopes verify.
    /// </summary>
    private static readonly AsymmetricCipherKeyPair Keys = NewKeys();
    private static readonly string Pem = ToPem(Keys.Public);
    private readonly Guid _installation = Guid.NewGuid();
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;

    [Fact]
    public void Another_installation_an_expired_command_and_a_signature_of_another_key_are_refused()
    {
        // foreign is correctly signed but names a random installation. expired was issued ten
        // minutes before _now, so its five-minute window closed five minutes earlier.
        var foreign = Envelope(new SupportCommand(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), "set-muted", _now, _now.AddMinutes(5), Muted: true));
        var expired = Envelope(Command(_now.AddMinutes(-10)));

        Assert.Equal("Invalid command scope or validity.", Assert.Throws<InvalidDataException>(() => SupportProtocol.Validate(foreign, _installation, _now, Pem)).Message);
        Assert.Equal("Invalid command scope or validity.", Assert.Throws<InvalidDataException>(() => SupportProtocol.Validate(expired, _installation, _now, Pem)).Message);
        // Without the Pem argument, Validate checks against the built-in key, which did not make
        // this signature.
        Assert.Equal("Invalid command signature.", Assert.Throws<InvalidDataException>(() => SupportProtocol.Validate(Envelope(Command(_now)), _installation, _now)).Message);
    }

    /// <summary>
    /// RemoteSupportService takes the WPF window, so its command dispatch is followed through
    /// SupportProtocol.Validate, which it calls first.
    /// </summary>
    [Fact]
    public void A_signed_command_of_an_unknown_kind_is_refused()
    {
        Assert.Equal("set-muted", SupportProtocol.Validate(Envelope(Command(_now)), _installation, _now, Pem).Kind);
        // Only Kind differs from the accepted envelope above, so this refusal comes from the kind
        // check and not from the signature.
        Assert.Throws<InvalidDataException>(() => SupportProtocol.Validate(Envelope(Command(_now) with { Kind = "format-disk" }), _installation, _now, Pem));
    }

    [Fact]
    public void A_command_id_is_accepted_once_and_its_replay_is_refused_after_a_restart() => InSupportHome(() =>
        {
            var envelope = Envelope(Command(_now));
            var command = SupportProtocol.Validate(envelope, _installation, _now, Pem);
            var fingerprint = SupportProtocol.EnvelopeFingerprint(envelope);
            // The state is loaded fresh before any command. CanAccept approves the command on it,
            // and BeginValidatedCommand then records the command with its envelope fingerprint.
            var fresh = SupportCommandFiles.LoadCommandStateOrRecover(_now);

            Assert.True(SupportCommandFiles.CanAccept(fresh, command));
            SupportCommandFiles.BeginValidatedCommand(command, fingerprint, fresh);
            SupportCommandFiles.WriteResult(command.Id, "applied");

            // Loading through the startup path stands in for a restart. The stored status
            // "applied" means the command may neither resume nor begin again with the same id.
            var restarted = SupportCommandFiles.LoadCommandStateForStartup(_now);
            Assert.Equal((command.Id, "applied"), (restarted!.CommandId, restarted.Status));
            Assert.False(SupportCommandFiles.CanResumeCommand(restarted, command, fingerprint, _now));
            Assert.Throws<InvalidDataException>(() => SupportCommandFiles.BeginValidatedCommand(command, fingerprint, restarted));
            // A different command, with a new id and issued one second later, is still accepted on
            // the same reloaded state.
            Assert.True(SupportCommandFiles.CanAccept(restarted, SupportProtocol.Validate(Envelope(Command(_now.AddSeconds(1))), _installation, _now, Pem)));
        });

    [Fact]
    public void The_sweep_keeps_the_running_restart_files_and_a_fresh_write_and_drops_the_rest() => InSupportHome(() =>
        {
            var restart = new SupportCommand(Guid.NewGuid().ToString(), _installation.ToString(), "restart-app", _now, _now.AddMinutes(5));
            SupportCommandFiles.BeginValidatedCommand(restart, "fingerprint", null);
            SupportCommandFiles.WriteResult(restart.Id, "restarting");
            string Touch(string name) { var path = Path.Combine(SupportProtocol.Root, name); File.WriteAllText(path, ""); return path; }
            // Kept: the healthy marker named after the running restart command, and a freshly
            // written result temp file. Dropped: a restart file for an unknown id, and a temp file
            // aged one hour by the next line.
            var kept = new[] { Touch(restart.Id + ".restart-healthy"), Touch("result.json." + Guid.NewGuid().ToString("N") + ".tmp") };
            var dropped = new[] { Touch(Guid.NewGuid() + ".restart.json"), Touch("result.json." + Guid.NewGuid().ToString("N") + ".tmp") };
            File.SetLastWriteTimeUtc(dropped[1], DateTime.UtcNow.AddHours(-1));

            SupportCommandFiles.SweepSupportArtifacts();

            Assert.All(kept, path => Assert.True(File.Exists(path)));
            Assert.All(dropped, path => Assert.False(File.Exists(path)));
        });

    private static void InSupportHome(Action test)
    {
        var home = Directory.CreateTempSubdirectory("belrinix-support-").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            // Proves that Root was read from the overridden variable, so nothing is written into
            // the real user folder.
            Assert.StartsWith(home, SupportProtocol.Root);
            test();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(home, true);
        }
    }

    private SupportCommand Command(DateTimeOffset issuedAt)
        => new(Guid.NewGuid().ToString(), _installation.ToString(), "set-muted", issuedAt, issuedAt.AddMinutes(5), Muted: true);

    private static SupportEnvelope Envelope(SupportCommand command)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(command, SupportProtocol.Json);
        // The signature covers the fixed prefix followed by the payload, but the envelope carries
        // only the payload. Validate must rebuild the same bytes for the signature to match.
        var message = Encoding.UTF8.GetBytes("BelriNix.Support.v1\n").Concat(payload).ToArray();
        var signer = new Ed25519Signer();
        signer.Init(true, Keys.Private);
        signer.BlockUpdate(message, 0, message.Length);
        return new SupportEnvelope(Convert.ToBase64String(payload), Convert.ToBase64String(signer.GenerateSignature()), SupportProtocol.KeyId);
    }

    private static AsymmetricCipherKeyPair NewKeys()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private static string ToPem(AsymmetricKeyParameter key)
    {
        using var writer = new StringWriter();
        new Org.BouncyCastle.OpenSsl.PemWriter(writer).WriteObject(key);
        return writer.ToString();
    }
}

using System.Text;
using System.Text.Json;
using BelriNix.Infrastructure.Online;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace BelriNix.Tests.RemoteContent;

/// <summary>
/// RemoteSupportService takes the WPF window, so its command dispatch is followed through
/// SupportProtocol.Validate, which it calls first. The envelopes are signed with a key made here
/// and checked against that key passed in explicitly; the built-in key is never met.
/// </summary>
public sealed class SupportCommandKindTests
{
    [Fact]
    public void A_signed_command_of_an_unknown_kind_is_refused()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var keys = generator.GenerateKeyPair();
        using var pem = new StringWriter();
        new Org.BouncyCastle.OpenSsl.PemWriter(pem).WriteObject(keys.Public);
        var installation = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        SupportEnvelope Envelope(string kind)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new SupportCommand(Guid.NewGuid().ToString(), installation.ToString(), kind, now, now.AddMinutes(5), Muted: true), SupportProtocol.Json);
            var signer = new Ed25519Signer();
            signer.Init(true, keys.Private);
            var message = Encoding.UTF8.GetBytes("BelriNix.Support.v1\n").Concat(payload).ToArray();
            signer.BlockUpdate(message, 0, message.Length);
            return new SupportEnvelope(Convert.ToBase64String(payload), Convert.ToBase64String(signer.GenerateSignature()), SupportProtocol.KeyId);
        }

        Assert.Equal("set-muted", SupportProtocol.Validate(Envelope("set-muted"), installation, now, pem.ToString()).Kind);
        Assert.Throws<InvalidDataException>(() => SupportProtocol.Validate(Envelope("format-disk"), installation, now, pem.ToString()));
    }
}

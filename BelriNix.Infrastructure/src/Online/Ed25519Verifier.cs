/*
 * Verifies an Ed25519 signature with BouncyCastle, reading the public key from PEM text. A PEM
 * object that is not an Ed25519 public key yields false, as does any exception while parsing or
 * verifying, so callers never see an error.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using BelriNix.Application.Abstractions;

namespace BelriNix.Infrastructure.Online;

public sealed class Ed25519Verifier : IEd25519PublicKeyVerifier
{
    public bool Verify(byte[] data, byte[] signature, string publicKeyPem)
    {
        try
        {
            using var reader = new StringReader(publicKeyPem);
            var pemReader = new PemReader(reader);

            if (pemReader.ReadObject() is not Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters publicKey)
            {
                return false;
            }

            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(data, 0, data.Length);

            return verifier.VerifySignature(signature);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

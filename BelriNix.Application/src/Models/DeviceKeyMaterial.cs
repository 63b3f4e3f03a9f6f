/*
 * Immutable record grouping public key text, private key bytes, algorithm name, key version and
 * creation time.
 */
using System;

namespace BelriNix.Application.Models;

public sealed record DeviceKeyMaterial(
    string PublicKey,
    byte[] ProtectedPrivateKey,
    string KeyAlgorithm,
    int KeyVersion,
    DateTimeOffset CreatedAtUtc);

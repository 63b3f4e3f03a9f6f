/*
 * Bundles a support payload with its signature and key id; the licence authority validates it as a
 * receipt and saves blocking ones to disk.
 */
namespace BelriNix.Infrastructure.Online;

public sealed record SupportEnvelope(
    string Payload,
    string Signature,
    string KeyId);

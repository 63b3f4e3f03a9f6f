/*
 * Carries a signed payload together with its signature and key identifier.
 */
using System.Text.Json.Serialization;

namespace BelriNix.Infrastructure.Online;
public sealed record SupportEnvelope(string Payload,string Signature,string KeyId);

using BelriNix.Infrastructure.Online;

namespace BelriNix.Agent;

/// <summary>
/// The support panel's reply to the Agent's status report: the signed receipt, an optional signed
/// Player update and an optional signed command, each validated before use.
/// </summary>
internal sealed record AgentReply(
    SupportEnvelope? Command,
    SupportEnvelope? Receipt,
    SupportEnvelope? Update = null);

/*
 * Immutable records for remote content: a manifest of items with optional settings, an asset
 * descriptor split into hashed parts, and a status snapshot.
 */
using System;

namespace BelriNix.Infrastructure.Online
{
    /// <summary>
    /// The last three parameters are optional and default to null when omitted.
    /// </summary>
    public sealed record RemoteContentManifest(
        string Kind,
        Guid InstallationId,
        long Revision,
        Guid PublicationId,
        RemoteContentItem[] Items,
        bool OverwriteLocal,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        RemoteLogoSettings LogoSettings = null,
        BelriNix.Application.Models.TemplateVideoViewportSettings TemplateViewport = null,
        RemotePlaybackRules PlaybackRules = null);

    public sealed record RemoteContentPart(
        int Index,
        int Size,
        string Sha256);

    public sealed record RemoteContentDescriptor(
        Guid AssetId,
        string Kind,
        long Size,
        int ChunkSize,
        RemoteContentPart[] Parts);

    /// <summary>
    /// Every parameter has a default, so new RemoteContentStatus() gives revision 0, state "idle",
    /// progress 0 and no error or item.
    /// </summary>
    public sealed record RemoteContentStatus(
        long Revision = 0,
        long AppliedRevision = 0,
        string State = "idle",
        int Progress = 0,
        string Error = null,
        Guid? ItemId = null);
}

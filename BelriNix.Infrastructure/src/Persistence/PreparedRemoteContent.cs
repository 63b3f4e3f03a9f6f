/*
 * Pairs a remote content item with its local file path and SHA-256 hash.
 */
using BelriNix.Infrastructure.Online;

namespace BelriNix.Infrastructure.Persistence;

public sealed record PreparedRemoteContent(RemoteContentItem Item, string Path, string Sha256);

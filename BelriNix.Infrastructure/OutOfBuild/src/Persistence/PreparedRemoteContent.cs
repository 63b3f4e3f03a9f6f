namespace BelriNix.Infrastructure.Persistence;

/// <summary>Conteúdo remoto validado em disco e pronto para montagem transacional.</summary>
public sealed record PreparedRemoteContent(
    Online.RemoteContentItem Item,
    string Path,
    string Sha256);

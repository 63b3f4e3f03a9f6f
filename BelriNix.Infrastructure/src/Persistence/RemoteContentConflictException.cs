/*
 * Signals, with a fixed Portuguese message, that content was changed on the client's computer,
 * optionally carrying the item id.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using BelriNix.Infrastructure.Online;

namespace BelriNix.Infrastructure.Persistence;

public sealed class RemoteContentConflictException(Guid? itemId = null)
    : Exception("O conteúdo foi alterado no computador do cliente. Revise antes de substituir os ajustes locais.")
{
    public Guid? ItemId { get; } = itemId;
}

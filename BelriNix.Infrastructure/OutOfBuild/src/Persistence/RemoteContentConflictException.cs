namespace BelriNix.Infrastructure.Persistence;

/// <summary>Indica que uma arte substituída à mão teve vínculo remoto alterado concorrentemente.</summary>
public sealed class RemoteContentConflictException : Exception
{
    /// <summary>
    /// itemId stays null when the conflicting item is not known; the message is fixed and shown in
    /// Portuguese.
    /// </summary>
    public RemoteContentConflictException(Guid? itemId = null)
        : base("O conteúdo foi alterado no computador do cliente. Revise antes de substituir os ajustes locais.")
    {
        ItemId = itemId;
    }

    public Guid? ItemId { get; }
}

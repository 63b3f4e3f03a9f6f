/*
 * Wraps a SpecialScreenMessage as a read-only history row, turning blank names or text into fixed
 * Portuguese placeholders and the status enum into a label.
 */
using BelriNix.Application.Models;

namespace BelriNix.Player.Windows.ViewModels;

public sealed class MessageHistoryRowViewModel
{
    public MessageHistoryRowViewModel(SpecialScreenMessage message)
    {
        Message = message;
    }

    public SpecialScreenMessage Message { get; }
    public string Client => !string.IsNullOrWhiteSpace(Message.PersonName) ? Message.PersonName : "Sem cliente";
    public string Text => !string.IsNullOrWhiteSpace(Message.FinalMessage) ? Message.FinalMessage : "Mensagem com foto";
    /// <summary>
    /// CreatedAt is converted to local time before formatting, giving a day-first, 24-hour stamp
    /// such as "05/03/2024 14:07".
    /// </summary>
    public string CreatedAtText => Message.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    public string DurationText => $"{Message.DurationSeconds}s";
    /// <summary>
    /// Any status not listed here, including values added to the enum later, shows as "Aguardando".
    /// </summary>
    public string StatusText => Message.Status switch
    {
        SpecialMessageStatus.Draft => "Rascunho",
        SpecialMessageStatus.Scheduled => "Agendada",
        SpecialMessageStatus.Displaying => "Exibindo",
        SpecialMessageStatus.Displayed => "Exibida",
        SpecialMessageStatus.Failed => "Falhou",
        SpecialMessageStatus.Archived => "Arquivada",
        _ => "Aguardando"
    };

    /// <summary>
    /// Every status except Archived counts as active.
    /// </summary>
    public bool IsActive => Message.Status is not SpecialMessageStatus.Archived;
}

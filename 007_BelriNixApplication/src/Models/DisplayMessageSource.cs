namespace BelriNix.Application.Models;

public enum DisplayMessageSource
{
    AdminPanel,
    QrCode
}

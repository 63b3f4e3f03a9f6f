/*
 * Origins of a display message; AdminPanel, first, is the default value.
 */
namespace BelriNix.Application.Models;

public enum DisplayMessageSource
{
    AdminPanel,
    QrCode,
    ALGARISMOS24horasAPI,
    InstantSupport,
    Online
}

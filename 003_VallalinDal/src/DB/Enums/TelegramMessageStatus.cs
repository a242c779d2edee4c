namespace Vallalin.Dal.DB.Enums;

/// <summary>
/// Pascal-case members alias lowercase ones, so Fail equals error, value 3.
/// </summary>
public enum TelegramMessageStatus
{
    sending,
    pending,
    ok,
    error,
    Pending = pending,
    Ok = ok,
    Fail = error
}

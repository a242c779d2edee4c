/*
 * Email send state. New and Pending share NotSent's 0, and Failed shares CanNotBeSent's 2.
 */
namespace Vallalin.Common.Enums;

public enum EmailMessageStatus
{
    NotSent,
    New = NotSent,
    Pending = NotSent,
    Sent,
    CanNotBeSent,
    Failed = CanNotBeSent
}

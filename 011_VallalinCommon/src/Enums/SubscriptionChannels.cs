/*
 * Bit flags for notification channels, so Email | Telegram is 3 and None is 0.
 */
using System;

namespace Vallalin.Common.Enums;

[Flags]
public enum SubscriptionChannels : long
{
    None = 0,
    Email = 1,
    Telegram = 2,
}

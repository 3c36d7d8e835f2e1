/*
 * Bit flags naming where a notification appears; each combined member is a union of single
 * channels, so ToastAndInApp is 3.
 */
namespace IXVEVO.Omen.Core.Common.Enums
{
    using System;

    [Flags]
    public enum NotificationType
    {
        None = 0,
        InApp = 1,
        Toast = 2,
        SysTray = 4,
        ToastAndInApp = Toast | InApp,
        InAppAndSysTray = InApp | SysTray,
    }
}

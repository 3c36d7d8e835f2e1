namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utility
{
    /// <summary>
    /// The operating system's toast setting for the app.
    /// </summary>
    public enum NotificationSettingState
    {
        /// <summary>
        /// Any toast setting other than the two disabled ones maps here.
        /// </summary>
        ENABLED,
        BLOCKEDFORAPPS,
        BLOCKEDFORALL,
    }
}

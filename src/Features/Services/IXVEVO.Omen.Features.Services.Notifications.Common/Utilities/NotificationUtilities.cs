namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utilities
{
    using IXVEVO.UnifiedLogin.Utilities;

    public static class NotificationUtilities
    {
        public static bool IsUserLoggedIn()
        {
            return LoginUtilities.IsSignedIn;
        }

        /// <summary>
        /// The notifications the user has not seen yet: unexpired, neither shown nor dismissed nor blocked.
        /// </summary>
        public static int GetUnseenNotificationsCountFromDB()
        {
            return new NotificationRepositoryHelper().GetNotificationsFromRepo().Count;
        }
    }
}

/*
 * A notification template with category, subcategory and title, as stored from the server's
 * templates list.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Models
{
    public class NotificationTemplate
    {
        public string Category { get; set; }

        public string SubCategory { get; set; }

        /// <summary>May hold {{notificationCount}}.</summary>
        public string Title { get; set; }
    }
}

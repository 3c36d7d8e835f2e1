/*
 * Both public methods run one conversion: lower-case the server name, split it on underscores and
 * capitalise the first letter of each piece.
 */
namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utilities
{
    using System.Text;

    /// <summary>
    /// Maps the server's page names (GALLERY_HOME) to the foreground's (GalleryHome).
    /// </summary>
    public class PromotedPageMapper
    {
        public string GetClientSidePromotedPage(string promotedPage)
        {
            return ToClientName(promotedPage);
        }

        public string GetClientSidePromotedPageSecondLevel(string promotedPageSecondLevel)
        {
            return ToClientName(promotedPageSecondLevel);
        }

        private static string ToClientName(string serverName)
        {
            if (string.IsNullOrEmpty(serverName))
            {
                return serverName;
            }

            // GALLERY_HOME gives gallery and home, then GalleryHome; empty pieces from doubled or
            // edge underscores add nothing, so __A__B gives AB.
            var words = serverName.ToLowerInvariant().Split('_');
            var clientName = new StringBuilder();
            foreach (var word in words)
            {
                clientName.Append(word.Length > 0 ? char.ToUpperInvariant(word[0]) + word.Substring(1) : word);
            }

            return clientName.ToString();
        }
    }
}

namespace IXVEVO.Omen.Features.Services.Notifications.Common.Utilities
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using IXVEVO.Omen.Core.Utilities;

    /// <summary>
    /// Requests to the notification server, whose address is the NotificationServerUrl setting.
    /// </summary>
    internal static class NotificationServerClient
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <returns>The body (null unless the request succeeded) and the status code; ServiceUnavailable when the server cannot be reached.</returns>
        public static async Task<(byte[] Body, int StatusCode)> GetAsync(string path)
        {
            try
            {
                var address = SettingsFile.Get<string>("NotificationServerUrl", null);
                using (var response = await Client.GetAsync(address.TrimEnd('/') + "/" + path))
                {
                    OMENEventSource.Log.Info($"NotificationServerClient: GET {path}: {(int)response.StatusCode}");
                    return (response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null, (int)response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error($"NotificationServerClient: GET {path}: {ex.Message}");
                return (null, (int)HttpStatusCode.ServiceUnavailable);
            }
        }
    }
}

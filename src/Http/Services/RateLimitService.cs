/*
 * Asks an external rate-limit service over HTTP whether a database user may make another call, and
 * allows every call when no service url is given.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace act.web.http.Services
{
    public interface IRateLimitService
    {
        Task<bool> IsAllowedAsync(string database, string userName);
    }

    /// <summary>With no url (an installation on the premises) every call may go on.</summary>
    public class RateLimitService : IRateLimitService
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly string query;

        public RateLimitService(string appID, string appKey, string providerKey, string url)
        {
            // Built once with the escaped ids and ending at caller=, so each call only appends its
            // escaped database/user, e.g. caller=Sales%2Fann.
            query = string.IsNullOrEmpty(url) ? null : $"{url}?appID={Uri.EscapeDataString(appID ?? "")}&appKey={Uri.EscapeDataString(appKey ?? "")}"
                + $"&providerKey={Uri.EscapeDataString(providerKey ?? "")}&caller=";
        }

        public async Task<bool> IsAllowedAsync(string database, string userName)
        {
            if (query == null)
            {
                return true;
            }

            using (var response = await Client.GetAsync(query + Uri.EscapeDataString(database + "/" + userName)))
            {
                // Any status other than a success status, such as 429, counts as refused.
                return response.IsSuccessStatusCode;
            }
        }
    }
}

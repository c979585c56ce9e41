using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace act.web.http.Services
{
    public interface IRateLimitService
    {
        Task<bool> IsAllowedAsync(string database, string userName);
    }

    /// <summary>
    /// Puts each call to the rate-limit service at the url; with no url (an installation on the
    /// premises) every call may go on.
    /// </summary>
    public class RateLimitService : IRateLimitService
    {
        #region Ctor

        public RateLimitService(string appID, string appKey, string providerKey, string url)
        {
            this.url = url;
            query = $"?appID={Uri.EscapeDataString(appID ?? "")}&appKey={Uri.EscapeDataString(appKey ?? "")}"
                + $"&providerKey={Uri.EscapeDataString(providerKey ?? "")}&caller=";
        }

        #endregion

        #region Variables

        private static readonly HttpClient Client = new HttpClient();

        private readonly string url;
        private readonly string query;

        #endregion

        #region Methods

        public async Task<bool> IsAllowedAsync(string database, string userName)
        {
            if (string.IsNullOrEmpty(url))
            {
                return true;
            }

            using (var response = await Client.GetAsync(url + query + Uri.EscapeDataString(database + "/" + userName)))
            {
                return response.IsSuccessStatusCode;
            }
        }

        #endregion
    }
}

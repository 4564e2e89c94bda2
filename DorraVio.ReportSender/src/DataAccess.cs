/*
 * Fetches sending items and package files from a client's API and posts sending events back,
 * exchanging JSON. Each call resolves a relative path against that client's base address. Both GET
 * methods share one generic helper, and every call checks the HTTP status before reading the body.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Sending.Entities;

namespace DorraVio.ReportSender
{
    /// <summary>
    /// HTTP client of the clients' API servers. A failed HTTP status throws.
    /// </summary>
    public class DataAccess
    {
        /// <summary>
        /// One HttpClient serves all calls and clients, because every request carries its own
        /// absolute URI.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        public Task<SendingItem[]> GetItemsToSend(ClientInfo clientInfo, string destinationType)
        {
            // Escaping keeps characters such as & or spaces in destinationType from splitting the
            // query string.
            return Get<SendingItem[]>(clientInfo, "api/sending/items?destinationType=" + Uri.EscapeDataString(destinationType));
        }

        public Task<SendingFile> GetFileToSend(ClientInfo clientInfo, long packageId)
        {
            return Get<SendingFile>(clientInfo, "api/sending/file?packageId=" + packageId);
        }

        public async Task<bool> AddSendingEvents(ClientInfo clientInfo, long packageId, SendingEvent[] events)
        {
            string json = JsonConvert.SerializeObject(new AddSendingEventsRequest { PackageId = packageId, Events = events });
            using (HttpResponseMessage response = await _httpClient.PostAsync(new Uri(new Uri(clientInfo.BaseAddress), "api/sending/events"),
                       new StringContent(json, Encoding.UTF8, "application/json")))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<bool>(await response.Content.ReadAsStringAsync());
            }
        }

        private async Task<T> Get<T>(ClientInfo clientInfo, string query)
        {
            using (HttpResponseMessage response = await _httpClient.GetAsync(new Uri(new Uri(clientInfo.BaseAddress), query)))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
        }
    }
}

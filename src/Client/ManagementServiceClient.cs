/*
 * Lists the queues of one RabbitMQ virtual host through the broker's HTTP management API. The
 * constructor sets the base address and a Basic authorization header on one HttpClient, so every
 * request from GetQueuesAsync carries the same credentials. Dispose releases that client together
 * with the handler it owns.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SecureConnect.Configuration;
using SecureConnect.Models;

namespace SecureConnect.Client
{
    public class ManagementServiceClient : IManagementServiceClient
    {
        private readonly HttpClient _httpClient;
        private readonly Uri _baseUri;

        public ManagementServiceClient(ManagementApiOptions options)
            : this(options, CreateHandler(options))
        {
        }

        /// <summary>
        /// Accepts any message handler. The HttpClient built here takes ownership of it, so the
        /// caller must not dispose or reuse the handler once this client is disposed.
        /// </summary>
        internal ManagementServiceClient(ManagementApiOptions options, HttpMessageHandler handler)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            _baseUri = options.BuildBaseUri();
            _httpClient = new HttpClient(handler, disposeHandler: true);

            // The credentials are "username:password" encoded as UTF-8 and then Base64. For
            // example, user "a" with password "b" gives "a:b" and the header value "Basic YTpi".
            var credentials = $"{options.Username}:{options.Password}";
            var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
        }

        private static HttpClientHandler CreateHandler(ManagementApiOptions options)
        {
            var handler = new HttpClientHandler();
            if (options.AcceptInvalidCerts)
            {
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) => true;
            }

            return handler;
        }

        public async Task<IReadOnlyList<QueueInfo>> GetQueuesAsync(string vhost, CancellationToken cancellationToken = default)
        {
            // Unescaping before escaping accepts a vhost given either raw or already encoded. Both
            // "/" and "%2F" become "%2F", giving /api/queues/%2F rather than a double-encoded
            // %252F.
            var encodedVhost = Uri.EscapeDataString(Uri.UnescapeDataString(vhost));
            var requestUri = new Uri(_baseUri, $"/api/queues/{encodedVhost}");

            HttpResponseMessage response;
            try
            {
                response = await _httpClient
                    .GetAsync(requestUri, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is rewrapped, with the request address added.
                // Cancellation and other exceptions pass through unchanged.
                throw new HttpRequestException(
                    $"Failed to reach RabbitMQ management API at '{requestUri}': {ex.Message}",
                    ex);
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success reply is reported with its number and name, for example "401
                    // (Unauthorized)", without reading the body.
                    throw new HttpRequestException(
                        $"RabbitMQ management API request to '{requestUri}' failed with status code {(int)response.StatusCode} ({response.StatusCode}).");
                }

                var contentStream = await response.Content
                    .ReadAsStreamAsync()
                    .ConfigureAwait(false);

                // A body that is the JSON literal null deserializes to null and is returned as an
                // empty list.
                var queues = await JsonSerializer
                    .DeserializeAsync<List<QueueInfo>>(contentStream, (JsonSerializerOptions?)null, cancellationToken)
                    .ConfigureAwait(false) ?? new List<QueueInfo>();

                return queues;
            }
        }


        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}

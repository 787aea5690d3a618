/*
 * Asks the licence service how many support replies the user has not read yet. The request is
 * POST <licence service>/user-requests/v1/unread with the product, variant, game version and the
 * licence ticket, which is the user's proof of purchase: without a ticket nothing is sent and the
 * result is LicenseRequired. 401/403 map to LicenseRequired, 429 to RateLimited and every other
 * failure to Failed; a success body is {unreadCount, lastAdminMessageAtUtc}.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Requests
{
    internal sealed class DesktopUserRequestService
    {
        private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly string productId;
        private readonly string variantId;
        private readonly string serviceUrl;

        public DesktopUserRequestService(ProductDefinition product)
        {
            productId = product?.Manifest?.ProductId ?? string.Empty;
            variantId = product?.Manifest?.VariantId ?? string.Empty;
            serviceUrl = NormalizeServiceUrl(FirstNonEmpty(
                Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_SERVICE_URL"),
                Environment.GetEnvironmentVariable("ZALLEBEX_LICENSE_URL"),
                product?.Manifest?.LicenseServiceUrl));
        }

        public async Task<DesktopUserRequestUnreadResult> GetUnreadAsync(DesktopUserRequestChatInput input, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(input?.LicenseTicketJson))
            {
                return DesktopUserRequestUnreadResult.LicenseRequired();
            }

            if (serviceUrl.Length == 0)
            {
                return DesktopUserRequestUnreadResult.Failed();
            }

            try
            {
                using JsonDocument ticket = JsonDocument.Parse(input.LicenseTicketJson);
                string body = JsonSerializer.Serialize(new
                {
                    productId,
                    variantId,
                    gameVersionText = input.GameVersionText ?? string.Empty,
                    licenseTicket = ticket.RootElement
                });
                using StringContent content = new StringContent(body, Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await SharedHttpClient.PostAsync(serviceUrl + "/user-requests/v1/unread", content, cancellationToken).ConfigureAwait(false);
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    return DesktopUserRequestUnreadResult.LicenseRequired();
                }

                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    return DesktopUserRequestUnreadResult.RateLimited();
                }

                if (!response.IsSuccessStatusCode)
                {
                    return DesktopUserRequestUnreadResult.Failed();
                }

                using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                JsonElement root = document.RootElement;
                if (!root.TryGetProperty("unreadCount", out JsonElement unread) || !unread.TryGetInt32(out int unreadCount) || unreadCount < 0)
                {
                    return DesktopUserRequestUnreadResult.Failed();
                }

                DateTime? lastAdminMessageAtUtc = root.TryGetProperty("lastAdminMessageAtUtc", out JsonElement last) &&
                    last.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(last.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed)
                        ? parsed
                        : null;
                return DesktopUserRequestUnreadResult.SuccessResult(unreadCount, lastAdminMessageAtUtc);
            }
            catch
            {
                return DesktopUserRequestUnreadResult.Failed();
            }
        }

        /// <summary>
        /// HTTPS, or plain HTTP to a loopback host, like the other licence service calls; anything
        /// else gives an empty URL and the poll fails without a request.
        /// </summary>
        private static string NormalizeServiceUrl(string value)
        {
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri uri) ||
                !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            {
                return string.Empty;
            }

            return uri.AbsoluteUri.TrimEnd('/');
        }

        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }
    }
}

/*
 * Carries the inputs for one membership sign-in: the service base URL, the identifiers sent in the
 * start request, and the member details appended to the authorization page URL. Every string
 * defaults to empty rather than null.
 */
namespace ZalleBex.Shell.Desktop.Licensing
{
        internal sealed class DesktopExternalMembershipAuthRequest
        {
            public string ServiceUrl { get; set; } = string.Empty;
            /// <summary>
            /// When true, sign-in still starts a session with the service, then fails without
            /// opening a browser or polling.
            /// </summary>
            public bool HeadlessMockAuth { get; set; }
            public string ProductId { get; set; } = string.Empty;
            public string VariantId { get; set; } = string.Empty;
            public string Provider { get; set; } = string.Empty;
            public string LicenseTier { get; set; } = string.Empty;
            public string MemberId { get; set; } = string.Empty;
            public string MembershipStatus { get; set; } = string.Empty;
            public string EntitlementEndsAtUtc { get; set; } = string.Empty;
            public string DeviceId { get; set; } = string.Empty;
            public string Fingerprint { get; set; } = string.Empty;
            public string ClientVersion { get; set; } = string.Empty;
        }
}

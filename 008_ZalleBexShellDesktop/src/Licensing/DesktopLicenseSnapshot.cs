/*
 * Immutable view of one product's licence: the signed ticket the manager accepted, with the
 * status, binding scope, expiry and gates read from it, and a user message for a refused or lost
 * ticket. HasUsableTicket re-reads the clock, so a ticket stops being usable when it expires.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Shell.Desktop.Licensing
{
    internal sealed class DesktopLicenseSnapshot
    {
        public DesktopLicenseSnapshot(
            string ticketJson,
            bool ticketSignatureValid,
            string licenseStatus,
            string deviceBindingScope,
            DateTime? expiresAtUtc,
            IReadOnlyList<string> grantedLicenseGates,
            string message)
        {
            TicketJson = ticketJson ?? string.Empty;
            TicketSignatureValid = ticketSignatureValid;
            LicenseStatus = licenseStatus ?? string.Empty;
            DeviceBindingScope = deviceBindingScope ?? string.Empty;
            ExpiresAtUtc = expiresAtUtc;
            GrantedLicenseGates = grantedLicenseGates ?? Array.Empty<string>();
            Message = message ?? string.Empty;
        }

        public static DesktopLicenseSnapshot NotActivated { get; } = NotActivatedWith(string.Empty);

        public string TicketJson { get; }

        public bool TicketSignatureValid { get; }

        public string LicenseStatus { get; }

        public string DeviceBindingScope { get; }

        public DateTime? ExpiresAtUtc { get; }

        public IReadOnlyList<string> GrantedLicenseGates { get; }

        /// <summary>
        /// Why there is no usable ticket; empty when nothing was refused.
        /// </summary>
        public string Message { get; }

        public bool HasUsableTicket =>
            TicketSignatureValid &&
            !string.IsNullOrWhiteSpace(TicketJson) &&
            string.Equals(LicenseStatus, "active", StringComparison.OrdinalIgnoreCase) &&
            (!ExpiresAtUtc.HasValue || ExpiresAtUtc.Value > DateTime.UtcNow);

        public static DesktopLicenseSnapshot NotActivatedWith(string message)
        {
            return new DesktopLicenseSnapshot(string.Empty, false, string.Empty, string.Empty, null, Array.Empty<string>(), message);
        }
    }

    internal sealed class DesktopLicenseOperationResult
    {
        public DesktopLicenseOperationResult(bool success, string message, DesktopLicenseSnapshot snapshot)
        {
            Success = success;
            Message = message ?? string.Empty;
            Snapshot = snapshot ?? DesktopLicenseSnapshot.NotActivated;
        }

        public bool Success { get; }

        public string Message { get; }

        public DesktopLicenseSnapshot Snapshot { get; }
    }
}

/*
 * Keeps the remote content of the product settings window (announcements, activation guide,
 * activated-user support, contact, donation and purchase links) so the window opens on content
 * already loaded. Each part is loaded once and shared; a refresh, or a failed load, starts it
 * again on the next request. The activated support part is reloaded when the licence's usability
 * changes, since its content depends on it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalleBex.Shell.Desktop.Announcements;
using ZalleBex.Shell.Desktop.Contact;
using ZalleBex.Shell.Desktop.Donation;
using ZalleBex.Shell.Desktop.Licensing;
using ZalleBex.Shell.Desktop.Platform;

namespace ZalleBex.Shell.Desktop.AppRuntime
{
    internal sealed class DesktopSettingsContentCache
    {
        private readonly DesktopAnnouncementService announcementService;
        private readonly DesktopAnnouncementService activationGuideService;
        private readonly DesktopActivatedSupportService activatedSupportService;
        private readonly DesktopContactService contactService;
        private readonly DesktopDonationService donationService;
        private readonly Func<Task<PlatformPurchaseLinks>> loadPurchaseLinks;
        private readonly Dictionary<string, Task> loads = new Dictionary<string, Task>(StringComparer.Ordinal);
        private readonly object syncRoot = new object();

        public DesktopSettingsContentCache(
            DesktopAnnouncementService announcementService,
            DesktopAnnouncementService activationGuideService,
            DesktopActivatedSupportService activatedSupportService,
            DesktopContactService contactService,
            DesktopDonationService donationService,
            Func<Task<PlatformPurchaseLinks>> loadPurchaseLinks)
        {
            this.announcementService = announcementService ?? throw new ArgumentNullException(nameof(announcementService));
            this.activationGuideService = activationGuideService ?? throw new ArgumentNullException(nameof(activationGuideService));
            this.activatedSupportService = activatedSupportService ?? throw new ArgumentNullException(nameof(activatedSupportService));
            this.contactService = contactService ?? throw new ArgumentNullException(nameof(contactService));
            this.donationService = donationService ?? throw new ArgumentNullException(nameof(donationService));
            this.loadPurchaseLinks = loadPurchaseLinks;
        }

        public Task PrefetchAsync(DesktopLicenseSnapshot license)
        {
            return Task.WhenAll(
                GetAnnouncementsAsync(),
                GetActivationGuideAsync(),
                GetActivatedSupportAsync(license),
                GetContactAsync(),
                GetDonationAsync(),
                GetPurchaseLinksAsync());
        }

        public Task<DesktopAnnouncementResult> GetAnnouncementsAsync(bool refresh = false) => Get("announcements", announcementService.LoadAsync, refresh);

        public Task<DesktopAnnouncementResult> GetActivationGuideAsync(bool refresh = false) => Get("activation-guide", activationGuideService.LoadAsync, refresh);

        public Task<DesktopActivatedSupportResult> GetActivatedSupportAsync(DesktopLicenseSnapshot license, bool refresh = false)
        {
            return Get("activated-support|" + (license?.HasUsableTicket == true), () => activatedSupportService.LoadAsync(license), refresh);
        }

        public Task<DesktopContactResult> GetContactAsync(bool refresh = false) => Get("contact", contactService.LoadAsync, refresh);

        public Task<DesktopDonationResult> GetDonationAsync(bool refresh = false) => Get("donation", donationService.LoadAsync, refresh);

        public Task<PlatformPurchaseLinks> GetPurchaseLinksAsync(bool refresh = false)
        {
            return loadPurchaseLinks == null
                ? Task.FromResult(PlatformPurchaseLinks.Empty)
                : Get("purchase-links", loadPurchaseLinks, refresh);
        }

        private Task<T> Get<T>(string key, Func<Task<T>> load, bool refresh)
        {
            lock (syncRoot)
            {
                if (!refresh && loads.TryGetValue(key, out Task existing) && !existing.IsFaulted && !existing.IsCanceled)
                {
                    return (Task<T>)existing;
                }

                Task<T> started = Task.Run(load);
                loads[key] = started;
                return started;
            }
        }
    }
}

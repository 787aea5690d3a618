/*
 * The catalog's purchase links for one product, already filtered to enabled HTTPS links.
 */
using System;
using System.Collections.Generic;
using ZalleBex.Shell.Desktop.GameLibrary;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal sealed class PlatformPurchaseLinks
    {
        public static PlatformPurchaseLinks Empty { get; } = new PlatformPurchaseLinks(Array.Empty<PublicCatalogLink>());

        public PlatformPurchaseLinks(IReadOnlyList<PublicCatalogLink> links)
        {
            Links = links ?? Array.Empty<PublicCatalogLink>();
        }

        public IReadOnlyList<PublicCatalogLink> Links { get; }
    }
}

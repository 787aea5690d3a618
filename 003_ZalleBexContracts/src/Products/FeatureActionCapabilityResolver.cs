/*
 * Cleans a capability list once for every caller: names are trimmed, blank names dropped and
 * names that differ only in case kept once, in first-seen order with the first spelling.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalleBex.Contracts.Products;

public static class FeatureActionCapabilityResolver
{
    public static List<string> NormalizeCapabilities(IEnumerable<string>? capabilities)
    {
        return (capabilities ?? Enumerable.Empty<string>())
            .Where(capability => !string.IsNullOrWhiteSpace(capability))
            .Select(capability => capability.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/*
 * Decides which licence gates a desktop client may use. It calls the caller-supplied resolver held
 * in HostClientOptions, then checks the returned licence context against the options' product and
 * variant, its ticket signature, its status and its expiry. ResolveGrantedGates builds the gate
 * set that IsGateGranted searches, and an empty gate is always present so that ungated items pass.
 * HostArgumentMap is a string-keyed dictionary that treats null input as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.HostClient;

public sealed class HostArgumentMap : Dictionary<string, object>
{
    public HostArgumentMap()
    {
    }

    /// <summary>
    /// A null map yields an empty dictionary; otherwise the base constructor takes over the given
    /// entries.
    /// </summary>
    public HostArgumentMap(IDictionary<string, object>? values)
        : base(values ?? new Dictionary<string, object>())
    {
    }
}

internal static class HostClientLicenseContextResolver
{
    public static HostLicenseContextDto? ResolveContext(HostClientOptions? options)
    {
        // Any exception from the resolver is swallowed and treated as no context, so gate checks
        // deny instead of throwing.
        try
        {
            return options?.LicenseContextResolver?.Invoke();
        }
        catch
        {
            return null;
        }
    }

    public static IReadOnlyCollection<string> ResolveGrantedGates(HostClientOptions? options)
    {
        // The empty gate is seeded so that even an unusable context returns one entry, and the
        // case-insensitive set merges gates that differ only in case.
        var gates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            string.Empty,
        };
        var context = ResolveContext(options);
        if (!IsContextUsable(options, context))
        {
            return gates.ToList();
        }

        // A null gate list counts as empty, and blank gates are skipped; trimming lets " Pro "
        // match a query for "pro".
        foreach (var gate in context!.GrantedLicenseGates ?? new List<string>())
        {
            if (!string.IsNullOrWhiteSpace(gate))
            {
                gates.Add(Normalize(gate));
            }
        }

        return gates.ToList();
    }

    public static bool IsGateGranted(HostClientOptions? options, string licenseGate)
    {
        var normalizedGate = Normalize(licenseGate);
        // A null or blank gate means the item is ungated, so it is granted without calling the
        // resolver.
        if (string.IsNullOrWhiteSpace(normalizedGate))
        {
            return true;
        }

        // The resolver runs again on every call. A granted "all" matches any gate, so the set {"",
        // "all"} grants "cheats".
        return ResolveGrantedGates(options).Any(gate =>
            string.Equals(gate, normalizedGate, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(gate, "all", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsContextUsable(HostClientOptions? options, HostLicenseContextDto? context)
    {
        if (context == null || !context.TicketSignatureValid || string.IsNullOrWhiteSpace(context.SignedTicketJson))
        {
            return false;
        }

        // Product and variant are compared only when the options set them; blank option values
        // accept any context value.
        if (!string.IsNullOrWhiteSpace(options?.ProductId) &&
            !string.Equals(context.ProductId, options!.ProductId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(options?.VariantId) &&
            !string.Equals(context.VariantId, options!.VariantId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(context.LicenseStatus, "active", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A missing expiry never expires; otherwise the expiry must be strictly later than the
        // current UTC time.
        return !context.ExpiresAtUtc.HasValue || context.ExpiresAtUtc.Value > DateTime.UtcNow;
    }

    private static string Normalize(string? licenseGate)
        => string.IsNullOrWhiteSpace(licenseGate)
            ? string.Empty
            : licenseGate!.Trim();
}

public sealed class HostClientOptions
{
    public string ClientName { get; set; } = "ZalleBex.Shell.Desktop";
    public string ProductId { get; set; } = string.Empty;
    public string VariantId { get; set; } = string.Empty;
    public string RuntimeFamily { get; set; } = string.Empty;
    public string TargetProcess { get; set; } = string.Empty;
    public string TransportKind { get; set; } = "stub";
    public List<string> FeatureIds { get; set; } = new();
    public List<string> ActionIds { get; set; } = new();
    public List<string> Architectures { get; set; } = new();
    public string BundleId { get; set; } = string.Empty;
    public string SourceKind { get; set; } = string.Empty;
    public string ExecPackPath { get; set; } = string.Empty;
    public string LicenseProvider { get; set; } = string.Empty;
    public string TrainerHostExecutablePath { get; set; } = string.Empty;
    public ExecPackHostRouteProjection RouteProjection { get; set; } = ExecPackHostRouteProjection.Empty;
    public int ActionCount { get; set; }
    public bool ExecPackLoaded { get; set; }
    public int ExecPackWarningCount { get; set; }
    public List<string> GrantedLicenseGates { get; set; } = new();
    public Func<HostLicenseContextDto?>? LicenseContextResolver { get; set; }
}

/*
 * Keeps an activation ticket in a JSON cache file, encrypted with DPAPI for the current user plus
 * machine-binding entropy, and reads it back only when product, variant and binding hash all
 * match. Clear writes a sibling .invalidated marker holding a UTC time. Any cache whose savedAtUtc
 * is not later than that marker is refused, so an older cache copied back after clearing stays
 * unreadable. SaveTicket deletes the marker after writing, so the newest save is accepted again.
 * Every read failure yields an empty string rather than an exception.
 */
using System; using System.Collections.Generic; using System.IO; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace ZalleBex.Shell.Desktop.Licensing
{
    internal sealed class DesktopLicenseCacheStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
        private readonly string cachePath; private readonly string productId; private readonly string variantId; private readonly DesktopMachineBinding machineBinding; private readonly bool stripExecutionKeyEnvelope;
        /// <summary>
        /// Null paths and ids become empty strings. Only machineBinding is mandatory, because both
        /// the encryption entropy and the binding hash come from it.
        /// </summary>
        public DesktopLicenseCacheStore(string cachePath, string productId, string variantId, DesktopMachineBinding machineBinding, bool stripExecutionKeyEnvelope = false) { this.cachePath = cachePath ?? string.Empty; this.productId = productId ?? string.Empty; this.variantId = variantId ?? string.Empty; this.machineBinding = machineBinding ?? throw new ArgumentNullException(nameof(machineBinding)); this.stripExecutionKeyEnvelope = stripExecutionKeyEnvelope; }
        public string TryReadTicketJson()
        {
            if (!File.Exists(cachePath)) return string.Empty;
            // Checks run in this order: invalidation marker, schema string, identity fields, and
            // only then decryption; a mismatch at any step returns empty. Unprotect needs the same
            // entropy and Windows user that Protect used, so a file moved to another account or
            // binding fails and lands in the catch.
            try { using var document = JsonDocument.Parse(File.ReadAllText(cachePath, Encoding.UTF8)); var root = document.RootElement; if (IsInvalidated(root)) return string.Empty; if (!string.Equals(GetString(root, "schemaVersion"), "zallebex.local-license-cache.v2", StringComparison.Ordinal)) return string.Empty; if (!string.Equals(GetString(root, "productId"), productId, StringComparison.Ordinal) || !string.Equals(GetString(root, "variantId"), variantId, StringComparison.Ordinal) || !string.Equals(GetString(root, "machineBindingHash"), machineBinding.LocalBindingHash, StringComparison.Ordinal)) return string.Empty; var protectedTicket = GetString(root, "protectedTicket"); if (string.IsNullOrWhiteSpace(protectedTicket)) return string.Empty; var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedTicket), machineBinding.CreateEntropy(), DataProtectionScope.CurrentUser); return Encoding.UTF8.GetString(bytes); }
            catch { return string.Empty; }
        }
        public void SaveTicket(JsonElement ticket)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath) ?? string.Empty);
            // With stripping on, executionKeyEnvelope never reaches disk. Otherwise the element is
            // cloned so it stays valid after its parent document is disposed.
            var ticketToStore = stripExecutionKeyEnvelope ? RemoveExecutionKeyEnvelope(ticket) : ticket.Clone();
            var ticketJson = ticketToStore.GetRawText(); var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(ticketJson), machineBinding.CreateEntropy(), DataProtectionScope.CurrentUser);
            // savedAtUtc is written in round-trip format so IsInvalidated can parse it and compare
            // it with the marker time.
            var cache = new Dictionary<string, object?> { ["schemaVersion"] = "zallebex.local-license-cache.v2", ["savedAtUtc"] = DateTime.UtcNow.ToString("o"), ["productId"] = productId, ["variantId"] = variantId, ["machineBindingHash"] = machineBinding.LocalBindingHash, ["protectedTicket"] = Convert.ToBase64String(bytes) };
            File.WriteAllText(cachePath, JsonSerializer.Serialize(cache, JsonOptions), Encoding.UTF8);
            // This runs only after the write succeeds. If WriteAllText throws, the old marker
            // stays and the previous cache remains blocked.
            ClearInvalidationMarker();
        }
        public static JsonElement RemoveExecutionKeyEnvelope(JsonElement ticket)
        {
            // Non-object tickets, and objects without the property, are returned unchanged as a
            // clone.
            if (ticket.ValueKind != JsonValueKind.Object || !ticket.TryGetProperty("executionKeyEnvelope", out _)) { return ticket.Clone(); }
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                foreach (var property in ticket.EnumerateObject())
                {
                    if (string.Equals(property.Name, "executionKeyEnvelope", StringComparison.Ordinal)) { continue; }
                    writer.WritePropertyName(property.Name);
                    property.Value.WriteTo(writer);
                }
                writer.WriteEndObject();
            }
            // The rebuilt bytes are parsed again and the root cloned, because an element from the
            // using document would be invalid once that document is disposed.
            using var lessonDocument = JsonDocument.Parse(stream.ToArray());
            return lessonDocument.RootElement.Clone();
        }
        /// <summary>
        /// The marker is written before the delete, so the cache is still rejected on the next read
        /// even if the delete fails.
        /// </summary>
        public void Clear() { WriteInvalidationMarker(); try { if (File.Exists(cachePath)) File.Delete(cachePath); } catch { } }
        private string InvalidationMarkerPath => cachePath + ".invalidated";
        private bool IsInvalidated(JsonElement cacheRoot)
        {
            // An unparsable marker counts as MaxValue and a missing savedAtUtc as MinValue, and
            // both force invalidation; equal times also invalidate. Example: marker 10:00 with the
            // cache saved at 09:59 is rejected, while a save at 10:01 is accepted. Any I/O error
            // also counts as invalidated.
            try { if (!File.Exists(InvalidationMarkerPath)) return false; var invalidatedAt = DateTime.TryParse(File.ReadAllText(InvalidationMarkerPath, Encoding.UTF8), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : DateTime.MaxValue; var savedAt = DateTime.TryParse(GetString(cacheRoot, "savedAtUtc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var cachedAt) ? cachedAt : DateTime.MinValue; return savedAt <= invalidatedAt; }
            catch { return true; }
        }
        private void WriteInvalidationMarker() { try { Directory.CreateDirectory(Path.GetDirectoryName(InvalidationMarkerPath) ?? string.Empty); File.WriteAllText(InvalidationMarkerPath, DateTime.UtcNow.ToString("o"), Encoding.UTF8); } catch { } }
        private void ClearInvalidationMarker() { try { if (File.Exists(InvalidationMarkerPath)) File.Delete(InvalidationMarkerPath); } catch { } }
        /// <summary>
        /// Returns empty for a non-object element, a missing property or a non-string value.
        /// </summary>
        private static string GetString(JsonElement element, string propertyName) { return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty; }
    }
}

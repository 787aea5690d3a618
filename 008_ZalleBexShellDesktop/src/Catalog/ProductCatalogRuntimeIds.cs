/*
 * Builds the host component id for a catalog item by prefixing "CatalogItem_" to a normalized key.
 * Normalize keeps ASCII letters and digits and collapses separators into single underscores. It
 * writes every other character as "u" plus four hex digits.
 */
namespace ZalleBex.Shell.Desktop.Catalog;

/// <summary>
/// Provides canonical Shell-side component ids for catalog item runtimes.
/// </summary>
internal static class ProductCatalogRuntimeIds
{
    /// <summary>
    /// Creates the canonical item host component id for one catalog item.
    /// </summary>
    /// <param name="catalogKey">The catalog item key.</param>
    /// <returns>A stable component id safe for host-side runtime lookup.</returns>
    public static string CreateItemComponentId(string catalogKey)
    {
        return $"CatalogItem_{Normalize(catalogKey)}";
    }

    /// <summary>
    /// Normalizes one catalog key into a component-id-safe string.
    /// </summary>
    /// <param name="value">The raw key text.</param>
    /// <returns>The normalized component-id segment.</returns>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "item";
        }

        // Each input character adds at most six characters (an underscore, "u" and four hex
        // digits), so this buffer cannot overflow.
        char[] buffer = new char[value.Length * 6];
        int length = 0;
        bool pendingUnderscore = false;
        foreach (char character in value.Trim())
        {
            if ((character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9'))
            {
                buffer[length++] = character;
                pendingUnderscore = false;
                continue;
            }

            if (character is '_' or '-' || char.IsWhiteSpace(character))
            {
                // The length check drops leading separators, and pendingUnderscore collapses runs,
                // so "a - b" becomes "a_b".
                if (!pendingUnderscore && length > 0)
                {
                    buffer[length++] = '_';
                    pendingUnderscore = true;
                }

                continue;
            }

            // The escape follows text without a separator, so "a.b" gives "a_u002Eb".
            if (!pendingUnderscore && length > 0)
            {
                buffer[length++] = '_';
            }

            buffer[length++] = 'u';
            string id = ((int)character).ToString("X4");
            foreach (char val in id)
            {
                buffer[length++] = val;
            }
            pendingUnderscore = false;
        }

        // Trimming removes an underscore left by a trailing separator, and a key made only of
        // separators falls back to "item".
        string normalized = new string(buffer, 0, length).Trim('_');
        return string.IsNullOrWhiteSpace(normalized) ? "item" : normalized;
    }
}

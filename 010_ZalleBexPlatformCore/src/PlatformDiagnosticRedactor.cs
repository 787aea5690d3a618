/*
 * Strips personal data and secrets from text before it is logged or stored. The current user's
 * profile path becomes %USERPROFILE%, bearer tokens and token, password, secret, API key and
 * authorization values become [redacted], and e-mail addresses become [email]. Null or empty
 * input gives an empty string.
 */
using System;
using System.Text.RegularExpressions;

namespace ZalleBex.PlatformCore;

/// <summary>
/// Removes personal data and secrets from text before it is logged or stored: the user profile
/// path, e-mail addresses, bearer tokens and token/password/secret values.
/// </summary>
public static class PlatformDiagnosticRedactor
{
    private static readonly Regex EmailPattern = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);
    private static readonly Regex BearerPattern = new Regex(@"(?i)\bbearer\s+[A-Za-z0-9._~+/=-]+", RegexOptions.CultureInvariant);
    private static readonly Regex SecretPattern = new Regex(
        @"(?i)(""?(?:access_?token|refresh_?token|token|password|secret|api_?key|authorization)""?\s*[:=]\s*""?)[^""&\s,;]+",
        RegexOptions.CultureInvariant);

    public static string Redact(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var result = value;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile) && profile.Length > 3)
        {
            result = result.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }

        result = BearerPattern.Replace(result, "Bearer [redacted]");
        result = SecretPattern.Replace(result, "$1[redacted]");
        return EmailPattern.Replace(result, "[email]");
    }
}

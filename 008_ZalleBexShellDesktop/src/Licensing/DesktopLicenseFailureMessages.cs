/*
 * Maps server activation and membership codes to fixed Chinese messages for users. Checks run in a
 * fixed order and ignore case. Several codes choose a membership wording or an activation-code
 * wording, depending on whether the failure counts as a membership failure. Anything unmatched
 * falls through to a generic message, or to the caller's fallback text when it passes the final
 * filter.
 */
using System;
namespace ZalleBex.Shell.Desktop.Licensing
{
    internal static class DesktopLicenseFailureMessages
    {
        public static string Map(string codeOrStatus, string fallback, bool membershipFailure = false)
        {
            codeOrStatus ??= string.Empty;
            // A failure counts as membership when the caller says so, or when the fallback
            // contains either of the two words IsMembershipFailureFallback searches for.
            var membershipFailureResult = membershipFailure || IsMembershipFailureFallback(fallback);
            // This is checked first, so an update-not-included code gets its own message whatever
            // the membership setting.
            if (IsUpdateNotIncluded(codeOrStatus)) return "当前权益不包含此版本更新。";
            // Any product_tier.* code shares this branch with revoked and blocked.
            if (string.Equals(codeOrStatus, "revoked", StringComparison.OrdinalIgnoreCase) || string.Equals(codeOrStatus, "blocked", StringComparison.OrdinalIgnoreCase) || string.Equals(codeOrStatus, "license.revoked", StringComparison.OrdinalIgnoreCase) || string.Equals(codeOrStatus, "license.blocked", StringComparison.OrdinalIgnoreCase) || codeOrStatus.StartsWith("product_tier.", StringComparison.OrdinalIgnoreCase)) return membershipFailureResult ? "当前会员档位不可用。" : "激活码已停用。";
            // The suffix test also catches prefixed forms. Example: ticket.expired matches here
            // and gets an expired message before the ticket.* rule further down can see it.
            if (string.Equals(codeOrStatus, "expired", StringComparison.OrdinalIgnoreCase) || string.Equals(codeOrStatus, "license.expired", StringComparison.OrdinalIgnoreCase) || codeOrStatus.EndsWith(".expired", StringComparison.OrdinalIgnoreCase)) return membershipFailureResult ? "会员权益已过期，请重新登录。" : "产品激活已过期，请重新激活。";
            // Declined and canceled codes get a fixed message whether or not the failure counts as
            // membership.
            if (string.Equals(codeOrStatus, "declined", StringComparison.OrdinalIgnoreCase) || string.Equals(codeOrStatus, "payment_declined", StringComparison.OrdinalIgnoreCase) || codeOrStatus.EndsWith(".declined", StringComparison.OrdinalIgnoreCase)) return "会员付款状态无效，请检查订阅状态。";
            if (string.Equals(codeOrStatus, "canceled", StringComparison.OrdinalIgnoreCase) || codeOrStatus.EndsWith(".canceled", StringComparison.OrdinalIgnoreCase)) return "会员已取消或当前不再包含此权益。";
            if (string.Equals(codeOrStatus, "not_yet_active", StringComparison.OrdinalIgnoreCase) || string.Equals(codeOrStatus, "license.not_yet_active", StringComparison.OrdinalIgnoreCase)) return "激活码暂未生效。";
            if (string.Equals(codeOrStatus, "license.device_limit_exceeded", StringComparison.OrdinalIgnoreCase)) return "这枚激活码已达到设备数量上限。";
            if (string.Equals(codeOrStatus, "universal.device_limit_reached", StringComparison.OrdinalIgnoreCase)) return "通用限时激活码已达到设备数量上限。";
            if (string.Equals(codeOrStatus, "license.not_found", StringComparison.OrdinalIgnoreCase)) return membershipFailureResult ? "会员权益不可用，请重新登录。" : "激活码无效或不适用于当前产品。";
            if (string.Equals(codeOrStatus, "universal.invalid_code", StringComparison.OrdinalIgnoreCase)) return "通用限时激活码无效。";
            if (string.Equals(codeOrStatus, "runtime_grant.invalid", StringComparison.OrdinalIgnoreCase)) return "当前通用限时权益不可用，请重新激活。";
            if (string.Equals(codeOrStatus, "universal.disabled", StringComparison.OrdinalIgnoreCase)) return "通用限时激活码功能暂不可用。";
            if (string.Equals(codeOrStatus, "universal.product_not_covered", StringComparison.OrdinalIgnoreCase)) return "当前产品不在这枚通用限时激活码的覆盖范围内。";
            if (string.Equals(codeOrStatus, "universal.policy_not_found", StringComparison.OrdinalIgnoreCase) || string.Equals(codeOrStatus, "universal.policy_disabled", StringComparison.OrdinalIgnoreCase)) return "当前产品暂不支持通用限时激活码。";
            // Any ticket.* code not caught above, and device mismatch, share the re-activate or
            // re-login message.
            if (codeOrStatus.StartsWith("ticket.", StringComparison.OrdinalIgnoreCase) || string.Equals(codeOrStatus, "license.device_mismatch", StringComparison.OrdinalIgnoreCase)) return membershipFailureResult ? "会员权益不可用，请重新登录。" : "当前权益不可用，请重新激活。";
            // For membership failures the fallback is never shown. Otherwise it is shown trimmed
            // only when IsSafeUserFallback accepts it.
            return membershipFailureResult ? "会员权益检查失败，请稍后重试。" : IsSafeUserFallback(fallback) ? fallback.Trim() : "激活状态检查失败，请稍后重试。";
        }
        private static bool IsUpdateNotIncluded(string code) { return string.Equals(code, "license.update_not_included", StringComparison.OrdinalIgnoreCase) || string.Equals(code, "update_not_included", StringComparison.OrdinalIgnoreCase); }
        private static bool IsMembershipFailureFallback(string fallback) { return !string.IsNullOrWhiteSpace(fallback) && (fallback.IndexOf("Membership", StringComparison.OrdinalIgnoreCase) >= 0 || fallback.IndexOf("会员", StringComparison.OrdinalIgnoreCase) >= 0); }
        private static bool IsSafeUserFallback(string fallback)
        {
            if (string.IsNullOrWhiteSpace(fallback)) return false;
            // Rejects fallback text that contains an error-code label or a license., ticket.,
            // runtime_ or account. fragment.
            foreach (var forbidden in new[] { "errorCode", "error code", "错误码", "错误代码", "license.", "ticket.", "runtime_", "account." }) { if (fallback.IndexOf(forbidden, StringComparison.OrdinalIgnoreCase) >= 0) return false; }
            // Requires at least one character from U+3400 to U+9FFF. Example: "Network error" has
            // none and returns false.
            foreach (var character in fallback) { if (character >= 0x3400 && character <= 0x9FFF) return true; }
            return false;
        }
    }
}

/*
 * Turns an account service error code into the text shown to the user. Known codes have fixed
 * wording; any other code shows the service's own message, and a failure with neither gets a
 * generic retry text. The two specialised resolvers only change the wording of the codes whose
 * meaning depends on the form: a wrong password while changing e-mail or password, and a username
 * problem while renaming.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal static class PlatformAccountErrorText
    {
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["account.invalid_credentials"] = "邮箱或密码错误。",
            ["account.session_invalid"] = "登录状态已失效，请重新登录。",
            ["account.email_invalid"] = "邮箱格式不正确。",
            ["account.email_taken"] = "该邮箱已注册。",
            ["account.username_invalid"] = "用户名需为 2 到 32 个字符。",
            ["account.username_taken"] = "该用户名已被使用。",
            ["account.password_invalid"] = "密码至少需要 8 位。",
            ["account.verification_code_invalid"] = "验证码错误或已过期。",
            ["account.rate_limited"] = "操作过于频繁，请稍后再试。",
            ["account.license_not_claimed"] = "当前账号没有该游戏的有效权益。",
            ["account.license_unavailable"] = "当前账号的权益暂不可用。",
            ["account.service_url_missing"] = "账号服务地址未配置。",
            ["account.insecure_redirect"] = "账号服务重定向到了不安全地址。",
            ["account.invalid_response"] = "账号服务返回的数据无法读取，请稍后重试。",
            ["account.unavailable"] = "账号服务暂时不可用，请检查网络后重试。"
        };

        public static string Resolve(string errorCode, string message)
        {
            if (Messages.TryGetValue((errorCode ?? string.Empty).Trim(), out var text))
            {
                return text;
            }

            return string.IsNullOrWhiteSpace(message) ? "账号服务暂时不可用，请稍后重试。" : message.Trim();
        }

        public static string ResolveCurrentPassword(string errorCode, string message)
        {
            return string.Equals((errorCode ?? string.Empty).Trim(), "account.invalid_credentials", StringComparison.OrdinalIgnoreCase)
                ? "当前密码不正确。"
                : Resolve(errorCode, message);
        }

        public static string ResolveUsernameChange(string errorCode, string message)
        {
            return string.Equals((errorCode ?? string.Empty).Trim(), "account.username_taken", StringComparison.OrdinalIgnoreCase)
                ? "该用户名已被使用，请换一个用户名。"
                : Resolve(errorCode, message);
        }
    }
}

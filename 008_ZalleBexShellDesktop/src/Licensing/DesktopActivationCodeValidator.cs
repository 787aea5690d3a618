/*
 * Checks an activation code typed by the user before it is sent. Spaces and dashes the user may
 * have copied along are removed and letters are upper-cased; what remains must be 8 to 64 ASCII
 * letters and digits. Nothing here decides whether a code is genuine: only the licence service
 * does.
 */
using System;
using System.Linq;

namespace ZalleBex.Shell.Desktop.Licensing
{
    internal static class DesktopActivationCodeValidator
    {
        private const int MinimumLength = 8;
        private const int MaximumLength = 64;

        public static bool TryNormalize(string activationCode, out string normalizedCode, out string message)
        {
            normalizedCode = new string((activationCode ?? string.Empty)
                .Where(character => !char.IsWhiteSpace(character) && character != '-')
                .Select(char.ToUpperInvariant)
                .ToArray());
            if (normalizedCode.Length == 0)
            {
                message = "请输入激活码。";
                return false;
            }

            if (normalizedCode.Length < MinimumLength ||
                normalizedCode.Length > MaximumLength ||
                !normalizedCode.All(character => (character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9')))
            {
                normalizedCode = string.Empty;
                message = "激活码格式不正确，请检查后重新输入。";
                return false;
            }

            message = string.Empty;
            return true;
        }
    }
}

/*
 * Carries the flags, tooltip, warning and indicator text and automation id a view uses to show a
 * feature's state; all strings default to empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalleBex.Shell.Desktop.Runtime
{
    internal sealed class UiFeaturePresentationState
    {
        public bool IsSuspect { get; set; }

        public bool IsUnavailable { get; set; }

        public bool IsLicenseLocked { get; set; }

        public string Tooltip { get; set; } = string.Empty;

        public string WarningMessage { get; set; } = string.Empty;

        public string IndicatorText { get; set; } = string.Empty;

        public string IndicatorAutomationId { get; set; } = string.Empty;

        /// <summary>
        /// One shared instance with every flag false and every string empty.
        /// </summary>
        public static UiFeaturePresentationState Normal { get; } = new UiFeaturePresentationState();
    }
}

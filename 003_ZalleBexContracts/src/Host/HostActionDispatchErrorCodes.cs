/*
 * Defines the snake_case error codes that a dispatch result can carry, plus one test that groups
 * the license, runtime-pass and authorization-proof codes together. These constants are matched by
 * exact, case-sensitive string switches here and in HostActionFailureSeverityResolver. Changing a
 * constant's text therefore changes every place that branches on it, and stored or serialized
 * results that still hold the old text will stop matching.
 */
namespace ZalleBex.Contracts.Host
{
    public static class HostActionDispatchErrorCodes
    {
        /// <summary>
        /// Several codes, such as this one, RouteNotReady, HandlerMissing, MissingInputs and
        /// BusinessRuleFailed, have no case in HostActionFailureSeverityResolver. Their severity
        /// comes from the failure category or retry action that is passed alongside them, and falls
        /// back to permanent when neither matches.
        /// </summary>
        public const string InvalidRequest = "invalid_request";
        public const string RouteNotReady = "route_not_ready";
        public const string AttachRequired = "attach_required";
        public const string CompatibilitySelectionPending = "compatibility_selection_pending";
        public const string CompatibilityPlanNoMatch = "compatibility_plan_no_match";
        public const string CompatibilityRouteEmpty = "compatibility_route_empty";
        /// <summary>
        /// RuntimeEnvironmentInvalid and RuntimeInternalError are the only codes the severity
        /// resolver maps to fatal by code alone.
        /// </summary>
        public const string RuntimeEnvironmentInvalid = "runtime_environment_invalid";
        public const string LicenseRequired = "license_required";
        public const string LicenseSignatureInvalid = "license_signature_invalid";
        public const string LicenseProductMismatch = "license_product_mismatch";
        public const string LicenseVariantMismatch = "license_variant_mismatch";
        public const string LicenseDeviceMismatch = "license_device_mismatch";
        public const string LicenseClientVersionMismatch = "license_client_version_mismatch";
        public const string LicenseInactive = "license_inactive";
        public const string LicenseExpired = "license_expired";
        public const string LicenseGateMissing = "license_gate_missing";
        /// <summary>
        /// Every runtime-pass code below is treated by IsLicenseError the same way as the license
        /// codes above.
        /// </summary>
        public const string RuntimePassRequired = "runtime_pass_required";
        public const string RuntimePassInvalid = "runtime_pass_invalid";
        public const string RuntimePassProductMismatch = "runtime_pass_product_mismatch";
        public const string RuntimePassVariantMismatch = "runtime_pass_variant_mismatch";
        public const string RuntimePassDeviceMismatch = "runtime_pass_device_mismatch";
        public const string RuntimePassClientVersionMismatch = "runtime_pass_client_version_mismatch";
        public const string RuntimePassExpired = "runtime_pass_expired";
        public const string RuntimePassBuildMismatch = "runtime_pass_build_mismatch";
        public const string RuntimePassGateMissing = "runtime_pass_gate_missing";
        /// <summary>
        /// Although its name does not start with License or RuntimePass, IsLicenseError counts this
        /// code as a license error.
        /// </summary>
        public const string AuthorizationProofInvalid = "authorization_proof_invalid";
        public const string HandlerMissing = "handler_missing";
        public const string FeatureRouteMismatch = "feature_route_mismatch";
        public const string RuntimeFamilyMismatch = "runtime_family_mismatch";
        public const string RequestKindUnsupported = "request_kind_unsupported";
        public const string MissingInputs = "missing_inputs";
        public const string SelectedRecordCatalogMissing = "selected_record_catalog_missing";
        public const string SelectedRecordIdentityMissing = "selected_record_identity_missing";
        public const string SelectedRecordResolveFailed = "selected_record_resolve_failed";
        public const string SelectedRecordNotFound = "selected_record_not_found";
        public const string SelectedRecordMismatch = "selected_record_mismatch";
        public const string SelectedRecordProviderMismatch = "selected_record_provider_mismatch";
        /// <summary>
        /// SelectedRecordStale is the only selected-record code that the severity resolver classes
        /// as transient by code. The other selected-record codes fall through to category and retry
        /// action.
        /// </summary>
        public const string SelectedRecordStale = "selected_record_stale";
        public const string BusinessRuleFailed = "business_rule_failed";
        /// <summary>
        /// Four of these codes are classed as session-lost by code: RuntimeAttachFailed,
        /// RuntimeRestartRequired, RuntimeConnectionUnavailable and the AttachRequired code above.
        /// RuntimeTimeout, RuntimeOperationFailed, RuntimeAssertionFailed and
        /// RuntimeTargetUnavailable are classed as transient.
        /// </summary>
        public const string RuntimeAttachFailed = "runtime_attach_failed";
        public const string RuntimeRestartRequired = "runtime_restart_required";
        public const string RuntimeConnectionUnavailable = "runtime_connection_unavailable";
        public const string RuntimeSymbolNotFound = "runtime_symbol_not_found";
        public const string RuntimeSignatureMismatch = "runtime_signature_mismatch";
        public const string RuntimeTargetUnavailable = "runtime_target_unavailable";
        public const string RuntimeUnsupported = "runtime_unsupported";
        public const string RuntimeTimeout = "runtime_timeout";
        public const string RuntimeAssertionFailed = "runtime_assertion_failed";
        public const string RuntimeOperationFailed = "runtime_operation_failed";
        public const string RuntimeInternalError = "runtime_internal_error";

        /// <summary>
        /// Returns true only for the nineteen license, runtime-pass and authorization-proof codes
        /// listed, in their exact lowercase form. A null code becomes an empty string, which
        /// matches no case and gives false, and so does "LICENSE_EXPIRED" because the switch
        /// compares case-sensitively. The order of the cases has no effect.
        /// </summary>
        public static bool IsLicenseError(string? errorCode)
        {
            switch (errorCode ?? string.Empty)
            {
                case LicenseRequired:
                case LicenseInactive:
                case LicenseSignatureInvalid:
                case RuntimePassGateMissing:
                case LicenseProductMismatch:
                case LicenseVariantMismatch:
                case LicenseDeviceMismatch:
                case LicenseClientVersionMismatch:
                case LicenseExpired:
                case LicenseGateMissing:
                case RuntimePassInvalid:
                case RuntimePassExpired:
                case RuntimePassRequired:
                case RuntimePassProductMismatch:
                case RuntimePassVariantMismatch:
                case RuntimePassDeviceMismatch:
                case RuntimePassClientVersionMismatch:
                case RuntimePassBuildMismatch:
                case AuthorizationProofInvalid:
                    return true;
                default:
                    return false;
            }
        }
    }
}

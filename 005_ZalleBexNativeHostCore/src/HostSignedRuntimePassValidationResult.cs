/*
 * Immutable outcome of checking a signed runtime pass. Its factories build the three cases: no
 * pass given (error code runtime_pass_required), a pass refused with an error code, or a valid
 * pass with the licence gates it grants. Only a valid result carries gates.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Native.HostCore
{
    /// <summary>
    /// Outcome of checking a signed runtime pass: missing, refused with an error code, or valid with
    /// the licence gates the pass grants.
    /// </summary>
    internal sealed class HostSignedRuntimePassValidationResult
    {
        private HostSignedRuntimePassValidationResult(bool runtimePassProvided, bool isValid, string errorCode, IReadOnlyList<string> grantedLicenseGates)
        {
            RuntimePassProvided = runtimePassProvided;
            IsValid = isValid;
            ErrorCode = errorCode ?? string.Empty;
            GrantedLicenseGates = grantedLicenseGates ?? Array.Empty<string>();
        }

        public bool RuntimePassProvided { get; }
        public bool IsValid { get; }
        public string ErrorCode { get; }
        public IReadOnlyList<string> GrantedLicenseGates { get; }

        public static HostSignedRuntimePassValidationResult Missing()
        {
            return new HostSignedRuntimePassValidationResult(false, false, "runtime_pass_required", null);
        }

        public static HostSignedRuntimePassValidationResult Failed(string errorCode)
        {
            return new HostSignedRuntimePassValidationResult(true, false, errorCode, null);
        }

        public static HostSignedRuntimePassValidationResult Valid(IReadOnlyList<string> grantedLicenseGates)
        {
            return new HostSignedRuntimePassValidationResult(true, true, string.Empty, grantedLicenseGates);
        }
    }
}

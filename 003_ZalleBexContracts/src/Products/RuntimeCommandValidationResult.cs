/*
 * Normalizes the caller's error and warning sequences into filtered lists once, at construction,
 * so the factory methods only choose the success flag and pass their inputs through.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalleBex.Contracts.Products
{
    public sealed class RuntimeCommandValidationResult
    {
        public RuntimeCommandValidationResult(bool success, IEnumerable<string> errors, IEnumerable<string> warnings = null)
        {
            Success = success;
            // A null sequence becomes an empty list, and null, empty or whitespace-only messages
            // are dropped, so {"", "bad"} yields one error.
            Errors = (errors ?? Array.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
            Warnings = (warnings ?? Array.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        }

        public bool Success { get; }
        public IReadOnlyList<string> Errors { get; }
        public IReadOnlyList<string> Warnings { get; }

        public static RuntimeCommandValidationResult Succeeded(IEnumerable<string> warnings = null)
        {
            return new RuntimeCommandValidationResult(true, Array.Empty<string>(), warnings);
        }

        /// <summary>
        /// Success stays false even if every error is filtered out.
        /// </summary>
        public static RuntimeCommandValidationResult Failed(IEnumerable<string> errors, IEnumerable<string> warnings = null)
        {
            return new RuntimeCommandValidationResult(false, errors, warnings);
        }
    }
}

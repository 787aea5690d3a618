using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalleBex.Contracts.Platform;

/// <summary>
/// A single finding: a code, a location path and a message, with null inputs stored as empty
/// strings.
/// </summary>
public sealed class PlatformDistributionValidationError
{
    public PlatformDistributionValidationError(string code, string path, string message)
    {
        Code = code ?? string.Empty;
        Path = path ?? string.Empty;
        Message = message ?? string.Empty;
    }

    public string Code { get; }
    public string Path { get; }
    public string Message { get; }
}

public sealed class PlatformDistributionValidationResult
{
    /// <summary>
    /// Results can only be built inside this assembly. A null list becomes empty, which makes the
    /// result valid.
    /// </summary>
    internal PlatformDistributionValidationResult(IReadOnlyList<PlatformDistributionValidationError> errors)
    {
        Errors = errors ?? Array.Empty<PlatformDistributionValidationError>();
    }

    public bool IsValid => Errors.Count == 0;

    public IReadOnlyList<PlatformDistributionValidationError> Errors { get; }

    public void ThrowIfInvalid()
    {
        if (IsValid)
        {
            return;
        }

        // The exception text joins "path: message" lines and leaves out the codes.
        throw new InvalidDataException(string.Join(Environment.NewLine,
            Errors.Select(error => error.Path + ": " + error.Message)));
    }
}

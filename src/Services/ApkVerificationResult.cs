namespace RenraLio.Services;

/// <summary>
/// Holds the outcome of checking one package, with its size and SHA-256 digest.
/// Status strings are compared by callers, so their wording matters.
/// </summary>
public sealed record ApkVerificationResult(string Status, string Details, long FileSize, string Sha256);

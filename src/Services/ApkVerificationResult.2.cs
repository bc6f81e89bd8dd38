namespace RenraLio.Services;

/// <summary>
/// Status strings are compared by callers, so their wording matters.
/// </summary>
public sealed record ApkVerificationResult(string Status, string Details, long FileSize, string Sha256);

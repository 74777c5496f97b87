namespace BrisaNex;

internal sealed record RollbackResult(bool Ok, string Message);

internal sealed record FeaturePackCheckResult(bool Ok, bool Staged, string Message);

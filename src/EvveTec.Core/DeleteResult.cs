namespace EvveTec.Core;

/// <summary>Outcome of a delete operation.</summary>
public sealed record DeleteResult(bool Ok, string? Error = null);

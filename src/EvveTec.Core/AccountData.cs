using System.Security.Cryptography;
using System.Text.Json;

namespace EvveTec.Core;

/// <summary>
/// The signed-in account: an email plus an optional protected bearer token.
/// </summary>
public sealed class AccountData
{
    /// <summary>
    /// Starts as an empty string, not null.
    /// </summary>
    public string Email { get; set; } = "";
    /// <summary>DPAPI-protected bearer token (protect per-user); null when the account has none.</summary>
    public string? ProtectedToken { get; set; }
}

/// <summary>
/// Error and TotpRequired have defaults, so a plain success is just new AuthResult(true).
/// </summary>
public sealed record AuthResult(bool Ok, string? Error = null, bool TotpRequired = false);

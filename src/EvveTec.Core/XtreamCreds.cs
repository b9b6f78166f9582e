/*
 * Holds an Xtream line's host, user and password.
 */
namespace EvveTec.Core;

/// Xtream Codes line credentials.
public sealed class XtreamCreds
{
    public string Host { get; set; } = "";
    public string User { get; set; } = "";
    public string Pass { get; set; } = "";
    /// <summary>
    /// Combines host and user only, so the password is not part of it.
    /// </summary>
    public string Key => Host + "|" + User;
}

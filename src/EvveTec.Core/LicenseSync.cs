using System;
using System.Threading.Tasks;

namespace EvveTec.Core;

/// Keeps the device's licence attached to the signed-in account: a device trial
/// is claimed onto the account (`/api/license/claim`), and a device holding no
/// licence recovers the account's plan (the same call with no key).
public static class LicenseSync
{
    static string? claimedMarker;
    public static string? LastError { get; private set; }

    /// Claim the signed-in account's licence onto this device. A marker remembers
    /// the last claim so the same one isn't sent again; signing out clears it.
    public static async Task ClaimIfNeeded()
    {
        // Signed out → claim nothing. And forget the last success, so signing back
        // in to this device is never mistaken for "already claimed".
        if (!Account.IsLinked) { claimedMarker = null; return; }

        var cur = License.Current;

        // Only an unpaid trial is claimed; any other licence the device holds stays.
        var backed = cur is { Type: "trial", PaymentSource: null } ? cur.Key : null;
        // Paid licences and non-trial licences return here without any request.
        if (cur != null && backed == null) return;

        // With no licence the marker is "recover", so recovery is attempted only once until the
        // marker is cleared.
        var marker = backed ?? "recover";
        if (claimedMarker == marker) return;
        // Set before the await, so a second call during the request does not send the same claim.
        claimedMarker = marker;

        var r = await License.Claim(backed);
        if (r.Ok && r.Data != null)
        {
            // Storing the returned key means the next call matches it and skips a repeat claim.
            claimedMarker = r.Data.Key; LastError = null;
            Store.Log($"license claim ok: switched={r.Switched} status={r.Data.Status}");
        }
        else
        {
            Store.Log($"license claim failed: status={r.Status} code={r.Code} error={r.Error}");
            // Status 0 means no response arrived.
            if (r.Status == 0 || r.Status >= 500 || r.Status == 429)
                claimedMarker = null;                 // transient — retry on next poll
            else if (r.Code != "no_plan")
                LastError = r.Error;                  // real device conflict — show it
        }
    }

    /// Re-check a licence that reads dead with the SERVER, then try the account
    /// claim, so a user who has since paid picks the account's licence back up.
    public static async Task RecheckIfEnded()
    {
        var cur = License.Current;
        if (cur == null || License.IsValid(cur)) return;   // not dead → nothing to do
        // The result is ignored; the claim below runs whether or not validation succeeded.
        await License.Validate();

        await ClaimIfNeeded();
    }

    /// Refresh the sign-in token. Throttled to at most one request every 12 hours.
    static DateTime lastTokenTouch = DateTime.MinValue;

    public static async Task TouchSignIn()
    {
        if (!Account.IsLinked || DateTime.UtcNow - lastTokenTouch < TimeSpan.FromHours(12)) return;
        // Stamped before the call, so a failed Touch still waits 12 hours before the next try.
        lastTokenTouch = DateTime.UtcNow;
        await Account.Touch();
    }
}

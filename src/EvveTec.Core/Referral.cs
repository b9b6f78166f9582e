/*
 * Holds a settable snapshot of referral figures: code, share link, days per friend, and a rolling
 * window's cap, usage and remaining slots.
 */
namespace EvveTec.Core;

/// <summary>
/// Snapshot of the account's referral programme.
/// </summary>
public sealed class ReferralInfo
{
    public string Code { get; set; } = "";
    public string ShareUrl { get; set; } = "";
    public int DaysPerFriend { get; set; }
    public int MaxPerWindow { get; set; }
    public int WindowDays { get; set; }
    public int UsedInWindow { get; set; }
    /// <summary>
    /// Set on its own; nothing here keeps it equal to MaxPerWindow minus UsedInWindow.
    /// </summary>
    public int RemainingInWindow { get; set; }
    public string? NextSlotAt { get; set; }
    public int FriendsPending { get; set; }
    public int DaysEarned { get; set; }
}

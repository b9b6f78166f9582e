using EvveTec.Core;

namespace EvveTec.Ui;

/// <summary>Cross-view navigation. Kept outside MainWindow so any view can request navigation.</summary>
public static class Nav
{
    /// <summary>The inner window's client size. Views read this to adapt layout and density.
    /// Defaults to desktop-comfortable.</summary>
    public static double WindowWidth { get; set; } = 1440;
    /// <summary>
    /// The default width equals Metrics' RefMax, so tokens sit at their wide values until the first
    /// resize.
    /// </summary>
    public static double WindowHeight { get; set; } = 900;

    /// <summary>
    /// These static events hold strong references to their handlers. A view that subscribes stays
    /// alive until it unsubscribes.
    /// </summary>
    public static event Action<Tab>? TabRequested;
    public static event Action<DetailTarget>? DetailRequested;
    public static event Action? DetailClosed;
    public static event Action<PlayTarget>? PlayRequested;
    public static event Action? PlayClosed;
    /// <summary>A cast/crew member's filmography — the actor page behind a name link.</summary>
    public static event Action<PersonTarget>? PersonRequested;
    public static event Action? PersonClosed;
    /// <summary>
    /// With no subscriber, these calls do nothing.
    /// </summary>
    public static void OpenPerson(PersonTarget p) => PersonRequested?.Invoke(p);
    public static void ClosePerson() => PersonClosed?.Invoke();
    public static event Action? ProfilesRequested;
    /// <summary>Fired when the inner area is resized; views re-adapt to WindowWidth.</summary>
    public static event Action? Resized;
    public static event Action<string>? Toast;
    /// <summary>Open the "add a playlist / files" dialog.</summary>
    public static event Action? AddProviderRequested;
    /// <summary>Open the Premium dialog.</summary>
    public static event Action? UpgradeRequested;

    /// <summary>
    /// Handlers run synchronously on the caller's thread, in subscription order.
    /// </summary>
    public static void GoTab(Tab t) => TabRequested?.Invoke(t);
    public static void OpenDetail(DetailTarget t) => DetailRequested?.Invoke(t);
    public static void CloseDetail() => DetailClosed?.Invoke();
    public static void OpenPlayer(PlayTarget t) => PlayRequested?.Invoke(t);
    public static void ClosePlayer() => PlayClosed?.Invoke();
    public static void OpenProfiles() => ProfilesRequested?.Invoke();
    public static void ShowToast(string message) => Toast?.Invoke(message);
    public static void AddProvider() => AddProviderRequested?.Invoke();
    public static void Upgrade() => UpgradeRequested?.Invoke();
    /// <summary>
    /// Set WindowWidth and WindowHeight before raising this, so handlers read the new size.
    /// </summary>
    public static void RaiseResized() => Resized?.Invoke();
}

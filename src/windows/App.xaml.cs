using Microsoft.UI.Xaml;

namespace EvveTec;

/// <summary>The start: creates the main window and shows it.</summary>
public partial class App : Application
{
    /// <summary>The main window, for pickers and other calls that need it.</summary>
    public static MainWindow? MainWindowRef { get; private set; }

    /// <summary>The main window's AppWindow (full screen and back), while it is open.</summary>
    public static Microsoft.UI.Windowing.AppWindow? MainAppWindow => MainWindowRef?.AppWindow;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainWindowRef = new MainWindow();
        MainWindowRef.Activate();
    }
}

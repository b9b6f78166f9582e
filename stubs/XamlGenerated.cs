// Stand-in for what the WinUI XAML compiler generates from App.xaml and MainWindow.xaml
// (InitializeComponent, the x:Name fields, Main). Compiled only where that compiler doesn't run
// (builds off Windows); on Windows the real generated code is used instead.
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvveTec;

public partial class App
{
    void InitializeComponent() => Resources.MergedDictionaries.Add(new XamlControlsResources());

    [STAThread]
    static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}

public sealed partial class MainWindow
{
    Grid Root = null!;

    void InitializeComponent()
    {
        Root = new Grid();
        Content = Root;
    }
}

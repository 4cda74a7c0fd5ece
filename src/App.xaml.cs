using System.Threading;
using Microsoft.UI.Xaml;

namespace DiskWise;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Kept in a field so the named mutex stays open while the app runs.
    /// </summary>
    private Mutex? _singleInstanceMutex;

    /// <summary>
    /// Gets the current main window instance.
    /// </summary>
    public static Window? MainWindow { get; private set; }

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Invoked when the application is launched normally by the end user.  Other entry points
    /// will be used such as when the application is launched to open a specific file.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Local\ scopes the name to the current user session.
        _singleInstanceMutex = new Mutex(true, @"Local\DiskWise.SingleInstance", out var createdNew);
        // False means another instance owns the name; close this handle and quit before opening a
        // window.
        if (!createdNew)
        {
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            Exit();
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Activate();
    }
}

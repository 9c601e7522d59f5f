/*
 * Sets up the WinUI application. The constructor prepares a local data folder, gives the core
 * services stores kept in that folder, and applies theme and language before XAML loads.
 * OnLaunched then creates the main window and connects core dispatching, calls, notifications,
 * auth failures and socket state to it. SetWindowSize does nothing until MainWindow has been set
 * at launch.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using WinRT;
using Prisalin.Core.Data;
using Prisalin.Core.Data.Security;
using Prisalin.Core.Network;
using Prisalin.Core.ViewModels;
using Prisalin.App.Platform;
using Prisalin.App.Views;

namespace Prisalin.App;

public partial class App : Application
{
    public static Window? MainWindow { get; private set; }

    public App()
    {
        var dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Prisalin");
        // Returns without error if the folder already exists; the stores below keep their files
        // here.
        Directory.CreateDirectory(dataRoot);

        Prisalin.Core.PrisalinServices.Configure(
            new DpapiSecureStore(Path.Combine(dataRoot, "secure.json")),
            new JsonFileSettingsStore(Path.Combine(dataRoot, "settings.json")),
            dataRoot);

        var theme = ThemeManager.Current;
        // Any other value leaves RequestedTheme unset, so the system theme applies.
        if (theme == "light") RequestedTheme = ApplicationTheme.Light;
        else if (theme == "dark") RequestedTheme = ApplicationTheme.Dark;

        LanguagePreference.Apply();

        InitializeComponent();
    }

    public static void SetWindowSize(double logicalWidth, double logicalHeight, bool resizable)
    {
        var window = MainWindow;
        if (window is null) return;
        try
        {
            var appWindow = window.AppWindow;
            // Resizable and maximizable are switched together, so a fixed-size window also loses
            // maximize.
            if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter op)
            {
                op.IsResizable = resizable;
                op.IsMaximizable = resizable;
            }
            // Resize takes physical pixels, so logical sizes are scaled: 400 by 300 at scale 1.5
            // becomes 600 by 450. The scale falls back to 1.0 before the content has a XamlRoot.
            var scale = window.Content?.XamlRoot?.RasterizationScale ?? 1.0;
            appWindow.Resize(new Windows.Graphics.SizeInt32(
                (int)(logicalWidth * scale), (int)(logicalHeight * scale)));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[App] SetWindowSize error: {ex}");
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var window = new MainWindow();
        MainWindow = window;
        window.Activate();

        // Lets core code test for the UI thread and post work onto this window's dispatcher queue.
        Prisalin.Core.PrisalinDispatcher.Configure(
            isOnUi: () => window.DispatcherQueue.HasThreadAccess,
            post: a => window.DispatcherQueue.TryEnqueue(() => a()));

        CallManager.Shared.SetEngine(new TrtcEngine());

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        // Each notification handler queues its work onto the UI thread.
        NotificationService.RestoreWindowRequested += () =>
            window.DispatcherQueue.TryEnqueue(() => window.RestoreAndActivate());
        NotificationService.OpenChatRequested += (peer, type) =>
            window.DispatcherQueue.TryEnqueue(() => window.OpenChatFromNotification(peer, type));
        NotificationService.Initialize(hwnd);

        ApiClient.Shared.SetOnUnauthorized(() =>
        {
            // Navigation is only queued, so an already completed task is returned at once.
            window.DispatcherQueue.TryEnqueue(() => window.AppFrame.Navigate(typeof(Views.LoginPage)));
            return Task.CompletedTask;
        });

        // StateChanged may fire off the UI thread, so navigation is queued. Only ForceLogout signs the
        // user out; other states leave the session in place.
        WsClient.Shared.StateChanged += state =>
        {
            if (state == WsClient.State.ForceLogout)
                window.DispatcherQueue.TryEnqueue(async () =>
                {
                    // Logout is awaited first, so the login page opens after the session is
                    // cleared.
                    await AuthService.Shared.LogoutAsync();
                    window.AppFrame.Navigate(typeof(Views.LoginPage));
                });
        };
    }
}

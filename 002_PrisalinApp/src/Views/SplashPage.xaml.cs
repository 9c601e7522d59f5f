/*
 * Sets up session storage, checks login status on a background thread, shows a localized status,
 * then after a short pause opens the main shell or the login page.
 */
using Prisalin.Core.Data;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Threading.Tasks;

namespace Prisalin.App.Views;

public sealed partial class SplashPage : Page
{
    public SplashPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        SessionStorage.Bootstrap();

        bool ok;
        // The check runs off the UI thread, and any exception counts as logged out, so navigation
        // still goes ahead.
        try { ok = await Task.Run(() => AuthService.Shared.IsLoggedIn()); }
        catch (Exception ex) { Console.WriteLine($"[Splash] isLoggedIn 失败: {ex}"); ok = false; }

        StatusText.Text = ok
            ? Prisalin.App.Platform.Loc.T("win.shell.splash_logged_in")
            : Prisalin.App.Platform.Loc.T("win.shell.splash_please_login");

        // 给用户一点感知时间
        await Task.Delay(300);

        Frame.Navigate(ok ? typeof(MainShellPage) : typeof(LoginPage));
    }
}
